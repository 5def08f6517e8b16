/*
 * Registers AssemblyGacInstaller so that installing this assembly also runs the GAC step.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Soldato.Web.Configuration.Encryption.Install {
    [RunInstaller(true)]
    public class ApplicationInstaller : Installer {
        public ApplicationInstaller() {
            this.Installers.Add(new AssemblyGacInstaller());
        }
    }
}
