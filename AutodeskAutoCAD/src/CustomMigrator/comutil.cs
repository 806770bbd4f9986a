/*
 * Settings entry types that carry values and their associated files from a source product to a
 * destination product. MachineRegEntry records registry-style values as RegValuePair objects in
 * its Values collection and adds itself to the data file's RegNodes. It also hands matching files
 * to addFileToZip, guided by the destination profile's translation rules. MigrateMySettingsEntry
 * and MachineMySettingsEntry handle values from the JSON settings document, and SetCurrentValue
 * must run first because it captures the JsonValue node. WriteDestinationValue then replaces that
 * node with the translated path, and CopyFiles either copies the collected files by key or zips
 * them and merges them into the data file's MySettingsNodes.
 */
using Autodesk.AutoCAD.Customization;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

#nullable enable

namespace Autodesk.AutoCAD.CustomMigrator {
    /// <summary>
    /// Container object used for details about a single registry key
    /// </summary>
    public class MachineRegEntry : MachineEntry {
        public MachineRegEntry() {
        }

        public MachineRegEntry(string nodeName, ProductInfo prodInfo) : base(nodeName, prodInfo) {
        }

        #region Machine entry

        /// <summary>
        /// The whole effect is registration: the entry joins RegNodes, where GetSrcSubKeyNames of
        /// other entries finds it, and success is always reported.
        /// </summary>
        internal override bool CreateDestinationEntry() {
            _prodInfo.dataFile.RegNodes.Add(this);

            return true;
        }

        internal override void DeleteDestinationEntry() {
        }

