/*
 * Migrates a product's user profile settings from a source product to a destination one by running
 * a registry walk with rules read from an XML migration file. Migrate deserializes that file and
 * logs headers. If the destination's unnamed-profile backup key is absent from HKCU, it backs that
 * profile up. It then fills environment-variable tables for both products and walks the profile
 * keys and a fixed set of other keys. RegValidator is the walk's callback: the first matching
 * translation rule from the file's first AppProfile decides, and otherwise string values are
 * compared with the defaults from GetDefaultEntry.
 */
using System;
using System.IO;

using System.Windows.Forms;
using System.Xml.Serialization;

using DorbeNixTool.WinMigLib.Shared;
using Autodesk.AutoCAD.CustomMigrator.Interface;
using Autodesk.AutoCAD.CustomMigrator.Rules;
using Microsoft.Win32;

using Autodesk.AutoCAD.CustomMigrator.Shared;

namespace Autodesk.AutoCAD.CustomMigrator;

/// <summary>
/// One instance serves one migration file, whose path is fixed at construction; Migrate sets the
/// inherited Logger, product info and profile fields that the static callbacks later reach through
/// their Caller argument.
/// </summary>
public class ProfileMigrator : SettingsMigrator {
    /// <summary>
    /// kNative shares the value 64 with k2018_dwg, so the two members compare equal.
    /// </summary>
    internal enum FileFormat { kR12_dxf = 1, kR13_dwg = 4, kR13_dxf = 5,
        kR14_dwg = 8, kR14_dxf = 9, k2000_dwg = 12, k2000_dxf = 13, k2000_Template = 14, k2000_Standard = 15, k2000_xml = 16,
        k2004_dwg = 24, k2004_dxf = 25, k2004_Template = 26, k2004_Standard = 27,
        k2007_dwg = 36, k2007_dxf = 37, k2007_Template = 38, k2007_Standard = 39,
        k2010_dwg = 48, k2010_dxf = 49, k2010_Template = 50, k2010_Standard = 51,
        k2013_dwg = 60, k2013_dxf = 61, k2013_Template = 62, k2013_Standard = 63,
        k2018_dwg = 64, k2018_dxf = 65, k2018_Template = 66, k2018_Standard = 67,
        kNative = 64,
        kUnknown = -1 }

    /// <summary>
    /// IsAppBundleSupportPath searches for this marker anywhere in a path, ignoring case.
    /// </summary>
    const string APP_BUNDLE_SUPPORT_PATH_IDENTIFIER = @".bundle\";
    string m_MigrationFileName;
    public string ProfileName = "";

    public ProfileMigrator(string MigrationFileName)
    {
        m_MigrationFileName = MigrationFileName;

    }

    /// <summary>
    /// Returns false only when the migration file fails to deserialize; other exceptions are not
    /// caught here. Logger, product info and DestProfile are assigned along the way and stay set
    /// for the walk callbacks.
    /// </summary>
    public override bool Migrate(ProductInfo srcInfo, ProductInfo destProd,
        string DestRootKey, IFileLog logger)
    {
        Logger = logger;
        DestProdInfo = destProd;
        SrcProdInfo = srcInfo;

        string strMessage;

        string destProduct = DestProdInfo.m_product;
        string destVersion = DestProdInfo.m_version;
        // The destination product name read here names the backup profile key below and fills the
        // log headers.
        RegistryKey rk = Registry.LocalMachine.OpenSubKey(DestRootKey);
        String targetProductVersion = rk.GetValue("ProductName").ToString();
        rk.Close();

        XmlSerializer ser = new XmlSerializer(typeof(Migration));

        StreamReader strReader = new StreamReader(m_MigrationFileName);

        Migration migration;
        //Read Migration File from XML
        try
        {
            // XmlSerializer reports malformed or mismatched XML as InvalidOperationException,
            // which is logged with the file name and turned into a false return.
            migration = (Migration)ser.Deserialize(strReader);
        }
        catch (InvalidOperationException ex)
        {
            strMessage = string.Format(LocalResources.GetString("ERROR_XML_SYNTAX_ERROR"),
                m_MigrationFileName, ex.Message);
            Logger.Log2File(strMessage);
            Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, strMessage);
            return false;
        }

