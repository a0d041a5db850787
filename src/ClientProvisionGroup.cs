/*
 * Plain data holder pairing a version string with an install key, with no checks on either.
 */
namespace StubInstaller
{
    public class ClientProvisionGroup
    {
        public string TLVersion { get; set; }
        public string InstallKey { get; set; }
    }
}
