/*
 * Points a Windows service at stored logon credentials. GetLogOnUserInfo opens a database whose
 * path comes from the application path and an INI value, then reads a user name and password from
 * it. CheckServiceLogonUser requires that user to be an administrator and to log on successfully.
 * It then assigns the user to the service and grants it the service logon right. A failure at any
 * step resets the service to LocalSystem.
 */
using System.Security;
using System.Security.Principal;

using MSLib;
using MSLib.MSInfo;
using MSLib.Control.DB;

using System.IO;

namespace WatchDogService.Diagnostics
{
    public static partial class LogOnUtil
    {
        public static bool CheckServiceLogonUser(string strServiceName)
        {

            string strDomainUser = "";
            string strDomainPassword = "";

            string sEndUserName = "";
            string sEndUserPassword = "";

            bool bret = true;

            // The assignments inside the conditions leave bret holding the result of the last step
            // that ran, so a failure at any stage reaches the fallback below.
            if (bret = GetLogOnUserInfo(ref sEndUserName, ref sEndUserPassword))
            {
                if (bret = CommonUtil.Win32API.IsMemberOfAdmins(sEndUserName))
                {
                    if (strDomainUser == sEndUserName && strDomainPassword == sEndUserPassword)
                    {
                        bret = CommonUtil.LogonService.SetSeServiceLogonRight(sEndUserName);
                    }
                    else
                    {
                        WindowsImpersonationContext context = CommonUtil.LogonService.LogonUser(sEndUserName, sEndUserPassword);
                        if (context != null)
                        {
                            // The logon only tests the credentials, so the session is ended before
                            // the service is reconfigured.
                            CommonUtil.LogonService.LogoutUser(context);
                            if (bret = CommonUtil.LogonService.SetServiceLogonUser(strServiceName, sEndUserName, sEndUserPassword))
                            {
                                bret = CommonUtil.LogonService.SetSeServiceLogonRight(sEndUserName);
                            }
                            context.Dispose();
                        }
                        else
                        {
                            bret = false;
                        }
                    }
                }
            }

            if (!bret)
            {
                CommonUtil.LogonService.SetServiceLogonUser(strServiceName, "LocalSystem", "");
            }

            return bret;
        }

        public static bool GetLogOnUserInfo(ref string strUserName, ref string strPassword)
        {
            string sDBPath = "";
            string sDBPathRoot;
            string sDBVersion;

            OLEDBAdapter DBAdapter = new OLEDBAdapter ();
            sDBPathRoot = MSInfoManager.Path;      
			sDBVersion  = MSInfoManager.IniReadValue (MSInfoManager.CommonSession, "DBVersion");
			// With a root of "C:\App\" and a DBVersion of "v3", the result is
			// "C:\App\system\v3.mdb", so the root must end with a separator.
			sDBPath = sDBPathRoot + "system\\" + sDBVersion + ".mdb";	
			DBAdapter.CreateDBWithFullPath (sDBPath);
			DBAdapter.SelectWindowsLogonInfo(ref strUserName, ref strPassword); 

            // Only an empty user name counts as missing; an empty password is still accepted.
            if (strUserName.Length <= 0)
            {
				return false;
			}
			return true;
		}
	}
}
