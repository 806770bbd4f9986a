/*
 * Migrates the per-user settings JSON file named by MySettingsFileName from a source product to a
 * destination product. Migrate looks for the source file in one of two places: the roamable
 * support folder for registry-based products, or the package zip for machine packages. It runs a
 * MySettingsWalker with a MySettingsVisitor over the file and writes the resulting JSON to the
 * destination in the matching way. The visitor is given this migrator together with both product
 * infos and the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.CustomMigrator
    {
    public class MySettingsMigrator : SettingsMigrator
        {
            private const string MySettingsFileName = ".autodesk.support.localconfig.json";

            /// <summary>
            /// Gathers distinct tool palette folders across calls, in first-seen order, comparing
            /// them case-sensitively.
            /// </summary>
            public List<string> ToolPalettePathsInProfiles { get; private set; } = new List<string>();

            public MySettingsMigrator() : base()
            {
            }

            public void AddMigratedProfileToolPalettePaths(List<string> paths)
            {
                if (paths == null)
                {
                    return;
                }

                // iterate over all paths and add them to the ToolPalettePathsInProfiles list if not already present
                foreach (var path in paths.SelectMany(path => path.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0)))
                {
                    // IsNullOrEmpty is always false here, because the parts are trimmed and blank
                    // ones already dropped.
                    if (!String.IsNullOrEmpty(path) && !ToolPalettePathsInProfiles.Contains(path))
                    {
                        ToolPalettePathsInProfiles.Add(path);
                    }
                }
            }

            public override bool Migrate(ProductInfo srcInfo, ProductInfo destProd, string destRootKey, IFileLog logger)
            {
                // These are set first because GetMySettingsFile, SaveMySettingsFile and the
                // visitor all read them.
                this.Logger = logger;
                DestProdInfo = destProd;
                SrcProdInfo = srcInfo;

                try
                {
                    // get source file name                   
                    string srcMySettingsFile = GetMySettingsFile(SrcProdInfo);
                    Logger.Log2File("Source MySettings file is: " + (srcMySettingsFile ?? "<null>"));

                    // A missing source file is not an error: nothing is written and Migrate
                    // returns true.
                    if (String.IsNullOrEmpty(srcMySettingsFile) || !File.Exists(srcMySettingsFile))
                    {
                        return true;
                    }

                    var mysettingsWalker = new MySettingsWalker(new MySettingsVisitor(this, SrcProdInfo, DestProdInfo
                        , Logger));

                    var dstSettings = new RegValuePairCollection();
                    mysettingsWalker.Walk(srcMySettingsFile);

                    // The content saved is the walker's serialization after visiting, so it
                    // carries any in-place edits the visitor made.
                    SaveMySettingsFile(DestProdInfo, mysettingsWalker.MySettingsContent, dstSettings);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception, including the IOException the walker throws on read or parse
                    // failure, is logged and turned into a false result.
                    Logger.Log2File("Error migrating MySettings: " + ex.Message);
                    return (false);
                }
            }

            /// <summary>
            /// No destination default is supplied, so HandleMultiPath falls back to the entry's own
            /// StringVal.
            /// </summary>
            internal override object? GetDefaultEntry(SettingsEntry Key, string DestRootKey)
            {
                return null;
            }

            // returns the source file name, and extracts machine package file if needed
            public static string GetMySettingsFile(ProductInfo prodInfo)
            {
                // Returns an empty string, not null, in three cases: the type is neither Registry
                // nor Machine, the package has no path for this file, or extraction yields
                // nothing.
                string file = string.Empty;
                switch (prodInfo.m_migrationType)
                {
                    case ProductInfo.MigrationType.Registry:
                        file = Path.Combine(MigUtil.GetRoamableRootSupportFolder(prodInfo.m_regRootKey), MySettingsFileName);
                        break;
                    case ProductInfo.MigrationType.Machine:
                        string dataFilePath = prodInfo.dataFile.MySettingsFile;
                        if (!string.IsNullOrEmpty(dataFilePath))
                        {
                            string tmpFile = ZipExtractUtil.ExtractFile(prodInfo.zipInt, dataFilePath);
                            if (!string.IsNullOrEmpty(tmpFile))
                            {
                                file = tmpFile;
                            }
                        }
                        break;
                    default:
                        break;
                }

                return file;
            }

            private void SaveMySettingsFile(ProductInfo prodInfo, string mySettingsContent, RegValuePairCollection dstSettings)
            {
                switch (prodInfo.m_migrationType)
                {
                    case ProductInfo.MigrationType.Registry:
                        string mySettingsPath = Path.Combine(MigUtil.GetRoamableRootSupportFolder(prodInfo.m_regRootKey), MySettingsFileName);
                        File.WriteAllText(mySettingsPath, mySettingsContent);
                        Logger.Log2File("Target MySettings file is updated: " + mySettingsPath);

                        break;
                    case ProductInfo.MigrationType.Machine:
                        // For machine packages the content is written to a file of the same name
                        // in the temp folder. That file is added to the package zip and recorded
                        // as the data file's path for this settings file.
                        string tempPath = Path.Combine(Path.GetTempPath(), MySettingsFileName);
                        File.WriteAllText(tempPath, mySettingsContent);

                        prodInfo.zipInt.addFileToZip(tempPath);
                        prodInfo.dataFile.MySettingsFile = tempPath;
                        Logger.Log2File("Target MySettings file is updated: " + tempPath);
                        break;
                    default:
                        break;
                }

            }
        }
}
