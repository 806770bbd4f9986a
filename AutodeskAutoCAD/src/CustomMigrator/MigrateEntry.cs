/*
 * Helpers for settings entries migrated between installed products. They copy the files a setting
 * refers to into paths translated for the destination, log each copy, and record failures in the
 * summary report. The copy helpers take two parallel collections matched by index: comparePaths
 * are the source paths used to work out the destination, and actualFilePaths are where the files
 * really are. Template files follow a stricter no-overwrite rule than general files.
 * GetActualPathList turns a ';'-separated setting into a de-duplicated list of expanded paths.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.IO;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Derived SettingsEntry from Regsitry when the setting's source is the registry and destination is the registry.
    /// </summary>
    public abstract class MigrateEntry : SettingsEntry
    {
        public MigrateEntry(string nodeName, ProductInfo prodInfo) : base(nodeName, prodInfo)
        {
        }

        // Returns count of copied files
        protected int CopyGeneralFiles(SettingsMigrator settingsMigrator, StringCollection comparePaths, StringCollection actualFilePaths, bool bOverwrite)
        {
            // Both collections are read at index i, so actualFilePaths must have at least as many
            // entries as comparePaths.
            int counter = 0;
            for (int i = 0; i < comparePaths.Count; i++)
            {
                if (CopyGeneralFile(settingsMigrator, comparePaths[i], actualFilePaths[i], bOverwrite))
                    counter++;
            }
            return counter;
        }

        // returns true if file was copied
        protected bool CopyGeneralFile(SettingsMigrator settingsMigrator, string comparePath, string actualFilePath, bool bOverwrite)
        {
            string message;
            string dstFile = string.Empty;

            try
            {
                // A missing source file counts as not copied, and no error is logged for it.
                if (!File.Exists(actualFilePath))
                {
                    return (false);
                }

                // The destination is derived from comparePath, not actualFilePath.
                // TranslateFilePath encodes it with the source product's environment variables and
                // expands it with the destination's, so a path under a source folder maps to the
                // matching destination folder.
                dstFile = settingsMigrator.TranslateFilePath(comparePath);
                string dir = Path.GetDirectoryName(dstFile);

                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                CachedFileCopier.Copy(actualFilePath, dstFile, bOverwrite);

                message = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"), comparePath, dstFile);
                settingsMigrator.Logger.Log2File(message);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, message);

                // Delete translation and encryption remant file for custom UI. 
                string extFileName = Path.GetExtension(dstFile).ToLower();
                // For a destination ...\acad.cuix this deletes ...\acad_light.mnr and
                // ...\acad.mnr. The extension was lowercased, so .CUIX matches too.
                if (extFileName == ".cuix" || extFileName == ".cui" || extFileName == ".mnu" || extFileName == ".mns")
                {
                    string lightMnrFile = Path.Combine(Path.GetDirectoryName(dstFile), Path.GetFileNameWithoutExtension(dstFile)) + "_light.mnr";
                    string mnrFile = Path.ChangeExtension(dstFile, "mnr");

                    // Delete the files from destination
                    MigUtil.DeleteFile(lightMnrFile, false);
                    MigUtil.DeleteFile(mnrFile, false);
                }
            }
            catch (Exception ex)
            {
                message = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"), ex.Message);
                settingsMigrator.Logger.Log2File(message);

                var logCategory = LogCategory.Error;
                // Only access-denied errors on the ACAD or ColorBookLocation values can be
                // downgraded to HiddenError, and only when the destination encodes to a path under
                // %InstallFolder%. Every other failure is logged as Error.
                if (ex is UnauthorizedAccessException)
                {
                    if (RegKeyMatch("General\\ACAD") ||
                        RegKeyMatch("General\\ColorBookLocation"))
                    {
                        if (settingsMigrator.DestProdInfo.EnvVars.Encode(dstFile).StartsWith("%InstallFolder%", StringComparison.InvariantCultureIgnoreCase))
                        {
                            logCategory = LogCategory.HiddenError;
                        }
                    }
                }

                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, logCategory, message);
                Migrator.m_bErrors = true;

                // Update Plot Files summary section
                if (RegKeyMatch("General\\PrinterDescDir"))
                {
                    // A printer-description failure is added to the Plot Files error section only
                    // while that section map has no PMP entry.
                    if (!SummaryReportLogUtil.LogData.PlotFilesSections.DictLogElements.ContainsKey(SummaryReportLogSection.PMP))
                        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.Error, LogOperation.Message, SummaryReportLogCategory.Error, message);
                }

                // Update shp font file summary section
                if ((Path.GetExtension(comparePath).ToLower()) == ".shx")
                    SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.Shapes, LogOperation.Message, SummaryReportLogCategory.Error, message);

                return false;
            }

            return true;
        }

        // Returns count of copied template files
        protected int CopyDrawingTemplates(SettingsMigrator settingsMigrator, StringCollection actualFilePaths, StringCollection comparePaths, out string sourceDwtDirectory, out string targetDwtDirectory)
        {
            // Both out directories stay empty when no .dwt is present. Otherwise they hold the
            // source folder and translated destination folder of the first .dwt, and later
            // templates do not change them.
            sourceDwtDirectory = "";
            targetDwtDirectory = "";

            int counter = 0;
            for (int i = 0; i < comparePaths.Count; i++)
            {
                // Only .dwt files count toward the result, and only when WillMigrateTemplateFiles
                // is set. Every other file is copied with overwrite on, whatever that flag says.
                if ((Path.GetExtension(comparePaths[i])).ToLower() == ".dwt")
                {
                    if (string.IsNullOrEmpty(sourceDwtDirectory))
                    {
                        sourceDwtDirectory = Path.GetDirectoryName(actualFilePaths[i]);
                        string dstFile = settingsMigrator.TranslateFilePath(comparePaths[i]);
                        targetDwtDirectory = Path.GetDirectoryName(dstFile);
                    }
                    if (settingsMigrator.WillMigrateTemplateFiles && CopyTemplateFile(settingsMigrator, comparePaths[i], actualFilePaths[i]))
                    {
                        counter++;
                    }
                }
                else
                {
                    CopyGeneralFile(settingsMigrator, comparePaths[i], actualFilePaths[i], true);
                }
            }
            return counter;
        }

        // returns true if file was copied
        protected bool CopyTemplateFile(SettingsMigrator settingsMigrator, string comparePath, string actualFilePath)
        {
            string message;
            string dstFile = String.Empty;
            try
            {
                if (!File.Exists(actualFilePath))
                {
                    return false;
                }

                dstFile = settingsMigrator.TranslateFilePath(comparePath);

                string dir = Path.GetDirectoryName(dstFile);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // An existing destination template is replaced only when the source file sits
                // directly in the folder held in StringVal (compared ignoring case). Otherwise the
                // target's file is kept, and false is returned without any log entry.
                if (!File.Exists(dstFile) ||                                                  // Doesn't exist in the target
                     (Path.GetDirectoryName(actualFilePath).Equals(StringVal, StringComparison.InvariantCultureIgnoreCase)))
                    CachedFileCopier.Copy(actualFilePath, dstFile, true);
                else                                                                        // Cannot overwrite preferred file
                    return false;

                message = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"), comparePath, dstFile);
                settingsMigrator.Logger.Log2File(message);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, message);

                return true;
            }
            catch (Exception ex)
            {
                // Template copy failures set the global error flag and are also added to the
                // Drawing Templates summary section.
                message = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"), ex.Message);
                settingsMigrator.Logger.Log2File(message);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, message);
                Migrator.m_bErrors = true;

                // Update Drawing Templates summary section
                SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.DrawingTemplates, LogOperation.Message, SummaryReportLogCategory.Error, message);

                return false;
            }
        }

        protected List<string> GetActualPathList(string stringValPath)
        {
            // Empty parts are dropped. At most 100 parts are produced, and the last one keeps any
            // remaining text unsplit. Each part is expanded with the source product's variables,
            // and case-insensitive duplicates are removed in first-seen order. For example,
            // "a;;A;b" gives a, b when expansion leaves them unchanged.
            string[] paths = stringValPath.Split(new[] { ';' }, 100, StringSplitOptions.RemoveEmptyEntries);

            List<string> actualPathsList = new List<string>();

            foreach (string path in paths)
            {
                string actualPath = _prodInfo.EnvVars.Expand(path);
                if (!actualPathsList.Contains(actualPath, StringComparer.InvariantCultureIgnoreCase))
                {
                    actualPathsList.Add(actualPath);
                }
            }

            return actualPathsList;
        }
    }
}
