using System;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Base for one setting being migrated. It holds the source value in the field that matches
    /// CurrentValType.
    /// </summary>
    public abstract class SettingsEntry
    {
        public enum Type { SubNode, Value };
        public enum ValType { Unknown, String, DWord, Binary };

        public string NodeName = null;          // the registry node name, which is the full key path
        public string currentValueName = null;  // the name of the source reg key or json name
        public bool rootProfileNode = false;
        internal ProductInfo _prodInfo = null;

        public SettingsEntry.Type eType = SettingsEntry.Type.SubNode;
        public SettingsEntry.ValType CurrentValType = ValType.Unknown;   // The value type of the current setting. Only is valid of type Value

        // The following source settings can be used by the derived classes in their implementation of WriteDestinationValue() 
        // sourceStringVal and sourceDWordVal depend on the setting's value text
        public string StringVal = null;
        public int DWordVal = 0;

        public byte[] ArrayVal = null;

        #region These methods must be implemented in the derived classes
        internal abstract bool CreateDestinationEntry();
        internal abstract void DeleteDestinationEntry();
        internal abstract bool ValidateSource();
        // This should call settingsMigrator.TranslateFilePath() to map drive specific file paths if needed
        internal abstract bool WriteDestinationValue(SettingsMigrator settingsMigrator, RegWalker.RegEntryAction action);
        internal abstract StringCollection GetFiles(SettingsMigrator settingsMigrator, string profileName);
        internal abstract void CopyFiles(SettingsMigrator settingsMigrator, RegValuePair sourceValue, StringCollection sc);
        internal abstract StringCollection GetSrcValueNames();
        internal abstract object GetSrcValue(string valueName);
        internal abstract StringCollection GetSrcSubKeyNames();
        #endregion

        // This must be called by any of the derived constructors
        internal SettingsEntry()
        {
            this.eType = Type.SubNode;
        }

        public SettingsEntry(string sourceNodeName, ProductInfo prodInfo)
        {
            this.NodeName = sourceNodeName;
            this.eType = Type.SubNode;
            this._prodInfo = prodInfo;
        }

        // This should be called before calling WriteDestinationValue() and Migrator::WalkRegKeyDest()
        public virtual void SetCurrentValue(string valueName, object value)
        {
            currentValueName = valueName;
            this.eType = Type.Value;
            if (value.GetType() == typeof(int))
            {
                CurrentValType = ValType.DWord;
                DWordVal = (int)value;
                return;
            }

            if (value.GetType() == typeof(string))
            {
                this.CurrentValType = ValType.String;
                StringVal = (string)value;
                return;
            }

            if (value.GetType() == typeof(byte[]))
            {
                CurrentValType = ValType.Binary;
                ArrayVal = (byte[])value;
                return;
            }

            var jsonValue = value as JsonValue;
            if (jsonValue != null)
            {
                this.CurrentValType = ValType.String;
                // A JSON value that is not a string, for example a number, keeps its JSON text.
                string jsonString;
                StringVal = jsonValue.TryGetValue<string>(out jsonString) ? jsonString : jsonValue.ToJsonString();
            }
        }

        // This matches the passed registry key top down
        // e.g. regKey should look similar to "Users\A\1\AcadR15\UserData\ColorMapping"
        // where the node name may be RoamableRootFolder with cuNode = ""; or could be autocadProduct\root_key\1\user_data\color_mapping
        //
        internal bool RegKeyMatch(string partialRegKey)
        {
            bool matches = false;
            bool valuematches = false;
            int pos = partialRegKey.LastIndexOf("\\", StringComparison.Ordinal);
            string tmpValName = null;
            string partialKey = null;  // If no lastSlash then just use it as the key, eg. if just "DefaultDir"

            if (pos == -1)
            {
                tmpValName = partialRegKey;
            }
            else
            {
                tmpValName = partialRegKey.Substring(pos + 1);
                partialKey = partialRegKey.Substring(0, pos);
            }

            if (tmpValName != null)
            {
                if (string.Compare(tmpValName, currentValueName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    valuematches = true;
                }
            }

            if ((NodeName == null && partialKey == null) || (NodeName != null && partialKey != null && NodeName.ToLowerInvariant().EndsWith(partialKey.ToLowerInvariant(), StringComparison.Ordinal)))
            {
                matches = true;
            }

            // A value-name mismatch always fails, whatever the node match gives.
            if (!valuematches)
                return false;

            return matches;
        }

        // This method is called by derived class's WriteDestinationValue()

        // We need to maintain the ';' path delimeted format since we are merging to a installed target product
        // Autodesk\123d string value
        // Source = "path1;path3;path5\";  -> Named as path1, path2, path3
        // Destination =  "path3;path7;path9;";

        // We need to add, path1 and path3 paths
        // Destination = "path3;path7;path9;path1;path5";

        public string HandleMultiPath(SettingsMigrator settingsMigrator)
        {
            string sDestPath = "";
            bool bAppend = true;

            string sExistingPath = (string)settingsMigrator.GetDefaultEntry(this, settingsMigrator.DestProdInfo.m_regRootKey);
            if (sExistingPath == null)
                return StringVal;

            sExistingPath = settingsMigrator.DestProdInfo.EnvVars.Expand(sExistingPath);

            StringCollection existingPaths = new StringCollection();
            // The count of 100 caps the split. Past 99 separators, the remainder stays as one
            // entry.
            existingPaths.AddRange(sExistingPath.Split(new[] { ';' }, 100, StringSplitOptions.RemoveEmptyEntries));

            var sSourcePaths = StringVal.Split(new[] { ';' }, 100, StringSplitOptions.RemoveEmptyEntries);

            // map the source path to the target path and add to destination path
            for (int j = 0; j < sSourcePaths.Length; j++)
            {
                string sourcePath = sSourcePaths[j];
                sourcePath = sourcePath.TrimEnd(new[] { '\\' });
                if (sourcePath.Length > 0)
                {
                    string translatedPath = settingsMigrator.TranslateFilePath(sourcePath);
                    translatedPath = translatedPath.Trim();

                    bool bFound = false;
                    for (int i = 0; i < existingPaths.Count; i++)
                    {
                        string existingPath = existingPaths[i];

                        // the first source path is already present in the target
                        // Example: %AppData%\Autodesk\AutoCAD\Acad2020\R23.0\enu\Support
                        if (StringUtil.EqualsIgnoreCase(settingsMigrator.DestProdInfo.EnvVars.Encode(existingPath), settingsMigrator.SrcProdInfo.EnvVars.Encode(sSourcePaths[0])))
                        {
                            bAppend = false;
                        }

                        existingPath = existingPath.TrimEnd(new[] { '\\' });
                        // The comparison ignores case and trailing backslashes. The destination
                        // entry has no whitespace trim.
                        if (existingPath.ToLowerInvariant().Equals(translatedPath.ToLowerInvariant()))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound)
                    {
                        sDestPath += translatedPath + ";";
                    }
                }
            }

            if (bAppend)
            {
                sExistingPath = sExistingPath.TrimEnd(new[] { ';' });
                sDestPath = sDestPath + sExistingPath;
                return sDestPath;
            }

            // Append case, for example existing "p3;p7" with new "p1;" gives "p3;p7;p1".
            if (!sExistingPath.EndsWith(";", StringComparison.Ordinal) && sDestPath.Length > 0)
                sExistingPath += ";";

            sDestPath = sDestPath.TrimEnd(new[] { ';' });
            sDestPath = sExistingPath + sDestPath;

            return sDestPath;
        }



        // Returns file paths that are explicitly in the root folder specified (e.g. without wildcards in path)
        protected string[] CreateFileList(string path, params string[] extensions)
        {
            string sPath = _prodInfo.EnvVars.Expand(path);
            return MigUtil.CreateFileList(sPath, extensions);
        }

        protected string[] ExcludeFilesFromList(string[] fileList, params string[] extensionsToExclude)
        {
            return fileList.Where(file =>
            !extensionsToExclude.Any(ext => file.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        /// <summary>
        /// Takes every file in the root folder but only .dwt files from immediate subfolders. Lock
        /// files (.dwl, .dwl2) are always removed.
        /// </summary>
        protected string[] GetTemplateAndSheetFileList(string path)
        {
            // Create file list from root folder first
            string[] templateFiles = CreateFileList(path, "*");
            templateFiles = templateFiles == null ? new string[] { } : templateFiles;

            // Create file list in sub-folders - dwt
            string srcPath = _prodInfo.EnvVars.Expand(path);

            if (Directory.Exists(srcPath))
            {
                foreach (string subPath in Directory.GetDirectories(srcPath))
                {
                    string[] newFileList = CreateFileList(subPath, "dwt");
                    newFileList = newFileList == null ? new string[] { } : newFileList;
                    templateFiles = templateFiles.Concat(newFileList).ToArray();
                }
            }

            return ExcludeFilesFromList(templateFiles, "dwl", "dwl2");
        }

        /// <summary>
        /// Collects palette files from path and path\\Palettes, plus images from their Images
        /// subfolders. Each image extension is searched separately.
        /// </summary>
        public string[] CreateToolPaletteFileList(string path, string extension)
        {
            string paletteImagesFolderPath = Path.Combine("Palettes", "Images");
            var toolPaletteFiles = new StringCollection();
            var files = new[]
            {
            new
            {
                Path = path,
                Ext = extension,
            },
            new
            {
                Path = Path.Combine(path, "Images"),
                Ext = "bmp;jpg;png;gif;tif",
            },
            new
            {
                Path = Path.Combine(path, "Palettes"),
                Ext = extension,
            },
            new
            {
                Path = Path.Combine(path, paletteImagesFolderPath),
                Ext = "bmp;jpg;png;gif;tif",
            },
        };
            string[] newFileList;
            foreach (var fileRecord in files)
            {
                var extensions = fileRecord.Ext.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var extPattern in extensions)
                {
                    newFileList = CreateFileList(fileRecord.Path, extPattern);
                    if (newFileList != null)
                    {
                        toolPaletteFiles.AddRange(newFileList);
                    }
                }
            }

            newFileList = new string[toolPaletteFiles.Count];
            toolPaletteFiles.CopyTo(newFileList, 0);
            return newFileList;
        }
    }
}
