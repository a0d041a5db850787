/*
 * Holds the lowercase option names the installer recognizes, one string constant per setting such
 * as keys, company, URLs, instance and proxy setting.
 */
namespace StubInstaller
{
    internal class ArgumentName
    {
        public const string InstallKey = "installkey";
        public const string Company = "company";
        public const string GroupName = "groupname";
        public const string Key = "key";
        public const string Version = "version";
        public const string Rmm = "rmm";
        public const string Uninstall = "uninstall";
        public const string ServiceName = "servicename";
        public const string AuthKey = "authkey";
        public const string Email = "email";
        public const string TimeZone = "timezone";
        public const string ApiUrl = "apiurl";
        public const string UpdateUrl = "updateurl";
        public const string CoreUrl = "coreurl";
        public const string CustomValue = "customvalue";
        public const string RelayURL = "relayurl";
        public const string Instance = "instance";
        public const string ProxySetting = "proxysetting";
        /// <summary>
        /// Inside this class the simple name Log means this constant and hides the Log logging
        /// class, so code added here must qualify that class.
        /// </summary>
        public const string Log = "log";
    }
}
