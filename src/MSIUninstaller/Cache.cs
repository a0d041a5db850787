/*
 * Holds static, process-wide lists of file and registry items shared by all callers.
 */
using System.Collections.Generic;
using StubInstaller.MSIUninstaller.Models;

namespace StubInstaller.MSIUninstaller
{
    public static class Cache
    {
        public static List<FileItem> FileItems { get; set; } = new List<FileItem>();
        public static List<RegistryItem> RegistryItems { get; set; } = new List<RegistryItem>();
        /// <summary>
        /// Assigns fresh empty lists, so a reference to an old list keeps its contents.
        /// </summary>
        public static void Clear()
        {
            FileItems = new List<FileItem>();
            RegistryItems = new List<RegistryItem>();
        }
    }
}
