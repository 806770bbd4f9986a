/*
 * Adds source files to the migration package's zip and takes them back out into the temp folder.
 * Both directions turn a file's full path into the same entry name through EntryName, so a file
 * added under its source path is found again by that path. Each call opens the archive and closes
 * it before returning.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// The migration package's zip file. Each file is stored under its full source path.
    /// </summary>
    public class ZipInterface
    {
        public string ZipFile { get; private set; }

        public ZipInterface(string zipFile)
        {
            ZipFile = zipFile;
        }

        internal static string EntryName(string path)
        {
            // Example: "C:\Dir\a.pc3" becomes "C/Dir/a.pc3", and "\\server\share\a.pc3" becomes
            // "server/share/a.pc3".
            return path.Replace(":", "").Replace('\\', '/').TrimStart('/');
        }

        // The entry's index, or -1 when the file could not be added.
        public int addFileToZip(string file)
        {
            try
            {
                using (ZipArchive zip = System.IO.Compression.ZipFile.Open(ZipFile, ZipArchiveMode.Update))
                {
                    // A file already in the package is not added a second time.
                    if (zip.GetEntry(EntryName(file)) == null)
                    {
                        using (Stream source = File.OpenRead(file))
                        using (Stream entry = zip.CreateEntry(EntryName(file)).Open())
                            source.CopyTo(entry);
                    }
                    // A newly created entry is the last one, so its index is the count minus one.
                    return zip.Entries.Count - 1;
                }
            }
            catch (Exception)
            {
                // Any failure, such as an unreadable file or an archive in use, gives -1 instead
                // of an exception.
                return -1;
            }
        }
    }

    /// <summary>
    /// Takes files out of the package into the temp folder.
    /// </summary>
    public static class ZipExtractUtil
    {
        public class ExtractResult
        {
            public bool ContainsErrors { get { return FailedExtractFiles.Count > 0; } }
            public StringCollection FailedExtractFiles { get; } = new StringCollection();
            public StringCollection ExtractedFiles { get; } = new StringCollection();
        }

        // The extracted file's path, or null when the package does not hold the file.
        public static string ExtractFile(ZipInterface zipInt, string file)
        {
            using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(zipInt.ZipFile))
            {
                ZipArchiveEntry entry = zip.GetEntry(ZipInterface.EntryName(file));
                if (entry == null)
                    return null;
                // Example: entry "C/Dir/a.pc3" goes to the temp folder's
                // MigrationPackage\C/Dir/a.pc3. The extraction overwrites any earlier copy there.
                string target = Path.Combine(MigUtil.GetTempFolder(), "MigrationPackage", entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
                return target;
            }
        }

        public static ExtractResult ExtractFiles(ZipInterface zipInt, StringCollection files)
        {
            ExtractResult result = new ExtractResult();
            foreach (string file in files)
            {
                string extracted = ExtractFile(zipInt, file);
                // Files the package lacks go to FailedExtractFiles under their source path, and
                // the rest go to ExtractedFiles under their temp path. Exceptions from opening the
                // archive or extracting are not caught here.
                if (extracted == null)
                    result.FailedExtractFiles.Add(file);
                else
                    result.ExtractedFiles.Add(extracted);
            }
            return result;
        }
    }
}
