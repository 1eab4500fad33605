/*
 * Reinstalls the storage service through MSInfoManager when that service is named; any other
 * service name leaves the call with no effect.
 */
using CommonLib.Control;
using System.ServiceProcess;
using MSLib.MSInfo;

namespace WatchDogService.Diagnostics
{
    public static partial class LogOnUtil
    {
        public static void CheckServiceReinstall(string sServiceName)
        {
            ServiceController sc = new ServiceController(sServiceName);
            // The comparison uses the controller's ServiceName property, so only this exact name
            // triggers the reinstall.
            if (sc.ServiceName == "Recording Server Storage")
            {
                NVRUtil.OutputDebugString(string.Format("[WatchDogService][CheckServiceLogonUser] {0} Service", sServiceName));
                MSInfoManager.InstallService();
            }
        }
    }
}
