/*
 * Installer that registers the watchdog as an automatically starting Windows service running under
 * LocalSystem, with the same service name that WatchDogService sets at runtime.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace WatchDogService
{
    [RunInstaller(true)]
    public class WatchDogInstaller : Installer
    {

        public WatchDogInstaller()
        {
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            ServiceInstaller serviceAdmin = new ServiceInstaller();

            // A LocalSystem account needs no credentials, so the user name and password stay null.
            process.Account = ServiceAccount.LocalSystem;
            process.Username = null;
            process.Password = null;

            serviceAdmin.Description = "Watchdog service to manage Recording Server software";
            serviceAdmin.DisplayName = "Recording Server Watchdog Service";
            // This name is the key the service control manager uses, and it must match ServiceName
            // in WatchDogService.
            serviceAdmin.ServiceName = "Recording Server Watchdog";
            serviceAdmin.StartType = ServiceStartMode.Automatic;

            // The service installer and the process installer are added together, so installing or
            // uninstalling handles both.
            Installers.AddRange(new Installer[] { serviceAdmin, process });

        }

    }
}
