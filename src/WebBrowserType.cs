/*
 * Names two browsers, Chrome as 1 and Edge as 2; default 0 matches neither.
 */
namespace StubInstaller
{
    public enum WebBrowserType
    {
        #region Values
        Chrome = 1,
        Edge = 2
        #endregion
    }
}
