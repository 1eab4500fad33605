// Stand-in for the maker's CommonUtil over Windows accounts and service logon rights (a sign-in service, not
// rebuilt; see README.md). Accounts are [Accounts] of Config/Windows.ini: <name>=<password>|<group>|<rights>.
using System.Security.Principal;
using MSLib.Control.Service;
using Replacements;

namespace CommonUtil
{
    public static class Win32API
    {
        public static bool IsMemberOfAdmins(string user)
        {
            string[] account = LogonService.Account(user);
            return account != null && account[1] == "Administrators";
        }
    }

    public static class LogonService
    {
        internal static string[] Account(string user)
        {
            return Ini.Fields(Win32Service.WindowsIni, "Accounts", user);
        }

        public static WindowsImpersonationContext LogonUser(string user, string password)
        {
            string[] account = Account(user);
            // Impersonates the process's own identity, not the given user, after comparing the
            // password with [Accounts]; a Windows logon gives that user's token.
            return account != null && account[0] == password ? WindowsIdentity.GetCurrent().Impersonate() : null;
        }

        public static void LogoutUser(WindowsImpersonationContext context)
        {
            context.Undo();
        }

        public static bool SetServiceLogonUser(string serviceName, string user, string password)
        {
            string[] entry = Win32Service.Entry(serviceName);
            if (entry == null)
                return false;
            Ini.Write(Win32Service.WindowsIni, "Services", serviceName, entry[0] + "|" + user + "|" + password);
            return true;
        }

        public static bool SetSeServiceLogonRight(string user)
        {
            string[] account = Account(user);
            if (account == null)
                return false;
            if (!account[2].Contains("SeServiceLogonRight"))
                Ini.Write(Win32Service.WindowsIni, "Accounts", user, account[0] + "|" + account[1] + "|" + account[2] + " SeServiceLogonRight");
            return true;
        }
    }
}
