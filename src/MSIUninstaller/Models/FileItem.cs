/*
 * Holds one file's name, version, backup location and destination as strings, each empty rather
 * than null by default.
 */
namespace StubInstaller.MSIUninstaller.Models
{
    public class FileItem
    {
        public string FileName { get; set; } = string.Empty;
        public string FileVersion { get; set; } = string.Empty;
        public string FileBackupLocation { get; set; } = string.Empty;
        public string FileDestination { get; set; } = string.Empty;
    }
}
