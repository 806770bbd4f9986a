/*
 * Base class for settings entries read from a migration package instead of a live source. Source
 * values come from the in-memory RegValuePairCollection, and the files they refer to are extracted
 * from the package zip before use. GetFiles looks up the pair by currentValueName, so
 * SetCurrentValue must have been called first.
 */
using System;
using System.Collections.Specialized;
using Microsoft.Win32;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Derived SettingsEntry when the setting's source is a migration package file.
    /// </summary>
    public abstract class MachineEntry : SettingsEntry
    {
        internal RegValuePairCollection Values { get; private set; }

        public MachineEntry()
        {
            Values = new RegValuePairCollection();
        }

        public MachineEntry(string nodeName, ProductInfo prodInfo)
            : base(nodeName, prodInfo)
        {
            Values = new RegValuePairCollection();
        }

        #region Abstract Member Functions
        internal override object GetSrcValue(string valueName)
        {
            RegValuePair rvp = Values.FindWithName(valueName);
            // A missing pair yields null rather than an exception.
            return rvp?.Value;
        }

        internal override StringCollection GetFiles(SettingsMigrator settingsMigrator, string profileName)
        {
            RegValuePair rvp = Values.FindWithName(currentValueName);

            // this expands short file names and extracts to work directory
            ZipExtractUtil.ExtractResult extractResult = ZipExtractUtil.ExtractFiles(_prodInfo.zipInt, rvp.Files);

            // Failed files are removed from the pair's file list and logged one by one, and the
            // global error flag is set. The files that did extract are still returned.
            if (extractResult.ContainsErrors)
            {
                Migrator.m_bErrors = true;

                foreach (string badFile in extractResult.FailedExtractFiles)
                {
                    rvp.Files.Remove(badFile);

                    string error = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_EXTRACT"), badFile);
                    settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, error);
                }
            }

            return extractResult.ExtractedFiles;
        }
        #endregion
    }
}
