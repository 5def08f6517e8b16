/*
 * Adds the executing assembly to the Global Assembly Cache on install and removes it on uninstall,
 * reporting progress on the console. Each method runs the base installer first, then calls Publish
 * with the assembly's file location.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.EnterpriseServices.Internal;
using System.Reflection;

namespace Soldato.Web.Configuration.Encryption.Install {
    public class AssemblyGacInstaller : Installer {
        public override void Install(IDictionary stateSaver) {

            // Call base installer
            base.Install(stateSaver);

            // Install assembly to GAC
            try {
                Console.Write("Installing assembly to GAC...");
                var assembly = Assembly.GetExecutingAssembly();
                var publish = new Publish();
                // Publish is given the file path of the executing assembly.
                publish.GacInstall(assembly.Location);
                Console.WriteLine("OK");
            }
            catch (Exception ex) {
                Console.WriteLine("Failed!");
                Console.WriteLine(ex);
                // Rethrowing after printing lets the installer framework treat the install as
                // failed.
                throw;
            }
        }

        public override void Uninstall(IDictionary savedState) {

            // Call base uninstaller
            base.Uninstall(savedState);

            // Remove assembly from GAC
            try {
                Console.Write("Removing assembly from GAC...");
                var assembly = Assembly.GetExecutingAssembly();
                var publish = new Publish();
                // Removal uses the same file location that installation used.
                publish.GacRemove(assembly.Location);
                Console.WriteLine("OK");
            }
            catch (Exception ex) {
                Console.WriteLine("Failed!");
                Console.WriteLine(ex);
                // Rethrowing makes a failed removal fail the uninstall instead of reporting
                // success.
                throw;
            }
        }
    }
}
