/*
 * Holds two string settings, ORC and SORC, with no logic.
 */
namespace StubInstaller
{
    class ComputerSettings
    {
        public string ORC { get; set; }
        public string SORC { get; set; }
    }
}
