// Stand-in for installutil: Mono's runs only the [RunInstaller(true)] class's own Install, and Mono's Installer
// base class passes nothing on to its Installers collection. Usage: mono installutil.exe [/u] ASSEMBLY
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallUtil {
    static void Main(string[] args) {
        var uninstall = args.Contains("/u");
        var assembly = Assembly.LoadFrom(args.Last(arg => arg != "/u"));
        foreach (var type in assembly.GetTypes().Where(type => type.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller))) {
            Run((Installer)Activator.CreateInstance(type), uninstall);
        }
    }

    // Runs the installer, then each installer it holds, as the .NET Installer base class does
    private static void Run(Installer installer, bool uninstall) {
        var state = new Hashtable();
        if (uninstall) installer.Uninstall(state);
        else installer.Install(state);
        foreach (Installer child in installer.Installers) {
            Run(child, uninstall);
        }
    }
}
