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
            string copied;
            string tmpDstFile = string.Empty;

            try
            {
                if (!File.Exists(actualFilePath))
                {
                    return (false);
                }

                // The destination is derived from comparePath, the logical source path, not from
                // the extracted actual file.
                tmpDstFile = settingsMigrator.TranslateFilePath(comparePath);
                string dir = Path.GetDirectoryName(tmpDstFile);

                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                CachedFileCopier.Copy(actualFilePath, tmpDstFile, bOverwrite);

                copied = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"), comparePath, tmpDstFile);
                settingsMigrator.Logger.Log2File(copied);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, copied);

                // Delete translation and encryption remant file for custom UI. 
                string extFileName = Path.GetExtension(tmpDstFile).ToLower();
                // Stale .mnr companion files next to a copied menu file are deleted, presumably so
                // they are rebuilt from the new file.
                if (extFileName == ".cuix" || extFileName == ".cui" || extFileName == ".mnu" || extFileName == ".mns")
                {
                    string strFileNamelight = Path.Combine(Path.GetDirectoryName(tmpDstFile), Path.GetFileNameWithoutExtension(tmpDstFile)) + "_light.mnr";
                    string encryptedFileNamelight = Path.ChangeExtension(tmpDstFile, "mnr");

                    // Delete the files from destination
                    MigUtil.DeleteFile(strFileNamelight, false);
                    MigUtil.DeleteFile(encryptedFileNamelight, false);
                }
            }
            catch (Exception ex)
            {
                copied = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"), ex.Message);
                settingsMigrator.Logger.Log2File(copied);

                var logCategory = LogCategory.Error;
                if (ex is UnauthorizedAccessException)
                {
                    // Access-denied on the ACAD or ColorBookLocation paths inside the destination
                    // install folder is logged as a hidden error instead of a visible one.
                    if (RegKeyMatch("General\\ACAD") ||
                        RegKeyMatch("General\\ColorBookLocation"))
                    {
                        if (settingsMigrator.DestProdInfo.EnvVars.Encode(tmpDstFile).StartsWith("%InstallFolder%", StringComparison.InvariantCultureIgnoreCase))
                        {
                            logCategory = LogCategory.HiddenError;
                        }
                    }
                }

                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, logCategory, copied);
                Migrator.m_bErrors = true;

                // Update Plot Files summary section
                if (RegKeyMatch("General\\PrinterDescDir"))
                {
                    // A plot-file error is added to the summary only when no PMP section entry
                    // exists yet.
                    if (!SummaryReportLogUtil.LogData.PlotFilesSections.DictLogElements.ContainsKey(SummaryReportLogSection.PMP))
                        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.Error, LogOperation.Message, SummaryReportLogCategory.Error, copied);
                }

                // Update shp font file summary section
                if ((Path.GetExtension(comparePath).ToLower()) == ".shx")
                    SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.Shapes, LogOperation.Message, SummaryReportLogCategory.Error, copied);

                return false;
            }

            return true;
        }

        // Returns count of copied template files
        protected int CopyDrawingTemplates(SettingsMigrator settingsMigrator, StringCollection actualFilePaths, StringCollection comparePaths, out string sourceDwtDirectory, out string targetDwtDirectory)
        {
            sourceDwtDirectory = "";
            targetDwtDirectory = "";

            int counter = 0;
            for (int i = 0; i < comparePaths.Count; i++)
            {
                // Non-template files are always copied with overwrite and are not counted. The
                // directory pair records only the first .dwt found.
                if ((Path.GetExtension(comparePaths[i])).ToLower() == ".dwt")
                {
                    if (string.IsNullOrEmpty(sourceDwtDirectory))
                    {
                        sourceDwtDirectory = Path.GetDirectoryName(actualFilePaths[i]);
                        string tmpDstFile = settingsMigrator.TranslateFilePath(comparePaths[i]);
                        targetDwtDirectory = Path.GetDirectoryName(tmpDstFile);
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
            string copied;
            string tmpDstFile = String.Empty;
            try
            {
                if (!File.Exists(actualFilePath))
                {
                    return false;
                }

                tmpDstFile = settingsMigrator.TranslateFilePath(comparePath);

                string dir = Path.GetDirectoryName(tmpDstFile);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // An existing destination template is overwritten only when the source file's
                // folder equals StringVal exactly (ignoring case). Otherwise the existing file is
                // kept.
                if (!File.Exists(tmpDstFile) ||                                               // Doesn't exist in the target
                     (Path.GetDirectoryName(actualFilePath).Equals(StringVal, StringComparison.InvariantCultureIgnoreCase)))
                    CachedFileCopier.Copy(actualFilePath, tmpDstFile, true);
                else                                                                        // Cannot overwrite preferred file
                    return false;

                copied = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"), comparePath, tmpDstFile);
                settingsMigrator.Logger.Log2File(copied);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, copied);

                return true;
            }
            catch (Exception ex)
            {
                copied = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"), ex.Message);
                settingsMigrator.Logger.Log2File(copied);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, copied);
                Migrator.m_bErrors = true;

                // Update Drawing Templates summary section
                SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.DrawingTemplates, LogOperation.Message, SummaryReportLogCategory.Error, copied);

                return false;
            }
        }

        /// <summary>
        /// Expands each entry and removes case-insensitive duplicates while keeping the first
        /// occurrence. At most 100 parts are split out.
        /// </summary>
        protected List<string> GetActualPathList(string stringValPath)
        {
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
