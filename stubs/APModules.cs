// Stand-in for the CRM host framework's module layer and its COM interop libraries (not the real
// host): a sign-in without a password check, and ADL files read as SQL Server connection strings.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using APDatabaseManagerModuleLib;
using APModuleManagerModuleLib;
using APSecurityManagerModuleLib;
using Cobra.Common;

namespace Cobra.APUtil
{
    public enum APApplicationType { AP_APPLICATION_WORKFLOWSERVER }

    /// <summary>
    /// An ADL file's text is the connection string of its database.
    /// </summary>
    public class AdlReader
    {
        public string ConnectionString { get; private set; }
        public string ServerName { get; private set; }

        public void ReadAdl(string fileName)
        {
            ConnectionString = File.ReadAllText(fileName).Trim();
            ServerName = new SqlConnectionStringBuilder(ConnectionString).DataSource;
        }
    }

    public static class APModules
    {
        public enum ModTYPE { MOD_TYPE_SE_MANAGEMENT, MOD_TYPE_DB_MANAGEMENT }

        public static object GetModule(IAPModuleManager moduleManager, ModTYPE type)
        {
            CobraMain.Logger.Info($"Module {type} requested.");
            switch (type)
            {
                case ModTYPE.MOD_TYPE_SE_MANAGEMENT: return new APSecurityManagerClass();
                case ModTYPE.MOD_TYPE_DB_MANAGEMENT: return new APDatabaseManagerClass();
            }
            return null;
        }

        public static void SafeReleaseObject(object comObject)
        {
        }

        public static void DoShutDown()
        {
            CobraMain.Logger.Info("Module layer shut down.");
        }
    }
}

namespace APModuleManagerModuleLib
{
    public interface IAPModuleManager { }

    public class APModuleManagerClass : IAPModuleManager { }
}

namespace APSecurityManagerModuleLib
{
    public enum cApplicationCode { COBRA_ADMIN }

    public interface IAPSecurityManager
    {
        cApplicationCode ApplicationCode { get; set; }
        void Login(string commandLine);
        bool IsSomebodyLoggedIn();
        void Logout();
        string GetCurrentUserShortName();
        string GetCurrentUserLongName();
        string GetCurrentUserEncryptedPassword();
    }

    /// <summary>
    /// Logs in the user named by /N="…"; without it (the interactive login, which has no dialog
    /// here) the account the process runs as.
    /// </summary>
    public class APSecurityManagerClass : IAPSecurityManager
    {
        private string _user;

        public cApplicationCode ApplicationCode { get; set; }

        public void Login(string commandLine)
        {
            var name = Regex.Match(commandLine, "/N=\"([^\"]*)\"");
            _user = name.Success ? name.Groups[1].Value : Environment.UserName;
            CobraMain.Logger.Info($"User '{_user}' logged in.");
        }

        public bool IsSomebodyLoggedIn() => _user != null;

        public void Logout()
        {
            if (_user != null) CobraMain.Logger.Info($"User '{_user}' logged out.");
            _user = null;
        }

        public string GetCurrentUserShortName() => _user;
        public string GetCurrentUserLongName() => _user;
        public string GetCurrentUserEncryptedPassword() => "";
    }
}

namespace APDatabaseManagerModuleLib
{
    public interface IAPDatabaseManager
    {
        void OpenFromFile(string adlFile, object parentWindow);
    }

    public class APDatabaseManagerClass : IAPDatabaseManager
    {
        public void OpenFromFile(string adlFile, object parentWindow)
        {
            var reader = new Cobra.APUtil.AdlReader();
            reader.ReadAdl(adlFile);
            CobraMain.Logger.Info($"Address database '{adlFile}' opened on server '{reader.ServerName}'.");
        }
    }
}
