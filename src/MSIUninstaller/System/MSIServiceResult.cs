/*
 * Win32 status codes compared against registry API results, plus 38, the length of a braced GUID
 * string.
 */
namespace StubInstaller.MSIUninstaller.System
{
    public static class MSIServiceResult
    {
        public const int NoError = 0;
        public const int ErrorNoMoreItems = 259;
        public const int ErrorUnknownProduct = 1605;
        public const int ErrorUnknownProperty = 1608;
        public const int ErrorMoreData = 234;
        public const int MaxGuidChars = 38;
    }
}