        strMessage = LocalResources.GetString("LOG_HEADER0");
        strMessage = string.Format(strMessage, targetProductVersion, SrcProdInfo.m_productName,
            DateTime.Now, MigUtil.GetExecutingAssemblyFileVersion(),
            m_MigrationFileName, migration.FileVersion);
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);

        // Picks the header by direction: a machine-type source means import, otherwise a
        // machine-type destination means export, otherwise the plain header; for example, Machine
        // on both sides still gives the import text because the source is tested first.
        if (SrcProdInfo.m_migrationType == ProductInfo.MigrationType.Machine)
        {
            strMessage = LocalResources.GetString("LOG_HEADER1_IMPORT");
        }
        else
            if (DestProdInfo.m_migrationType == ProductInfo.MigrationType.Machine)
            {
                strMessage = LocalResources.GetString("LOG_HEADER1_EXPORT");
            }
            else
            {
                strMessage = LocalResources.GetString("LOG_HEADER1");
            }
        strMessage = string.Format(strMessage, destProduct);
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);

        // The reset-default-profile message is only produced for non-LT destinations.
        if (!DestProdInfo.isLT)
        {
            strMessage = LocalResources.GetString("LOG_HEADER2");
            strMessage = string.Format(strMessage, targetProductVersion, LocalResources.GetString("UNNAMED_PROFILE"));
            VerticalMigratorManager vertMigManager = VerticalMigratorManager.GetManager();
            if (vertMigManager.IsVerticalMigration)
            {
                // The message travels in an array so the vertical migration call can replace it; a
                // true return with a null element clears the message, and the empty check below
                // then skips logging.
                Object[] messageArray = { strMessage };
                if (vertMigManager.CallVerticalMigration("MessageForUserToResetDefaultProfile", messageArray))
                {
                    if (messageArray[0] == null) strMessage = string.Empty;
                    else strMessage = (string)messageArray[0];
                }
            }
            if (!string.IsNullOrEmpty(strMessage))
            {
                Logger.Log2File(strMessage);
                Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
            }
        }

        strMessage = LocalResources.GetString("LOG_HEADER3");
        strMessage = string.Format(strMessage, targetProductVersion);
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);

        RegWalker rw = new RegWalker(SrcProdInfo, DestProdInfo);

        //Copy the AutoCAD registry to HKey_current_user
        string strProfileName = LocalResources.GetString("UNNAMED_PROFILE");
        // With product name P and unnamed profile text N, the key name becomes <<P N>> under
        // \Profiles, the key that receives the backup of the plain <<N>> profile.
        string UnnamedProfileKeyName = "<<" + targetProductVersion + " " + strProfileName + ">>";
        string UnnamedKeyPath = "\\Profiles\\" + UnnamedProfileKeyName;
        RegistryKey rkCU = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(DestRootKey) + UnnamedKeyPath);
        // A missing key means no backup has been made; when the key is already present, neither
        // the registry copy nor the storage-file backup runs.
        if (rkCU == null)
        {
            strMessage = string.Format(LocalResources.GetString("STATUS_BACKUP"),
                strProfileName, targetProductVersion, strProfileName);
            Logger.Log2File(strMessage);
            Logger.LogXMLElement(LogOperation.Registry, LogCategory.GeneralInfo, strMessage);
            if (DestProdInfo.m_migrationType != ProductInfo.MigrationType.Machine)
            {
                // m_bTranslateFilePath is held false only around the backup copy and set back to
                // true before the main walks.
                this.m_bTranslateFilePath = false;
                // Copies \Profiles\<<N>> to \Profiles\<<P N>> with RegBlindCopy as the callback;
                // machine-type destinations skip this registry copy but still get the storage-file
                // backup below.
                rw.CreateBackup(@"\Profiles\<<" + strProfileName + ">>",
                    UnnamedKeyPath, RegBlindCopy, false, this);
                this.m_bTranslateFilePath = true;
            }

            new ProfileStorageBackuper().Backup(
                DestProdInfo.m_regRootKey,
                "<<" + strProfileName + ">>",
                UnnamedProfileKeyName);
        }
        else rkCU.Close();

        // Only the first AppProfile of the migration file is used; its TransRule array is what
        // RegValidator and GetDefaultFromFile read, so it must be set before either walk.
        DestProfile = migration.AppProfile[0];

        SrcProfile = new MigrationAppProfile();

        String Val = "";
        //Folders are stored to envVars that can be referenced in
        //external rules, etc.
        if (SrcProdInfo.m_migrationType != ProductInfo.MigrationType.Machine)
        {
            strMessage = LocalResources.GetString("LOG_MIGRATE_FROM");
            Logger.Log2File(strMessage);
            Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);

            // Older source products get only the roamable root folder; later ones also get
            // install, local-root, all-users and user-profile folders. A folder equal to the
            // install folder is not logged again but is still added.
            if (SrcProdInfo.IsBeforeRedDeer())
            {
                Val = MigUtil.GetRoamableRootFolder(SrcProdInfo.m_regRootKey);
                strMessage = string.Format(LocalResources.GetString("LOG_INSTALL_DIR"),
                    SrcProdInfo.m_productName, Val);
                Logger.Log2File(strMessage);
                Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
                SrcProdInfo.EnvVars.Add("RoamableRootFolder", Val, true);
            }
            else
            {
                Val = MigUtil.GetAppInstallDir(SrcProdInfo.m_regRootKey);
                String InstallDir = Val;
                strMessage = string.Format(LocalResources.GetString("LOG_INSTALL_DIR"),
                    SrcProdInfo.m_productName, Val);
                Logger.Log2File(strMessage);
                Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
                SrcProdInfo.EnvVars.Add("InstallFolder", Val, true);

                Val = MigUtil.GetLocalRootFolder(SrcProdInfo.m_regRootKey);
                if (!InstallDir.Equals(Val))
                {
                    strMessage = string.Format(LocalResources.GetString("LOG_LOCALROOT_DIR"),
                        SrcProdInfo.m_productName, Val);
                    Logger.Log2File(strMessage);
                    Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
                }
                SrcProdInfo.EnvVars.Add("LocalRootFolder", Val, true);

                Val = MigUtil.GetRoamableRootFolder(SrcProdInfo.m_regRootKey);
                if (!InstallDir.Equals(Val))
                {
                    strMessage = string.Format(LocalResources.GetString("LOG_ROAMABLEROOT_DIR"),
                        SrcProdInfo.m_productName, Val);
                    Logger.Log2File(strMessage);
                    Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
                }
                SrcProdInfo.EnvVars.Add("RoamableRootFolder", Val, true);

                Val = MigUtil.GetAllUsersFolder(SrcProdInfo.m_regRootKey);
                if (!InstallDir.Equals(Val))
                {
                    strMessage = string.Format(LocalResources.GetString("LOG_ALLUSERSROOT_DIR"),
                        SrcProdInfo.m_productName, Val);
                    Logger.Log2File(strMessage);
                    Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
                }
                SrcProdInfo.EnvVars.Add("AllUsersRootFolder", Val, true);

                Val = Environment.GetEnvironmentVariable("USERPROFILE");
                if (!string.IsNullOrEmpty(Val))
                {
                    SrcProdInfo.EnvVars.Add("UserProfileFolder", Val, true);
                }
            }

            // TempFolder is added for every non-machine source, old or new.
            Val = MigUtil.GetTempFolder();
            SrcProdInfo.EnvVars.Add("TempFolder", Val, true);
        }

        // Variables declared in the migration file's profile are added before the computed
        // destination folders that follow.
        if (DestProfile.EnvVar != null)
        {
            foreach (MigrationAppProfileEnvVar env in DestProfile.EnvVar)
            {
                DestProdInfo.EnvVars.Add(env.Name, env.Value, true);
            }
        }

        strMessage = LocalResources.GetString("LOG_MIGRATE_TO");
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
        strMessage = string.Format(LocalResources.GetString("LOG_INSTALL_DIR"),
            targetProductVersion, MigUtil.GetAppInstallDir(DestRootKey));
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);

        DestProdInfo.EnvVars.Add("InstallFolder",
            MigUtil.GetAppInstallDir(DestRootKey), true);

        Val = MigUtil.GetLocalRootFolder(DestRootKey);
        strMessage = string.Format(LocalResources.GetString("LOG_LOCALROOT_DIR"),
            targetProductVersion, Val);
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
        DestProdInfo.EnvVars.Add("LocalRootFolder", Val, true);

        strMessage = string.Format(LocalResources.GetString("LOG_ROAMABLEROOT_DIR"),
            targetProductVersion, MigUtil.GetRoamableRootFolder(DestRootKey));
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
        DestProdInfo.EnvVars.Add("RoamableRootFolder",
            MigUtil.GetRoamableRootFolder(DestRootKey), true);

        Val = MigUtil.GetAllUsersFolder(DestRootKey);
        strMessage = string.Format(LocalResources.GetString("LOG_ALLUSERSROOT_DIR"),
            targetProductVersion, Val);
        Logger.Log2File(strMessage);
        Logger.LogXMLElement(LogOperation.Message, LogCategory.GeneralInfo, strMessage);
        DestProdInfo.EnvVars.Add("AllUsersRootFolder", Val, true);

        Val = MigUtil.GetTempFolder();
        DestProdInfo.EnvVars.Add("TempFolder", Val, true);
        // Read with a different casing than the source side, but Windows environment variable
        // names are case-insensitive, so both reads find the same variable; the entry is only
        // added when it is set.
        Val = Environment.GetEnvironmentVariable("UserProfile");
        if (!string.IsNullOrEmpty(Val))
        {
            DestProdInfo.EnvVars.Add("UserProfileFolder", Val, true);
        }

        // Every entry under \Profiles is passed to RegValidator, with this instance as the Caller
        // that the callback casts back.
        RegWalker.ValidateRegEntry ValidateRegEntry = new RegWalker.ValidateRegEntry(RegValidator);
        rw.Walk(@"\Profiles", ValidateRegEntry, false, this);

        // walk these keys as well when they exist in the source.
        String[] regKeysWithoutModification =
        { @"\FixedProfile\Editor Configuration", @"\FixedProfile\General",
            @"\FixedProfile\General Configuration", @"\Variables"};
        // For machine-type sources, CheckExistence looks the fixed keys up in the source's file
        // data instead of HKCU.
        bool IsMachineMigration = (SrcProdInfo.m_migrationType == ProductInfo.MigrationType.Machine);

        // Each fixed key is walked only when present in the source, and with the walk's last flag
        // set to true, unlike the \Profiles walk.
        foreach (String strRegKey in regKeysWithoutModification )
        {
            if (CheckExistence(!IsMachineMigration, SrcProdInfo.m_regRootKey + strRegKey))
            {
                rw.Walk(strRegKey, ValidateRegEntry, true, this);

            }

        }

        return true;
    }

    /// <summary>
    /// strKeyPath is the full path under the source root; true opens it under HKCU and disposes the
    /// key, false asks the source product for a matching entry from its file data.
    /// </summary>
    private bool CheckExistence(bool bCheckInRegistry, string strKeyPath)
    {
        if (bCheckInRegistry)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(strKeyPath))
                return key != null;
        }
        else
            return SrcProdInfo.GetRegEntryFromFile(strKeyPath) != null;

    }

    /// <summary>
    /// This helper function copies every value and migrates every key.
    /// It is used to create a backup of the user's profile.
    /// </summary>
    public static RegWalker.RegEntryAction RegBlindCopy(
        SettingsEntry oRegEntry,
        string DestRootKey, Object Caller)
    {
        // Only the entry type decides: values get Copy, and every other type, including keys, gets
        // Migrate.
        if (oRegEntry.eType == SettingsEntry.Type.Value)
        {
            return RegWalker.RegEntryAction.Copy;
        }
        else
        {
            return RegWalker.RegEntryAction.Migrate;
        }
    }

    /// <summary>
    /// True when the entry matches any of these eleven General or Variables keys through
    /// RegKeyMatch; the first hit ends the check.
    /// </summary>
    internal static bool IsMultiPath(SettingsEntry Key)
    {
        return
            Key.RegKeyMatch(@"General\ACAD")
            || Key.RegKeyMatch(@"General\Support")
            || Key.RegKeyMatch(@"General\ColorBookLocation")
            || Key.RegKeyMatch(@"General\ToolPalettePath")
            || Key.RegKeyMatch(@"General\AuthorPalettePath")
            || Key.RegKeyMatch(@"General\AVEMAPS")
            || Key.RegKeyMatch(@"General\ACADDRV")
            || Key.RegKeyMatch(@"General\PrinterConfigDir")
            || Key.RegKeyMatch(@"General\PrinterStyleSheetDir")
            || Key.RegKeyMatch(@"General\PrinterDescDir")
            || Key.RegKeyMatch(@"Variables\TRUSTEDPATHS");
    }

    /// <summary>
    /// Example: C:\Apps\Tool.bundle\Contents gives true, while a path ending in Tool.bundle with no
    /// trailing backslash gives false.
    /// </summary>
    public static bool IsAppBundleSupportPath(string path) {
        return (path.IndexOf(APP_BUNDLE_SUPPORT_PATH_IDENTIFIER, StringComparison.CurrentCultureIgnoreCase) != -1);
    }

    /// <summary>
    /// First reads the destination's backup unnamed profile in HKCU for a value named after the
    /// last segment of the entry's NodeName, swallowing any failure. Only when that yields null are
    /// built-in defaults used, and keys without one give null.
    /// </summary>
    internal override Object GetDefaultEntry(SettingsEntry Key, string DestRootKey)
    {
        Object retval = null;

        try
        {
            string strProfileName = LocalResources.GetString("UNNAMED_PROFILE");
            // Builds the same <<P N>> key name that Migrate uses for the backup.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(DestRootKey);
            String strAcadProfQName = rk.GetValue("ProductName").ToString();
            rk.Close();
            string strDefaultPath = DestRootKey + "\\Profiles\\<<" + strAcadProfQName +
                " " + strProfileName + ">>";

            // For a NodeName of a\b\ACAD this gives ACAD; a NodeName with no backslash is used
            // whole.
            string strProfileRegKeyName = Key.NodeName.Substring(Key.NodeName.LastIndexOf(@"\",
                StringComparison.Ordinal) + 1);
            int i = strProfileRegKeyName.IndexOf(@"\", StringComparison.Ordinal);
            if (i > 0)
            {
                strDefaultPath = strDefaultPath + "\\" +
                    strProfileRegKeyName.Substring(0, i);
                strProfileRegKeyName = strProfileRegKeyName.Substring(i + 1);
            }
            RegistryKey rkDefault = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(
                strDefaultPath));
            if (rkDefault != null)
            {
                retval = rkDefault.GetValue(strProfileRegKeyName);
                rkDefault.Close();
            }
        }
        catch (Exception) { }
        if (retval == null)
        {
            if (Key.RegKeyMatch(@"General\ACAD") || Key.RegKeyMatch(@"General\Support"))
            {
                // The support default is a semicolon-terminated list of %...% placeholders
                // expanded against destination variables at the end; the express folder is left
                // out for LT sources, and the color folder is appended already expanded and only
                // if it exists on disk.
                string dflt_acad_def = @"%RoamableRootFolder%support;";
                dflt_acad_def = dflt_acad_def + @"%InstallFolder%support;";
                dflt_acad_def = dflt_acad_def + @"%InstallFolder%support\" +
                    MigUtil.GetProductLanguageFolder() + ";";
                dflt_acad_def = dflt_acad_def + @"%InstallFolder%fonts;";
                dflt_acad_def = dflt_acad_def + @"%InstallFolder%help;";
                if (!SrcProdInfo.isLT)
                {
                    dflt_acad_def = dflt_acad_def + @"%InstallFolder%express;";
                }
                string sColorBook = DestProdInfo.EnvVars.Expand(@"%InstallFolder%support\color");
                if (System.IO.Directory.Exists(sColorBook))
                {
                    dflt_acad_def = dflt_acad_def + sColorBook + ";";
                }
                return DestProdInfo.EnvVars.Expand(dflt_acad_def);
            }
            else
            if (Key.RegKeyMatch(@"General\ColorBookLocation"))
            {
                return DestProdInfo.EnvVars.Expand(@"%InstallFolder%support\color");
            }
            else
            if (Key.RegKeyMatch(@"General\ToolPalettePath"))
            {
                // These two palette defaults are returned unexpanded, still holding
                // %RoamableRootFolder%, unlike the expanded support and color-book defaults.
                return @"%RoamableRootFolder%Support\ToolPalette";
            }
            else
            if (Key.RegKeyMatch(@"General\AuthorPalettePath"))
            {
                return @"%RoamableRootFolder%Support\AuthorPalette";
            }
            else
            if (Key.RegKeyMatch(@"General\PrinterConfigDir"))
            {
                // A DefaultLocation from the migration file's rules takes precedence over the
                // built-in plotter folder; the same order applies to the two printer folders
                // below.
                retval = GetDefaultFromFile(@"General\PrinterConfigDir");
                if (retval != null)
                    return retval;
                else
                    return @"%RoamableRootFolder%Plotters";
            }
            else
            if (Key.RegKeyMatch(@"General\PrinterStyleSheetDir"))
            {
                retval = GetDefaultFromFile(@"General\PrinterStyleSheetDir");
                if (retval != null)
                    return retval;
                else
                    return @"%RoamableRootFolder%Plotters\Plot Styles";
            }
            else
            if (Key.RegKeyMatch(@"General\PrinterDescDir"))
            {
                retval = GetDefaultFromFile(@"General\PrinterDescDir");
                if (retval != null)
                    return retval;
                else
                    return @"%RoamableRootFolder%Plotters\PMP Files";
            }
            return null;
        }
        return retval;
    }

    /// <summary>
    /// Returns the DefaultLocation of the first rule, in array order, whose SrcRegKey equals
    /// strRegKey ignoring case. Rules without a DefaultLocation are skipped, and null comes back
    /// when the profile, its rules or a match is missing.
    /// </summary>
    internal  String GetDefaultFromFile(String strRegKey)
    {
        if (this.DestProfile == null || this.DestProfile.TransRule == null)
            return null;
        for (int i = 0; i < DestProfile.TransRule.Length; i++)
        {
            MigrationAppProfileTransRule TransRule = DestProfile.TransRule[i];
            if (TransRule.DefaultLocation != null)
            {
                if (strRegKey.Equals(TransRule.SrcRegKey, StringComparison.CurrentCultureIgnoreCase))
                    return TransRule.DefaultLocation;
            }
        }
        return null;
    }

    /*=============================================================
      NAME        : RegValidator()
      DESCRIPTION : The function only migrates the values that it
                    thinks to be a custom value.
      RETURN TYPE : The action to take for the settings entry.
    =============================================================*/
    public static RegWalker.RegEntryAction RegValidator(SettingsEntry oRegEntry,
        string DestRootKey, Object Caller)
    {
        // Caller must be the ProfileMigrator that started the walk; its DestProfile and EnvVars,
        // filled by Migrate, supply the rules and the defaults.
        ProfileMigrator pm = (ProfileMigrator)Caller;
        ProductInfo srcInfo = pm.SrcProdInfo;
        // Rules are tried in file order, and the first one whose SrcRegKey matches decides the
        // action.
        foreach (MigrationAppProfileTransRule transRule in pm.DestProfile.TransRule)
        {
            // An entry without a NodeName skips rule matching and falls through to the value
            // checks.
            if (oRegEntry.NodeName == null || oRegEntry.NodeName.Length == 0 )
                break;
            if (oRegEntry.RegKeyMatch(transRule.SrcRegKey))
            {
                switch (transRule.Action)
                {
                    case MigrationAppProfileTransRuleAction.Migrate:
                        return RegWalker.RegEntryAction.Migrate;
                    case MigrationAppProfileTransRuleAction.ForceMigrate:
                        return RegWalker.RegEntryAction.ForceMigrate;
                    case MigrationAppProfileTransRuleAction.Copy:
                        return RegWalker.RegEntryAction.Copy;
                    case MigrationAppProfileTransRuleAction.Ignore:
                        return RegWalker.RegEntryAction.Ignore;
                    case MigrationAppProfileTransRuleAction.ZipMigrate:
                        // ZipMigrate applies only when either side is a machine-type migration;
                        // otherwise it becomes Ignore.
                        if (srcInfo.m_migrationType == ProductInfo.MigrationType.Machine ||
                            pm.DestProdInfo.m_migrationType == ProductInfo.MigrationType.Machine)
                        {
                            return RegWalker.RegEntryAction.ZipMigrate;
                        }
                        else
                        {
                            return RegWalker.RegEntryAction.Ignore;
                        }
                }
            }
        }

        // No matching rule.
        if (oRegEntry.eType == SettingsEntry.Type.Value)
        {
            // With no rule, a string is run through the source Encode: changed text means Ignore.
            // Unchanged text is ignored if it equals the destination default (ignoring case) and
            // copied otherwise. Example: C:\Custom, left alone by Encode, with default C:\Other
            // gets Copy.
            if (oRegEntry.CurrentValType == SettingsEntry.ValType.String)
            {
                String strValue = oRegEntry.StringVal;
                String strEncode = pm.SrcProdInfo.EnvVars.Encode(strValue);
                if (StringUtil.EqualsIgnoreCase(strValue, strEncode))
                {
                    String strDefault = null;
                    if (oRegEntry.NodeName != null && oRegEntry.NodeName.Length > 0)
                        strDefault = (String)pm.GetDefaultEntry(oRegEntry, DestRootKey);
                    if (strDefault != null && StringUtil.EqualsIgnoreCase(strDefault, strValue))
                        return RegWalker.RegEntryAction.Ignore;
                    else
                        return RegWalker.RegEntryAction.Copy;
                }
                else
                {
                    return RegWalker.RegEntryAction.Ignore;
                }
            }
            else
            {
                // Non-string values without a matching rule are always copied.
                return RegWalker.RegEntryAction.Copy;
            }
        }

        // Keys without a matching rule return Migrate.
        return RegWalker.RegEntryAction.Migrate;
    }
}
