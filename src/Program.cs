/*
 * Service entry point: hands one WatchDogService instance to the service control manager, which
 * then drives its start and stop callbacks.
 */
using System.ServiceProcess;

namespace WatchDogService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
            {
                new WatchDogService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