        /// <summary>
        /// The source is valid only if the HKEY_CURRENT_USER subkey can be opened, after
        /// MigUtil.StripWOWFromCURegKey adjusts the name. The handle is closed at once because only
        /// its existence is checked.
        /// </summary>
        internal override bool ValidateSource() {
            RegistryKey? key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName));
            if (null == key) {
                return false;
            }
            key.Close();
            return true;
        }

        /// <summary>
        /// Nothing is written to the registry here. The method appends a pair of currentValueName
        /// and the typed value (String, DWord or Binary) to Values, which CopyFiles later looks up;
        /// any other value type yields false. A null NodeName returns false before anything is
        /// added.
        /// </summary>
        internal override bool WriteDestinationValue(SettingsMigrator settingsMigrator, RegWalker.RegEntryAction action) {
            if (NodeName == null) {
                return false;
            }

            bool valueTypeOK = true;
            try {
                switch (CurrentValType) {
                    case SettingsEntry.ValType.String: {
                            Values.Add(
                                new RegValuePair(
                                    currentValueName,
                                    StringVal));
                        }
                        break;
                    case SettingsEntry.ValType.DWord: {
                            Values.Add(
                                new RegValuePair(
                                    currentValueName,
                                    DWordVal));
                        }
                        break;
                    case SettingsEntry.ValType.Binary: {
                            Values.Add(
                                new RegValuePair(
                                    currentValueName,
                                    ArrayVal));
                        }
                        break;
                    default:
                        valueTypeOK = false;
                        break;
                }
            } catch (SystemException e) {
                string.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}", currentValueName, e.Message);
            }
            return valueTypeOK;
        }

        /// <summary>
        /// Values must already hold a pair named currentValueName, normally added by
        /// WriteDestinationValue, because found files are attached to that pair. The first
        /// translation rule that has an extension and whose source key matches decides everything,
        /// and every path through it leaves the loop.
        /// </summary>
        internal override void CopyFiles(SettingsMigrator settingsMigrator, RegValuePair? sourceValue, StringCollection? actualFilePaths) {
            if (null == currentValueName || currentValueName.Length == 0) {
                return;
            }
            // Find out which extension the current value is.  Then
            // find out what other part of migration we need to look at to find
            // the files to copy.
            // for instance, for "General Configuration/Log File Path", actualFilePaths
            // tells us the log file.  But for "General Configuration/Menu File",
            // actualFilePaths tells us the cui file but we need the Menu file part of it
            for (int i = 0; i < settingsMigrator.DestProfile.TransRule.Length; i++) {
                MigrationAppProfileTransRule transRule = settingsMigrator.DestProfile.TransRule[i];
                if (null == transRule.Extension) {
                    continue;
                }
                // Match the current value up with the extension
                if (RegKeyMatch(transRule.SrcRegKey)) {
                    // An empty value or "." stops here without copying anything.
                    if (StringVal == null || StringVal.Length == 0 || StringVal == ".") {
                        return;
                    }

                    // Assume one file to copy.
                    string file1ToCopy = StringVal;

                    // Add an extension, if necessary
                    string dotExt = "." + transRule.Extension.ToLowerInvariant();
                    // The comparison ignores case, so with Extension "cui" the value
                    // "C:\Menus\main" becomes "C:\Menus\main.cui", while "main.CUI" is left as it
                    // is.
                    if (!file1ToCopy.ToLowerInvariant().EndsWith(dotExt, StringComparison.Ordinal)) {
                        file1ToCopy += dotExt;
                    }

                    // Note: If file path contains ";" then do not try to
                    // resolve a path, contains resolved path from previous call
                    //
                    if (!file1ToCopy.Contains(";") && File.Exists(file1ToCopy)) {
                        // File copy (only if it is not there already)
                        _prodInfo.zipInt.addFileToZip(file1ToCopy);
                        RegValuePair rp = Values.FindWithName(currentValueName);
                        rp.Files.Add(file1ToCopy);

                        // Menu/EnterpriseMenu
                        // Find partial files under AcadMenu or Menu
                        // Add those as files for this migration.
                        if ((RegKeyMatch("General Configuration\\MenuFile") ||
                            RegKeyMatch("General Configuration\\EnterpriseMenuFile")) &&
                            CurrentValType == SettingsEntry.ValType.String) {

                            // Find all partialCUIs includes
                            var cust = new CustomizationSection(file1ToCopy);
                            // For menu values the CUI file is opened and each partial CUI it lists
                            // is searched for in the default support locations. Only the files
                            // that exist are zipped and recorded on the same pair.
                            foreach (string partialCuiFile in cust.PartialCuiFiles) {
                                // Find them, add them.
                                string foundfile = Migrator.FindFirstDefaultSupportFile(_prodInfo.isAcad, partialCuiFile, _prodInfo.m_regRootKey);
                                if (File.Exists(foundfile)) {
                                    _prodInfo.zipInt.addFileToZip(foundfile);
                                    rp.Files.Add(foundfile);
                                }
                            }
                        }
                        // Done with a file to copy
                        break;
                    } else {
                        // iterate over this to support multiple dirs
                        bool isListOfDirs = false;
                        // Reached when the value contains ';' or names no existing file. Tool
                        // palette keys are flagged so that their paths go through
                        // CreateToolPaletteFileList instead of the generic file search.
                        if (RegKeyMatch("General\\ToolPalettePath")) {
                            // since a sequence of dirs are delimited with ";"
                            // don't split on it
                            isListOfDirs = true;
                        }
                        if (RegKeyMatch("General\\AuthorPalettePath")) {
                            // since a sequence of dirs are delimited with ";"
                            // don't split on it
                            isListOfDirs = true;
                        }
                        // Files to copy with wildcards
                        string[] ListOfExts = transRule.Extension.Split(new char[] { ';' }, 100);
                        // Both lists are split on ';' into at most 100 parts, the last part
                        // keeping any remaining text. Every extension is tried against every path,
                        // so three extensions over two paths give six searches.
                        string[] ListOfPaths = this.StringVal.Split(new char[] { ';' }, 100);
                        foreach (string wildext in ListOfExts) {
                            foreach (string curPath in ListOfPaths) {
                                if (curPath.Length == 0) {
                                    continue;
                                }
                                try {
                                    // The expanded path is used only to decide whether the path is
                                    // on the network; the unexpanded curPath is what gets
                                    // searched.
                                    string expandedCurPath = _prodInfo.EnvVars.Expand(curPath);
                                    bool isNetworked = MigUtil.IsNetworkPath(expandedCurPath);
                                    if (isNetworked && !settingsMigrator.IncludeNetworkedFiles) {
                                        continue;
                                    }
                                    var filesToCopy = isListOfDirs ? CreateToolPaletteFileList(curPath, wildext)
                                        : CreateFileList(curPath, new string[] { wildext });
                                    if (filesToCopy != null) {
                                        foreach (string file2copy in filesToCopy) {
                                            _prodInfo.zipInt.addFileToZip(file2copy);
                                            Values.FindWithName(currentValueName).Files.Add(file2copy);
                                        }
                                    }
                                } catch (ArgumentException) {
                                    //do not add incorrect path
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lists pair names in insertion order.
        /// </summary>
        internal override System.Collections.Specialized.StringCollection GetSrcValueNames() {
            StringCollection names = new StringCollection();
            foreach (RegValuePair rp in Values) {
                names.Add(rp.Name);
            }
            return names;
        }

        /// <summary>
        /// Returns the names of direct children only. With NodeName "A\B", a registered node
        /// "A\B\C" gives "C", "A\B\C\D" is skipped for its extra separator, and "A\B" itself fails
        /// the length check. Prefix matching ignores case.
        /// </summary>
        internal override System.Collections.Specialized.StringCollection GetSrcSubKeyNames() {
            StringCollection names = new StringCollection();
            foreach (SettingsEntry se in _prodInfo.dataFile.RegNodes) {
                string subnodesrch = NodeName + @"\";
                if (subnodesrch.Length < se.NodeName.Length && se.NodeName.ToLowerInvariant().StartsWith(subnodesrch.ToLowerInvariant(), StringComparison.Ordinal)) {
                    string subnode = se.NodeName.Substring(subnodesrch.Length);
                    if (!subnode.Contains(@"\")) {
                        names.Add(subnode);
                    }
                }
            }

            return names;
        }

        #endregion

    }

    /// <summary>
    /// Holds a single key/value pairing
    /// </summary>
    public class RegValuePair {
        public string? Name { get; internal set; }
        public object? Value { get; internal set; }

        /// <summary>
        /// List of files there were associated with the value in the original 
        /// system option dictionary.
        /// </summary>
        public StringCollection Files { get; internal set; }

        /// <summary>
        /// Every pair starts with an empty Files collection, so callers can add to it without a
        /// null check.
        /// </summary>
        internal RegValuePair() {
            this.Files = new StringCollection();
        }

        public RegValuePair(string name, object value) : this() {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Collection of RegValuePair objects
    /// </summary>
    public class RegValuePairCollection : CollectionBase {
        public void Add(RegValuePair pair) {
            List.Add(pair);
        }

        public void Remove(int index) {
            List.RemoveAt(index);
        }
        public void Remove(RegValuePair pair) {
            // Removing a pair that is not in the list does nothing.
            if (List.Contains(pair)) {
                List.Remove(pair);
            }
        }
        public RegValuePair this[int index] {
            get {
                return (RegValuePair)(List[index]);
            }
            set {
                List[index] = value;
            }
        }
        public void Insert(int index, RegValuePair value) {
            List.Insert(index, value);
        }
        public int IndexOf(RegValuePair value) {
            // Returns -1 if the pair is not in the list.
            return List.IndexOf(value);
        }
        /// <summary>
        /// Matches names ignoring case under the invariant culture and returns the first hit, or
        /// null when no pair matches. Callers that use the result directly depend on the pair
        /// having been added first.
        /// </summary>
        public RegValuePair FindWithName(string name) {
            // Find the one with this name
            foreach (RegValuePair rp in base.List) {
                if (0 == string.Compare(rp.Name, name, true, CultureInfo.InvariantCulture)) {
                    return rp;
                }
            }
            return null;
        }
        public bool Contains(RegValuePair value) {
            return List.Contains(value);
        }

        public void CopyTo(RegValuePair[] array,
                           int index) {
            base.List.CopyTo(array, index);
        }
    }

    /// <summary>
    /// Migration-side entry for one JSON settings value. It keeps the JsonValue node captured by
    /// SetCurrentValue and answers GetSrcValue with that node whatever name is asked; the sub-key
    /// and value-name queries throw NotSupportedException.
    /// </summary>
    internal class MigrateMySettingsEntry : MigrateEntry {
        public MigrateMySettingsEntry(ProductInfo prodInfo) : base(string.Empty, prodInfo) {
        }

        private JsonValue? jsonValue;

        /// <summary>
        /// Chooses files by the full slash-joined key in currentValueName. Keys not listed, such as
        /// "Variables/TRUSTEDPATHS", and empty values yield an empty collection. Each case is gated
        /// by the migrator's matching WillMigrate flag, except support folders, which always
        /// collect the other-support extensions.
        /// </summary>
        internal override System.Collections.Specialized.StringCollection GetFiles(
            SettingsMigrator settingsMigrator,
            string profileName) {
            var files = new StringCollection();

            if (string.IsNullOrEmpty(this.StringVal)) {
                return files;
            }
            switch (currentValueName) {
                case MySettingsKeys.AltPageSetUpsTemplate:
                case MySettingsKeys.QnewTemplate:
                    // Only copy if WillMigrateTemplateFiles = true
                    if (!settingsMigrator.WillMigrateTemplateFiles) {
                        break;
                    }
                    if (File.Exists(this.StringVal)) {
                        files.Add(this.StringVal);
                    }
                    break;
                case MySettingsKeys.TemplatePath: {
                        // Only copy if WillMigrateTemplateFiles = true
                        if (!settingsMigrator.WillMigrateTemplateFiles) {
                            break;
                        }
                        var templateAndSheetFilesToCopy = GetTemplateAndSheetFileList(this.StringVal);
                        if (null != templateAndSheetFilesToCopy) {
                            files.AddRange(templateAndSheetFilesToCopy);
                        }
                        break;
                    }
                case MySettingsKeys.SupportFileFolders: {
                        // Builds one extension list: the 13 other-support extensions always, plus
                        // each optional group whose flag is set. With only WillMigratePlotFiles
                        // set, the list has 13 + 4 = 17 entries.
                        var wildcard = MySettingsSupportFileTypes.OtherSupportFileExtensions
                            .Concat(settingsMigrator.WillMigrateTemplateFiles
                                ? MySettingsSupportFileTypes.TemplateFileExtensions
                                : Array.Empty<string>())
                            .Concat(settingsMigrator.WillMigratePlotFiles
                                ? MySettingsSupportFileTypes.PlotFileExtensions
                                : Array.Empty<string>())
                            .Concat(settingsMigrator.WillMigrateShapeFiles
                                ? MySettingsSupportFileTypes.ShapeFileExtensions
                                : Array.Empty<string>())
                            .Concat(settingsMigrator.WillMigrateLineTypeFiles
                                ? MySettingsSupportFileTypes.LineTypeFileExtensions
                                : Array.Empty<string>())
                            .Concat(settingsMigrator.WillMigrateHatchPatternFiles
                                ? MySettingsSupportFileTypes.HatchPatternFileExtensions
                                : Array.Empty<string>())
                            .ToArray();
                        var copyPaths = CreateFileList(this.StringVal, wildcard);
                        if (copyPaths != null) {
                            files.AddRange(copyPaths);
                        }
                        break;
                    }
                case MySettingsKeys.ToolPalettePath:
                case MySettingsKeys.AuthorPalettePath: {
                        if (!settingsMigrator.WillMigrateToolPaletteFiles) {
                            break;
                        }
                        // Tool palette paths are searched for "atc" files through the tool-palette
                        // list builder instead of the generic one.
                        files.AddRange(
                            CreateToolPaletteFileList(this.StringVal, "atc"));
                        break;
                    }
                case MySettingsKeys.PartialCUIs:
                    if (!settingsMigrator.WillMigrateCUIFiles) {
                        break;
                    }
                    if (File.Exists(this.StringVal)) {
                        files.Add(this.StringVal);
                    }
                    break;
            }

            return files;
        }

        /// <summary>
        /// The Files of sourceValue take precedence over actualFilePaths; the visitor passes a pair
        /// only when the source is a machine entry. For TemplatePath the two lists are walked in
        /// parallel by index, so actualFilePaths needs at least as many entries as files.
        /// </summary>
        internal override void CopyFiles(SettingsMigrator settingsMigrator, RegValuePair? sourceValue, StringCollection? actualFilePaths) {
            // Use the files of the source value when one is given.
            var files = actualFilePaths;
            if (sourceValue != null) {
                files = sourceValue.Files;
            }

            
            // The machine-migration flag is forwarded to CopyGeneralFiles for support folders,
            // CUIs and palettes, while the two template keys always pass true.
            bool machineMigrate = settingsMigrator.SrcProdInfo.m_migrationType == ProductInfo.MigrationType.Machine;

            switch (currentValueName) {
                case MySettingsKeys.AltPageSetUpsTemplate:
                case MySettingsKeys.QnewTemplate:
                    if (settingsMigrator.WillMigrateTemplateFiles) {
                        CopyGeneralFiles(settingsMigrator, files, actualFilePaths, true);
                    }
                    break;
                case MySettingsKeys.TemplatePath:
                    if (settingsMigrator.WillMigrateTemplateFiles) {
                        for (int i = 0; i < files.Count; i++) {
                            CopyTemplateFile(settingsMigrator, files[i], actualFilePaths[i]);
                        }
                    }
                    break;
                case MySettingsKeys.SupportFileFolders:
                    CopyGeneralFiles(settingsMigrator, files, actualFilePaths, machineMigrate);
                    break;
                case MySettingsKeys.PartialCUIs:
                    if (settingsMigrator.WillMigrateCUIFiles) {
                        CopyGeneralFiles(settingsMigrator, files, actualFilePaths, machineMigrate);
                    }
                    break;
                case MySettingsKeys.ToolPalettePath:
                case MySettingsKeys.AuthorPalettePath:
                    if (ShouldRemoveToolPalettePath(settingsMigrator)) {
                        // This will be skipped in TranslateFilePath later
                        break;
                    }
                    CopyGeneralFiles(settingsMigrator, files, actualFilePaths, machineMigrate);
                    break;
            }
        }
        internal override bool CreateDestinationEntry() {
            return true;
        }

        internal override void DeleteDestinationEntry() {
            throw new NotSupportedException();
        }

        internal override StringCollection GetSrcSubKeyNames() {
            throw new NotSupportedException();
        }

        internal override object? GetSrcValue(string valueName) {
            return this.jsonValue;
        }

        internal override StringCollection GetSrcValueNames() {
            throw new NotSupportedException();
        }

        internal override bool ValidateSource() {
            return true;
        }
        /// <summary>
        /// Returns true only when all three hold: IsBeforeXenon reports true for the source
        /// product, the migrator is a MySettingsMigrator, and its ToolPalettePathsInProfiles
        /// contains this value ignoring case. Such paths get no file copy, and their JSON value is
        /// replaced with a null result.
        /// </summary>
        private bool ShouldRemoveToolPalettePath(SettingsMigrator settingsMigrator) {
            // Tool Palette now can be referenced by Context.
            // so don't migrate them.
            //
            if (settingsMigrator.SrcProdInfo.IsBeforeXenon()) {
                // check if this path is in the migrated profiles
                if (settingsMigrator is MySettingsMigrator mySettingsMigrator) {
                    return mySettingsMigrator.ToolPalettePathsInProfiles
                        .Contains(StringVal, StringComparer.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Translates the stored path through the migrator, or uses null for a palette path that is
        /// to be dropped. It then replaces the captured node in the JSON tree if the result
        /// differs. SetCurrentValue must have captured a JsonValue first, and the method returns
        /// true.
        /// </summary>
        internal override bool WriteDestinationValue(SettingsMigrator settingsMigrator, RegWalker.RegEntryAction action) {
#pragma warning disable CS8600, CS8602, CS8603 // Known loaded value and will violate SDK pattern
            string destinationFolderFileName = settingsMigrator.TranslateFilePath(StringVal);
#pragma warning restore CS8600, CS8602, CS8603
            if (currentValueName == MySettingsKeys.ToolPalettePath
                || currentValueName == MySettingsKeys.AuthorPalettePath) {
                if (ShouldRemoveToolPalettePath(settingsMigrator)) {
                    destinationFolderFileName = null;
                }
            }
            // A value the translation leaves as it was is not replaced, so a number or a boolean
            // keeps its JSON type.
            if (destinationFolderFileName != StringVal)
                jsonValue!.ReplaceWith(JsonValue.Create(destinationFolderFileName));
            return true;
        }

        /// <summary>
        /// The node is captured before the base call; a value that is not a JsonValue leaves
        /// jsonValue null.
        /// </summary>
        public override void SetCurrentValue(string valueName, object value) {
            jsonValue = value as JsonValue;
            base.SetCurrentValue(valueName, value);
        }
    }

    /// <summary>
    /// Gathering-side entry for one JSON settings value. The value lives in a RegValuePair in
    /// Values, and its files are zipped and merged into the data file's MySettingsNodes under the
    /// same name, so one name collects files from every entry that uses it.
    /// </summary>
    internal class MachineMySettingsEntry : MachineEntry {
        public MachineMySettingsEntry(ProductInfo prodInfo) : base(string.Empty, prodInfo) {
        }

        /// <summary>
        /// A candidate file in sc is added to the pair unless it is empty, already recorded, on the
        /// network without IncludeNetworkedFiles, absent on disk, or answered with -1 by
        /// addFileToZip. The pair is then merged into an existing same-name node, or added as a new
        /// node; SetCurrentValue must have run first.
        /// </summary>
        internal override void CopyFiles(SettingsMigrator settingsMigrator, RegValuePair? sourceRvp, StringCollection? sc) {
            //  Grab the machine RegValuePair object that we created with SetCurrentValue (and other supporting methods)
            //
            RegValuePair rp = Values.FindWithName(currentValueName);
            foreach (string fileToAppend in sc) {
                if (string.IsNullOrEmpty(fileToAppend)) {
                    continue;
                }
                if (StringCollectionUtil.Contains(rp.Files, fileToAppend, true)) {
                    continue;
                }
                //  Exclude importing paths from UNC network
                //
                if (MigUtil.IsNetworkPath(fileToAppend) && !settingsMigrator.IncludeNetworkedFiles) {
                    continue;
                }
                if (File.Exists(fileToAppend) && _prodInfo.zipInt.addFileToZip(fileToAppend) != -1) {
                    rp.Files.Add(fileToAppend);
                }
            }

            foreach (object? obj in _prodInfo.dataFile.MySettingsNodes) {
                if (!(obj is RegValuePair mysetRp)) {
                    continue;
                }
                if (mysetRp.Name != currentValueName) {
                    continue;
                }
                
                //  Found a matching name, append files
                //  Avoid dupes though
                //
                StringCollectionUtil.AddRangeUnique(mysetRp.Files, StringCollectionUtil.ToStringArray(rp.Files));

                // Stops at the first same-name node, so rp itself is added to MySettingsNodes only
                // when no node with its name exists yet.
                return;
            }

            _prodInfo.dataFile.MySettingsNodes.Add(rp);
        }
        internal override bool CreateDestinationEntry() {
            return true;
        }

        internal override void DeleteDestinationEntry() {
            throw new NotSupportedException();
        }

        internal override StringCollection GetSrcSubKeyNames() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds or creates the pair for this name (lookup ignores case), then sets its value and a
        /// fresh Files collection. If MySettingsNodes already holds a pair with exactly this name
        /// and a Files collection, that collection is shared instead, so files gathered earlier
        /// under the name are kept and extended.
        /// </summary>
        public override void SetCurrentValue(string valueName, object value) {
            base.SetCurrentValue(valueName, value);
            // store value
            JsonValue? jsonValue = value as JsonValue;
            RegValuePair? rp = Values.FindWithName(currentValueName);
            if (rp == null) {
                rp = new RegValuePair(valueName, jsonValue);
                Values.Add(rp);
            }

            rp.Value = jsonValue;
            rp.Files = new StringCollection();
            
            //  Loop over all registry entries to determine if we've stored a value for this yet
            foreach (object obj in _prodInfo.dataFile.MySettingsNodes) {
                if (!(obj is RegValuePair existingPair)) {
                    continue;
                }
                if (existingPair.Name != currentValueName) {
                    continue;
                }
                if (existingPair.Files == null) {
                    break;
                }

                //  If here, then we have identified that it's an existing pair
                //  so reuse the existing entry.
                //
                rp.Files = existingPair.Files;
                break;

            }
        }
        /// <summary>
        /// Looks up by the given name rather than currentValueName, and returns null when no pair
        /// exists or its value is not a JsonValue.
        /// </summary>
        internal override object? GetSrcValue(string valueName) {
            var rp = Values.FindWithName(valueName);
            return rp?.Value as JsonValue;
        }

        internal override StringCollection GetSrcValueNames() {
            throw new NotSupportedException();
        }

        internal override bool ValidateSource() {
            return true;
        }

        /// <summary>
        /// Translates the path as the migration entry does, but the node comes from the pair stored
        /// by SetCurrentValue, so that call must come first. The node is replaced only when the
        /// translated text differs.
        /// </summary>
        internal override bool WriteDestinationValue(SettingsMigrator settingsMigrator, RegWalker.RegEntryAction action) {
#pragma warning disable CS8600, CS8602 // Known loaded value and will violate SDK pattern
            string destinationFolderFileName = settingsMigrator.TranslateFilePath(StringVal);
#pragma warning restore CS8600, CS8602
            var jsonValue = (Values.FindWithName(currentValueName).Value as JsonValue);
            // A value the translation leaves as it was is not replaced, so a number or a boolean
            // keeps its JSON type.
            if (destinationFolderFileName != StringVal)
                jsonValue.ReplaceWith(JsonValue.Create(destinationFolderFileName));

            return true;
        }
    }
}
