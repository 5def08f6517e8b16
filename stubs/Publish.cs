// Stand-in for System.EnterpriseServices.Internal.Publish, whose GAC methods throw NotImplementedException
// under Mono: it hands the work to Mono's gacutil.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal {
    /// <summary>
    /// Runs gacutil as a child process and throws InvalidOperationException carrying its output on
    /// a nonzero exit, where .NET's Publish calls the Fusion GAC API in-process.
    /// </summary>
    public class Publish {
        public void GacInstall(string assemblyPath) {
            Gacutil("-i \"" + assemblyPath + "\"");
        }

        public void GacRemove(string assemblyPath) {
            Gacutil("-u \"" + AssemblyName.GetAssemblyName(assemblyPath).FullName + "\"");
        }

        private static void Gacutil(string arguments) {
            var start = new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var gacutil = Process.Start(start)) {
                var output = gacutil.StandardOutput.ReadToEnd();
                gacutil.WaitForExit();
                if (gacutil.ExitCode != 0) throw new InvalidOperationException(output);
            }
        }
    }
}
