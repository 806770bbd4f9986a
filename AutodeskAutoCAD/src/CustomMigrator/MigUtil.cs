/*
 * Reads a product's folders from registry values and gives the migrators small file, path and
 * version helpers. Each folder lookup opens the product's root key under HKLM or HKCU, with any
 * Wow6432Node step removed. It reads one named value and ends it with a backslash, so callers can
 * append subfolder names directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Folders and file helpers. A product's folders are values of its root key: InstallFolder and
    /// AllUsersRootFolder under HKLM, RoamableRootFolder and LocalRootFolder under HKCU. Each folder
    /// is returned ending in "\".
    /// </summary>
    public static class MigUtil
    {
        static string GetFolder(RegistryKey hive, string regRootKey, string valueName)
        {
            // The stripped path serves both hives, so the HKLM lookups read the same key path as
            // HKCU.
            using (RegistryKey key = hive.OpenSubKey(StripWOWFromCURegKey(regRootKey)))
            {
                string folder = key?.GetValue(valueName) as string ?? "";
                // Example: "C:\Program Files\X" becomes "C:\Program Files\X\". A missing key or
                // value gives "", which becomes just "\".
                return folder.EndsWith("\\", StringComparison.Ordinal) ? folder : folder + "\\";
            }
        }

        public static string GetAppInstallDir(string regRootKey) { return GetFolder(Registry.LocalMachine, regRootKey, "InstallFolder"); }
        public static string GetAllUsersFolder(string regRootKey) { return GetFolder(Registry.LocalMachine, regRootKey, "AllUsersRootFolder"); }
        public static string GetRoamableRootFolder(string regRootKey) { return GetFolder(Registry.CurrentUser, regRootKey, "RoamableRootFolder"); }
        public static string GetLocalRootFolder(string regRootKey) { return GetFolder(Registry.CurrentUser, regRootKey, "LocalRootFolder"); }

        public static string GetRoamableRootSupportFolder(string regRootKey)
        {
            // No separator is added because the root already ends in "\". The result itself has no
            // trailing backslash.
            return GetRoamableRootFolder(regRootKey) + "Support";
        }

        public static string GetTempFolder()
        {
            return Path.GetTempPath();
        }

        public static string GetExecutingAssemblyFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        public static string GetProductLanguageFolder()
        {
            return "en-US";
        }

        // HKCU has no WOW6432Node level: drop it from a key path taken from HKLM.
        public static string StripWOWFromCURegKey(string regKey)
        {
            // Example: "SOFTWARE\Wow6432Node\Autodesk\..." becomes "SOFTWARE\Autodesk\...". The
            // match ignores case.
            return Regex.Replace(regKey, @"Wow6432Node\\", "", RegexOptions.IgnoreCase);
        }

        // The files in a folder with the given extensions ("pc3", "*", "*.*"); null when the folder
        // does not exist.
        public static string[] CreateFileList(string path, string[] extensions)
        {
            if (!Directory.Exists(path))
                return null;
            // "pc3" becomes the pattern "*.pc3", while "*" and "*.*" pass through unchanged.
            // Distinct drops files that more than one pattern matches, such as when both "pc3" and
            // "*" are given.
            return extensions.SelectMany(ext => Directory.GetFiles(path, ext.Contains("*") ? ext : "*." + ext)).Distinct().ToArray();
        }

        public static void DeleteFile(string path, bool throwOnError)
        {
            try
            {
                // A missing file is not an error. Any exception is swallowed unless throwOnError
                // is set, in which case it propagates.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception) when (!throwOnError)
            {
            }
        }

        public static bool IsNetworkPath(string path)
        {
            // True for "\\server\share" and "//server/share". Drive-letter paths give false.
            return path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        }

        public static bool Verify(bool condition)
        {
            return condition;
        }
    }

    public static class StringUtil
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
