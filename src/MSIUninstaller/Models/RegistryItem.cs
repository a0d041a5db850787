/*
 * Describes one registry entry as hive, type, name and value strings that default to empty, plus
 * RegistryDeleteParent, false by default.
 */
namespace StubInstaller.MSIUninstaller.Models
{
    public class RegistryItem
    {
        public string RegistryHive { get; set; } = string.Empty;
        public string RegistryType { get; set; } = string.Empty;
        public string RegistryName { get; set; } = string.Empty;
        public string RegistryValue { get; set; } = string.Empty;
        public bool RegistryDeleteParent { get; set; }
    }
}
