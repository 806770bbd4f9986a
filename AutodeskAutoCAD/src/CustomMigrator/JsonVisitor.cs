/*
 * Two visitors walk the JSON settings document. MySettingsVisitor migrates values: for each
 * General, Variables, supportFileFolders and PartialCUIs item it builds a source entry for the
 * source product and a destination entry for the destination product, lets the destination rewrite
 * the value's path in place, and copies the files the source entry finds.
 * MySettingsSupportFileDetector only reads supportFileFolders items and records which kinds of
 * support file exist in the listed folders. Both descend through arrays and through objects
 * holding an "items" array of "absolutePath" entries, so a value is handled wherever it nests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

#nullable enable

namespace Autodesk.AutoCAD.CustomMigrator {
    public class MySettingsVisitor : AbstractMySettingsVisitor {
        SettingsMigrator migrator;
        ProductInfo srcProdInfo;
        ProductInfo destProdInfo;
        ITxtLog logger;
        public List<string> MigratedProfileToolPalettePaths { get; private set; } = new();

        public MySettingsVisitor(SettingsMigrator migrator, ProductInfo srcProdInfo,
            ProductInfo destProdInfo, ITxtLog logger) {
            this.migrator = migrator;
            this.srcProdInfo = srcProdInfo;
            this.destProdInfo = destProdInfo;
            this.logger = logger;
        }

        /// <summary>
        /// Appends rather than replaces, so repeated calls accumulate paths; a null list is
        /// ignored.
        /// </summary>
        public void SetMigratedProfileToolPalettePaths(List<string>? paths) {
            if (paths != null) {
                this.MigratedProfileToolPalettePaths.AddRange(paths);
            }
        }

        /// <summary>
        /// When IsBeforeXenon reports true for the source product and the General object lacks the
        /// key named by the part after the slash, a "Local" provider entry pointing at the default
        /// template is added. This happens before the object is handed to the base visit.
        /// </summary>
        public override JsonObject VisitProjectConfigGenernal(JsonObject projectGeneral) {
            if (srcProdInfo.IsBeforeXenon()) {
                // Add this if missing
                string? key = MySettingsKeys.KeyNamePart(MySettingsKeys.AltPageSetUpsTemplate);
                if (!projectGeneral.ContainsKey(key)) {
                    projectGeneral[key] = new JsonObject {
                        ["items"] = new JsonArray {
                            new JsonObject {
                                ["absolutePath"] = MySettingsDefaultValues.DefaultAlternativePageSetUpsTemplatePath
                            }
                        },
                        ["providerName"] = "Local"
                    };
                }
            }
            return base.VisitProjectConfigGenernal(projectGeneral);
        }

        /// <summary>
        /// Item keys are prefixed with their section, so key "TemplatePath" becomes
        /// "General/TemplatePath", matching the constants the entry classes switch on when
        /// collecting and copying files.
        /// </summary>
        public override JsonNode VisitProjectConfigGenernalItem(string key, JsonNode value) {
            return MigrateValueAndFiles(
                MySettingsKeys.BuildValueName(MySettingsKeys.ProjectConfigGeneral, key),
                value);
        }

        public override JsonNode VisitProjectConfigVariablesItem(string key, JsonNode value) {
            return MigrateValueAndFiles(
                MySettingsKeys.BuildValueName(MySettingsKeys.ProjectConfigVariables, key),
                value);
        }

        public override JsonNode VisitSupportFileFoldersItem(JsonObject supportFileFolderObject) {
            return MigrateValueAndFiles(
                MySettingsKeys.SupportFileFolders,
                supportFileFolderObject);
        }

        /// <summary>
        /// Recursive dispatcher: a scalar is migrated, and an array has each element migrated. An
        /// object has each "items" entry with a non-empty absolutePath migrated, and entries with
        /// an empty one are then pruned. The same node is returned, changed in place; a null value
        /// is returned as is.
        /// </summary>
        private JsonNode MigrateValueAndFiles(string key, JsonNode? value) {
            if (value == null) {
                return value;
            }
            if (value is JsonValue jsonValue) {
                // The source entry receives the original JsonValue, and the destination entry
                // receives whatever GetSrcValue returns for the key. With the entry types in
                // comutil.cs that is the same node, so WriteDestinationValue's ReplaceWith puts
                // the translated path into the document being visited.
                SettingsEntry sourceEntry = SettingsEntryFactory.createMySettingsEntry(srcProdInfo);
                sourceEntry.SetCurrentValue(
                    key,
                    jsonValue
                    );
                SettingsEntry destEntry = SettingsEntryFactory.createMySettingsEntry(destProdInfo);
                destEntry.SetCurrentValue(
                    key,
                    sourceEntry.GetSrcValue(key)
                    );
                destEntry.CreateDestinationEntry();
                destEntry.WriteDestinationValue(this.migrator, RegWalker.RegEntryAction.Copy);
                var files = sourceEntry.GetFiles(this.migrator, string.Empty);
                // A pair is found here only when the source entry is a MachineMySettingsEntry,
                // whose SetCurrentValue registers it. Otherwise values is null, and
                // MigrateMySettingsEntry.CopyFiles uses the collected file list instead.
                MachineMySettingsEntry? machineSettingsEntry = sourceEntry as MachineMySettingsEntry;
                var values = machineSettingsEntry?.Values.FindWithName(key);
                destEntry.CopyFiles(migrator, values, files);
            } else if (value is JsonArray jsonArray) {
                // ToList forces the lazy Select so that every element is migrated. Elements are
                // changed in place, so the resulting list is not kept.
                jsonArray
                    .Select(v => MigrateValueAndFiles(key, v))
                    .ToList();
            } else if (value is JsonObject jsonObject) {
                if (jsonObject["items"] is JsonArray items) {
                    foreach (var item in items) {
                        if (item is JsonObject obj
                            && obj.ContainsKey("absolutePath")) {
                            // save directory.  In 2018 known directories are not stored in the folder
                            // format.
                            if (item["absolutePath"] is JsonValue jsonDirValue
                                && !string.IsNullOrEmpty(jsonDirValue.GetValue<string>())) {
                                // Only the absolutePath string is migrated; the item's other
                                // fields are left untouched.
                                MigrateValueAndFiles(key, jsonDirValue);
                            }
                        }
                    }
                    // Remove all support paths that are empty
                    for (int i = items.Count - 1; i >= 0; i--) {
                        // Walking backwards keeps the indices of unchecked items valid after
                        // RemoveAt. An item whose absolutePath is not a value, or is an empty
                        // string, is dropped; items without that key stay.
                        if (items[i] is JsonObject obj
                            && obj.ContainsKey("absolutePath")) {
                            if (!(obj["absolutePath"] is JsonValue jsonDirValue)
                                || string.IsNullOrEmpty(jsonDirValue.GetValue<string>())) {
                                items.RemoveAt(i);
                            }
                        }
                    }
                }
            }

            return value;
        }

        public override JsonObject VisitProjectConfigProjectOnly(JsonObject projectOnly) {
            return base.VisitProjectConfigProjectOnly(projectOnly);
        }

        /// <summary>
        /// Every partial CUI item uses the fixed "ProjectOnly/PartialCUIs" name, which selects the
        /// CUI branch of GetFiles and CopyFiles.
        /// </summary>
        public override JsonNode VisitPartialCUIsItem(JsonObject partialCUIsObject) {
            return MigrateValueAndFiles(
                MySettingsKeys.PartialCUIs,
                partialCUIsObject);
        }
    }

    /// <summary>
    /// Read-only pass: only supportFileFolders values are inspected and the JSON is returned
    /// unchanged, so callers read Detections afterwards.
    /// </summary>
    public class MySettingsSupportFileDetector : AbstractMySettingsVisitor {
        public class Detection {
            public bool HasPlotFiles { get; set; }
            public bool HasTemplateFiles { get; set; }
            public bool HasLineTypeFiles { get; set; }
            public bool HasShapeFiles { get; set; }
            public bool HasHatchPatternFiles { get; set; }
        }

        /// <summary>
        /// Each flag only ever goes from false to true: once a kind of file is found in any folder,
        /// later folders are not scanned for it.
        /// </summary>
        public MySettingsSupportFileDetector.Detection Detections { get; set; } = new();

        public override JsonNode VisitProjectConfigGenernalItem(string key, JsonNode value) {
            return VisitValue(MySettingsKeys.BuildValueName(
                MySettingsKeys.ProjectConfigGeneral,
                key),
                value);
        }

        public override JsonNode VisitSupportFileFoldersItem(JsonObject supportFileFolderObject) {
            return VisitValue(
                MySettingsKeys.SupportFileFolders,
                supportFileFolderObject);
        }

        /// <summary>
        /// Any key other than supportFileFolders (compared ignoring case) is passed through, so
        /// General items are never scanned.
        /// </summary>
        private JsonNode VisitValue(string key, JsonNode? value) {
            if (key == null || value == null) {
                return value;
            }
            if (!key.Equals(MySettingsKeys.SupportFileFolders, StringComparison.OrdinalIgnoreCase)) {
                return value;
            }
            
            if (value is JsonValue jsonValue) {
                string? folder;
                // An empty folder string is skipped. For a non-empty one, each still-false flag
                // triggers a scan of that folder for the matching extension list, and a null
                // result counts as no files.
                if (jsonValue.TryGetValue(out folder) && string.IsNullOrEmpty(folder)) {
                    return value;
                }
                if (!this.Detections.HasPlotFiles) {
                    string[] files = MigUtil.CreateFileList(folder!, MySettingsSupportFileTypes.PlotFileExtensions)
                        ?? Array.Empty<string>();
                    this.Detections.HasPlotFiles = files.Length > 0;
                }
                if (!this.Detections.HasTemplateFiles) {
                    string[] files = MigUtil.CreateFileList(folder!, MySettingsSupportFileTypes.TemplateFileExtensions)
                        ?? Array.Empty<string>();
                    this.Detections.HasTemplateFiles = files.Length > 0;
                }
                if (!this.Detections.HasLineTypeFiles) {
                    string[] files = MigUtil.CreateFileList(folder!, MySettingsSupportFileTypes.LineTypeFileExtensions)
                        ?? Array.Empty<string>();
                    this.Detections.HasLineTypeFiles = files.Length > 0;
                }
                if (!this.Detections.HasShapeFiles) {
                    string[] files = MigUtil.CreateFileList(folder!, MySettingsSupportFileTypes.ShapeFileExtensions)
                        ?? Array.Empty<string>();
                    this.Detections.HasShapeFiles = files.Length > 0;
                }
                if (!this.Detections.HasHatchPatternFiles) {
                    string[] files = MigUtil.CreateFileList(folder!, MySettingsSupportFileTypes.HatchPatternFileExtensions)
                        ?? Array.Empty<string>();
                    this.Detections.HasHatchPatternFiles = files.Length > 0;
                }
            } else if (value is JsonArray jsonArray) {
                jsonArray
                    .Select(v => VisitValue(key, v))
                    .ToList();
            } else if (value is JsonObject jsonObject) {
                // Follows the same descent as the migration visitor: each item's non-empty
                // absolutePath is scanned as a folder.
                if (jsonObject["items"] is JsonArray jsonArrayItems) {
                    foreach (var item in jsonArrayItems) {
                        if (item!["absolutePath"] is JsonValue jsonValueDir
                            && !string.IsNullOrEmpty(jsonValueDir.GetValue<string>())) {
                            VisitValue(key, jsonValueDir);
                        }
                    }
                }
            }
            return value;
        }
    }
}
