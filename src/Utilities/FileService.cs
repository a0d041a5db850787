/*
 * Extracts a zip archive into a folder, returns success as a bool and logs any failure instead of
 * throwing.
 */
using System;
using System.IO.Compression;

namespace StubInstaller.Utilities
{
    class FileService
    {
        public static bool DecompressFile(string sourcePath, string destinationFolderPath)
        {
			try
			{
                using (ZipArchive zip = ZipFile.Open(sourcePath, ZipArchiveMode.Read))
                {
                    // This overload throws if a target file already exists; the catch turns that
                    // into false.
                    zip.ExtractToDirectory(destinationFolderPath);
                }                
                return true;
            }
			catch (Exception ex)
			{
                Log.Error(ex.Message + " " + sourcePath + " " + destinationFolderPath);
                return false;
			}
        }
    }
}
