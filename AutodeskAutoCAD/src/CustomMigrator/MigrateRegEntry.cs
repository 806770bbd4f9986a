/*
 * Migrates one registry key under HKEY_CURRENT_USER, named by NodeName, from a source product's
 * settings into a destination product, one value at a time. The read side opens the key read-only
 * to test it and to list its values and subkeys. WriteDestinationValue rewrites the current value
 * (currentValueName with StringVal, DWordVal or ArrayVal) before writing it, and may substitute
 * default locations through ProcessRegistryPaths. GetFiles lists the files that certain path
 * settings point to, and CopyFiles then copies that list to translated or default targets, logging
 * to the migrator's Logger and to SummaryReportLogUtil. GetDefaultFromFile feeds all of these the
 * default location named by the destination profile's translation rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using File = System.IO.File;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Autodesk.AutoCAD.CustomMigrator
{
  // Class name is MigrateRegEntry
  public class MigrateRegEntry : MigrateEntry
  {
    /// <summary>
    /// Holds no state of its own; the node name and product info go straight to MigrateEntry, whose
    /// NodeName and _prodInfo the methods below read.
    /// </summary>
    public MigrateRegEntry(string nodeName, ProductInfo prodInfo) : base(nodeName, prodInfo) { }

    /// <summary>
    /// Create a destination key for the appropriate type of MigrateEntry. The created key is not
    /// written-to by this method.
    /// </summary>
    /// <returns>true if the creation was successful or not be created</returns>
    internal override bool CreateDestinationEntry()
    {
      // The result stays false when NodeName is null or CreateSubKey yields null. CreateSubKey
      // opens a key that already exists, so an existing destination key also counts as success.
      bool ret = false;

      if (NodeName == null)
        return ret;

      RegistryKey key = Registry.CurrentUser.CreateSubKey(NodeName);
      if (key != null)
      {
        // The handle is closed at once because nothing is written here; WriteDestinationValue
        // later reopens the same key for writing.
        key.Close();
        ret = true;
      }
      return ret;
    }

    // Delete the registry key pointed to by the NodeName member. Does not consider sub-keys etc.
    internal override void DeleteDestinationEntry()
    {
      // With no node name there is no key to delete, and the method returns without touching the
      // registry.
      if (NodeName == null)
        return;
      RegistryKey CU = Registry.CurrentUser;

      try
      {
        // The existence check comes first because DeleteSubKeyTree throws when the key is missing.
        // The WOW segment is stripped for both the open and the delete, so both calls address the
        // same key, and all subkeys below it go with it.
        if (CU.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName)) != null)
          CU.DeleteSubKeyTree(MigUtil.StripWOWFromCURegKey(NodeName));
      }
      catch (ArgumentException)
      {
        // Exception occurs during test run if path is not valid eg. no start key
        //   Do Nothing
      }
      catch (SystemException ex)
      {
        // Other registry failures (security, access or I/O exceptions all derive from
        // SystemException) are absorbed, so a failed delete does not stop the caller.
        string msg = String.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}", NodeName, ex.Message);
      }
    }
    // Determine whether the underlying data in the source value can legitimately be migrated
    internal override bool ValidateSource()
    {
      // A source counts as valid only when its key exists under HKCU after the WOW segment is
      // stripped; none of its values are inspected.
      RegistryKey key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName));
      if (key == null)
      {
        return false;
      }
      // The key was opened only to test that it exists.
      key.Close();

      return true;
    }

    // copies the contents of the source val strings into the corresponding XXXVal member
    // for the destination val
    //    Don't write the key's value if it exists and is identical to what's there already
    internal override bool WriteDestinationValue(SettingsMigrator settingsMigrator, RegWalker.RegEntryAction action)
    {
      // With no node name there is nowhere to write, and the method reports false.
      if (NodeName == null)
        return false;
      // ret becomes false only in the default branch for unhandled value types; an exception
      // caught below leaves it true.
      bool ret = true;
      try
      {
        // Opened writable (second argument true). The key must already exist, because OpenSubKey
        // does not create it; CreateDestinationEntry is the method that creates it.
        RegistryKey writeKey = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName), true);
        // Starts as Migrate, so branches that never set it (such as WSCURRENT) still write. Only
        // Ignore suppresses a write; Migrate and Copy both lead to the same SetValue call.
        RegWalker.RegEntryAction tempAction = RegWalker.RegEntryAction.Migrate;
        string filePath = null;

        // CurrentValType decides which of StringVal, DWordVal or ArrayVal holds the value read
        // from the source.
        switch (CurrentValType)
        {
          case SettingsEntry.ValType.String:
            // A multi-path value is a ';'-separated list. HandleMultiPath returns the rewritten
            // list, and an empty result means no usable paths remain, so nothing is written for
            // this value.
            if (ProfileMigrator.IsMultiPath(this))
            {
              filePath = HandleMultiPath(settingsMigrator);
              if (filePath.Length == 0)
                tempAction = RegWalker.RegEntryAction.Ignore;
              else
                StringVal = filePath;
            }
            else if (RegKeyMatch("Editor Configuration\\MainDictionary"))
            {
              // The main dictionary setting is dropped when the source product is before Spago;
              // otherwise it is written unchanged.
              if (settingsMigrator.SrcProdInfo.IsBeforeSpago())
              {
                tempAction = RegWalker.RegEntryAction.Ignore;
              }
              else
                tempAction = RegWalker.RegEntryAction.Migrate;
            }
            // test here if the AV version and 2d profile, use the translated AV version 2d profile name
            else if (RegKeyMatch("General\\WSCURRENT"))
            {
              // A 2D workspace name from a source before Ironman is replaced with the fixed
              // post-Ironman 2D workspace name. Any other workspace name is written as it stands.
              if (settingsMigrator.SrcProdInfo.IsBeforeIronman()
                && SpecialHandleUtil.Is2DWorkspace(StringVal))
              {
                StringVal = SpecialHandleUtil.Workspace2DNameAfterIronman;
              }
            }
            else // default is to translate path
            {
              // Default case: the value is treated as a file or folder path. TranslateFilePath
              // maps it into the destination product's locations, and the result is compared with
              // the source value expanded through the product's environment variables.
              filePath = settingsMigrator.TranslateFilePath(StringVal);

              // if this is a named instance, then we've got to insert a check for if the
              // translated path equals the default one - otherwise we are losing all the
              // default customizations
              if (settingsMigrator.SrcProdInfo.m_migrationType != ProductInfo.MigrationType.Machine
                && !StringUtil.EqualsIgnoreCase(filePath, _prodInfo.EnvVars.Expand(StringVal)))
              {
                // This branch runs for a non-machine migration where translation changed the path.
                // Only a forced migration writes the translated path; otherwise the value is
                // dropped.
                if (action == RegWalker.RegEntryAction.ForceMigrate)
                {
                  tempAction = RegWalker.RegEntryAction.Migrate;
                  StringVal = filePath;
                }
                else
                  tempAction = RegWalker.RegEntryAction.Ignore;	// bogus file path
              }
              else
              {
                // This branch runs for a machine migration, or when translation left the path
                // unchanged. If the value equals the destination's install default under its root
                // key, it is skipped so that the default stays in force; otherwise the translated
                // path is written.
                string install_default = (string)settingsMigrator.GetDefaultEntry(this, settingsMigrator.DestProdInfo.m_regRootKey);
                if (install_default != null && StringUtil.EqualsIgnoreCase(install_default, StringVal))
                  tempAction = RegWalker.RegEntryAction.Ignore; // path value identical to all-users default value
                else
                {
                  tempAction = RegWalker.RegEntryAction.Copy;			// assumes that the files have already been copied
                  StringVal = filePath;
                }
              }
            }

            // GetDefaultFromFile returns non-null when a translation rule names a default location
            // for this key. ProcessRegistryPaths then checks each path and may swap unusable ones
            // for that default before the write.
            if (tempAction != RegWalker.RegEntryAction.Ignore)
            {
              if (GetDefaultFromFile(settingsMigrator) != null)
                ProcessRegistryPaths(settingsMigrator);
              // A string argument makes SetValue store a REG_SZ value under the same value name as
              // the source.
              writeKey.SetValue(currentValueName, StringVal);
            }
            break;

          case SettingsEntry.ValType.DWord:  // UInt32, AKA Int32
            if (RegKeyMatch("General\\DefaultFormatForSave"))
            {
              // Only sources flagged isAcad or isLT get the save-format conversions. For any other
              // source, tempAction stays Migrate and DWordVal is written unchanged.
              if (settingsMigrator.SrcProdInfo.isAcad || settingsMigrator.SrcProdInfo.isLT)
              {
                // The message is built once from the SAVE_FILE_FORMAT resource, with the
                // destination product name filled in. It is reused for both the dwg and the dxf
                // downgrade cases below.
                String msg = SettingsMigrator.LocalResources.GetString("SAVE_FILE_FORMAT");
                msg = String.Format(msg, settingsMigrator.DestProdInfo.m_product);

                #region Update current save dwg and dxf file format added for Omega release.
                // Each check replaces a format with k2018_dwg only when the source predates the
                // matching release. Example: a source before Omega that saved as k2013_dwg ends up
                // saving as k2018_dwg.
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.k2013_dwg)
                  && settingsMigrator.SrcProdInfo.IsBeforeOmega())
                {
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2018_dwg);
                }
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.k2010_dwg)
                  && settingsMigrator.SrcProdInfo.IsBeforeJaws())
                {
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2018_dwg);
                }
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.k2007_dwg)
                  && settingsMigrator.SrcProdInfo.IsBeforeGator())
                {
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2018_dwg);
                }
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.k2004_dwg)
                  && settingsMigrator.SrcProdInfo.IsBeforePostRio())
                {
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2018_dwg);
                }
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.k2000_dwg)
                  && settingsMigrator.SrcProdInfo.IsBeforeRedDeer())
                {
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2018_dwg);
                }
                #endregion

                // save dwg format changed from 13 to 2000 for AC2004 and up releases.
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.kR13_dwg))
                {
                  // An R13 dwg save format becomes the 2000 format, and the user-facing message is
                  // logged to the text log and as an Error element in the XML log.
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2000_dwg);
                  settingsMigrator.Logger.Log2File(msg);
                  settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, msg);
                }

                // save dxf format changed from 13/14 to 2000 for AC2004 and up releases.
                if (DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.kR13_dxf)
                  || DWordVal == Convert.ToInt32(ProfileMigrator.FileFormat.kR14_dxf))
                {
                  // Both the R13 and the R14 dxf formats collapse to the 2000 dxf format, with the
                  // same logging as the dwg case.
                  DWordVal = Convert.ToInt32(ProfileMigrator.FileFormat.k2000_dxf);
                  settingsMigrator.Logger.Log2File(msg);
                  settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, msg);
                }

                // Copy is not Ignore, so the converted DWordVal is written below.
                tempAction = RegWalker.RegEntryAction.Copy;
              }
            }
            else if (RegKeyMatch("General\\NoStartUpDialog"))
            {
              // set the migrated profile's "Use Settings From Current or Recent Drawing" to False(=0)
              RegistryKey CU = Registry.CurrentUser;
              // Builds the destination profile key: the destination root, then "\Profiles\", then
              // NodeName with every occurrence of the text "NoStartUpDialog" removed.
              string profileKeyPath = settingsMigrator.DestProdInfo.m_regRootKey + "\\Profiles\\" + NodeName.Replace("NoStartUpDialog", "");
              RegistryKey profileKey = CU.OpenSubKey(MigUtil.StripWOWFromCURegKey(profileKeyPath), true);
              if (profileKey != null)
              {
                // Passing an int stores a DWORD 0 on the profile key itself. The source value is
                // not written, because tempAction becomes Ignore.
                profileKey.SetValue("UseStartUpDialog", 0);
                profileKey.Close();
              }
              tempAction = RegWalker.RegEntryAction.Ignore;
            }
            else if (RegKeyMatch("General Configuration\\Use TODAY as Startup dialog"))
            {
              // find the corresponding profile
              RegistryKey CU = Registry.CurrentUser;
              // Builds the profile path by replacing the "\General Configuration\Use TODAY as
              // Startup dialog" part of NodeName with "\General" under the destination profiles
              // key.
              string profileKeyPath = settingsMigrator.DestProdInfo.m_regRootKey + "\\Profiles\\" + NodeName.Replace("\\General Configuration\\Use TODAY as Startup dialog", "\\General");
              RegistryKey profileKey = CU.OpenSubKey(MigUtil.StripWOWFromCURegKey(profileKeyPath), true);

              // set the migrated profile's "Use Settings From Current or Recent Drawing" to 1 if not exist.
              if ((profileKey is not null) && (profileKey.GetValue("UseStartUpDialog") == null))
              {
                // The value is written only when it is absent. If the NoStartUpDialog entry was
                // processed first, its 0 is kept; if it comes later, it overwrites this 1 with 0.
                profileKey.SetValue("UseStartUpDialog", 1);
                profileKey.Close();
              }
              tempAction = RegWalker.RegEntryAction.Ignore;
            }
            else if (RegKeyMatch("Editor Configuration\\UcsIconSize")
              && settingsMigrator.SrcProdInfo.IsBeforeHammer()
              && DWordVal >= 5)
            {
              // Rescales sources before Hammer, for values 5 to 95 only. Example: 5 gives
              // 6.428571*5-27.142857 = 5, 12 gives 50, 13 gives 0.542169*13+43.493976 ≈ 50.54,
              // which rounds to 51, and 95 gives 95. Values below 5 or above 95 are written
              // unchanged.
              if (DWordVal <= 12)
              {
                DWordVal = Convert.ToInt32(Math.Round(6.428571428571429 * DWordVal - 27.142857142857142, 0));
              }
              else if (DWordVal <= 95)
              {
                DWordVal = Convert.ToInt32(Math.Round((0.5421686746987951 * DWordVal) + 43.493975903614455, 0));
              }
            }

            // An int argument makes SetValue store a DWORD value.
            if (tempAction != RegWalker.RegEntryAction.Ignore)
              writeKey.SetValue(currentValueName, DWordVal);
            break;

          case SettingsEntry.ValType.Binary:
            // Binary data is copied as it stands, with no translation.
            writeKey.SetValue(currentValueName, ArrayVal);
            break;

          default:
            // Any other value type is not written and is reported as false.
            ret = false;
            break;
        }
        // Closes the writable handle on every path that did not throw.
        writeKey.Close();
      }
      catch (SystemException ex)
      {
        // Exceptions derived from SystemException, including permission and I/O failures, are
        // absorbed here. ret is not changed, so the return value reflects only the value-type
        // check.
        string msg = String.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}", currentValueName, ex.Message);
      }
      return ret;
    }

    // Migrated key's string registry entries contain full paths to folder locations
    //    Must copy the file paths of the old key to the new
    internal void ProcessRegistryPaths(SettingsMigrator settingsMigrator)
    {
      // Keeps the value as it was on entry, before any sub-path substitution.
      string origStringVal = StringVal;
      string defaultLocation = string.Empty;
      // Collects the surviving destination paths in order, without case-insensitive duplicates. It
      // becomes the new StringVal for multi-path settings.
      StringCollection destPaths = new StringCollection(); // actual destination paths
      string[] destPathArray = null; // individual destination paths
      // Set once the default location has been added or found already present, so later failing
      // sub-paths do not add it again.
      bool foundDefault = false; // default configured paths

      // Get registry source with hard-in paths defaults.
      defaultLocation = GetDefaultFromFile(settingsMigrator);

      // The default may hold %NAME% tokens; expanding it first lets it be compared with the
      // expanded sub-paths below.
      if (!String.IsNullOrEmpty(defaultLocation) && defaultLocation.Contains('%'))
        defaultLocation = _prodInfo.EnvVars.Expand(defaultLocation);

      // MultiPath seems to be based on concatenation of Paths with ';'
      bool multiPath = ProfileMigrator.IsMultiPath(this);
      // Splits into at most 100 pieces and drops empty ones, so "C:\A;;C:\B" gives two entries. A
      // single-valued setting becomes a one-element list.
      if (multiPath)
        destPathArray = StringVal.Split(new char[] { ';' }, 100, StringSplitOptions.RemoveEmptyEntries);
      else
        destPathArray = new string[] { StringVal };

      // Each sub-path is classified independently; only those that are kept or replaced by the
      // default end up in destPaths.
      for (int i = 0; i < destPathArray.Length; i++)
      {
        // AppBundle support paths are skipped entirely, so they are absent from a rebuilt
        // multi-path value.
        string currSearchPath = destPathArray[i];
        string fixupPathMsg = "";

        // ignore if string is zero length sub-path - not sure it can happen
        if (currSearchPath.Length == 0)
          continue;

        // mitigate if the setting is AppBundle path
        if (ProfileMigrator.IsAppBundleSupportPath(currSearchPath))
          continue;

        // files with name and no path are not allowed when multi-path - must be <path>\<file>
        if (!multiPath)
        {
          // A single-valued setting holds a file path, so its folder is what gets validated.
          // Example: "C:\Data\file.ext" gives "C:\Data", while a bare "file.ext" gives "" and is
          // skipped.
          currSearchPath = Path.GetDirectoryName(currSearchPath);
          if (currSearchPath.Length <= 0)
            continue;
        }

        // Expands %NAME% tokens so that drive and directory checks see a real path.
        if (currSearchPath.Contains("%"))
          currSearchPath = _prodInfo.EnvVars.Expand(currSearchPath);

        // the path will most likely be a network path now, so it's hard to validate
        try
        {
          // Only assigned for a drive-letter root; it stays null for UNC and relative paths.
          DriveInfo pathDriveInfo = null;

          bool networkOrUNCPath = false;
          bool invalidPathChanged = false;
          bool directoryNotFoundUseDefault = false;

          // test Network or UNC path first then test the removable one
          string pathRoot = System.IO.Path.GetPathRoot(currSearchPath);
          // A root such as "C:\" (three characters) is a drive root whose type is checked, and a
          // mapped network drive is flagged. A two-character root such as "C:" marks a
          // drive-relative path as invalid. Any other root, such as a UNC share or the empty root
          // of a relative path, is treated as network or UNC.
          if (!string.IsNullOrEmpty(pathRoot) && pathRoot.Length == 3)
          {
            pathDriveInfo = new DriveInfo(pathRoot);
            if (pathDriveInfo.DriveType == DriveType.Network)
              networkOrUNCPath = true;
          }
          else if (!string.IsNullOrEmpty(pathRoot) && pathRoot.Length == 2)
            invalidPathChanged = true;
          else
            networkOrUNCPath = true;

          // A drive-relative path is never kept; the default location replaces it.
          if (invalidPathChanged)
          {
            directoryNotFoundUseDefault = true;
            fixupPathMsg = SettingsMigrator.LocalResources.GetString("LOG_REGISTRY_INVALID_PATH_CHGD");
            fixupPathMsg = String.Format(fixupPathMsg, currSearchPath, defaultLocation);
          }
          // UNC paths must be locally mounted to be considered validated
          else if (networkOrUNCPath)
          {
            // A network or UNC folder is kept only if it is reachable now; otherwise the default
            // replaces it.
            if (!Directory.Exists(currSearchPath))
            {
              directoryNotFoundUseDefault = true;
              fixupPathMsg = SettingsMigrator.LocalResources.GetString("LOG_REGISTRY_NETWORK_PATH_CHGD");
              fixupPathMsg = String.Format(fixupPathMsg, currSearchPath, defaultLocation);
            }
          }
          // path is not a valid fixed drive - must be removable
          else if (pathDriveInfo == null || pathDriveInfo.DriveType != DriveType.Fixed)
          {
            // A drive-letter path that is not on a fixed drive (removable, optical, missing) is
            // replaced by the default.
            directoryNotFoundUseDefault = true;
            fixupPathMsg = SettingsMigrator.LocalResources.GetString("LOG_REGISTRY_REMOVABLE_PATH_CHGD");
            fixupPathMsg = String.Format(fixupPathMsg, currSearchPath, defaultLocation);
          }
          else if (!Directory.Exists(currSearchPath)) // check for valid local path
          {
            try
            {
              // A missing folder on a fixed drive is created. Only if the creation throws does the
              // default replace the path.
              Directory.CreateDirectory(currSearchPath);
            }
            catch (Exception)
            {
              directoryNotFoundUseDefault = true;
              fixupPathMsg = SettingsMigrator.LocalResources.GetString("LOG_REGISTRY_FAILED_CREATING_PATH_CHGD");
              fixupPathMsg = String.Format(fixupPathMsg, currSearchPath, defaultLocation);
            }
          }

          // The default location is added at most once, and only when it is non-empty. Otherwise
          // the failing sub-path is simply left out of destPaths.
          if (directoryNotFoundUseDefault)
          {
            if (!string.IsNullOrEmpty(defaultLocation) && (!foundDefault))
            {
              // Scans the paths kept so far, comparing case-insensitively, so a default that
              // earlier appeared as a valid sub-path is not listed twice.
              foreach (string dest in destPaths)
              {
                // check if the default location is already there -- we don't want to add duplicates!
                if (string.Compare(dest, defaultLocation, StringComparison.OrdinalIgnoreCase) == 0)
                {
                  // we already have this subpath and will avoid adding it again
                  // however, we do need to make sure that we do not error out and do the rest
                  // of the sub-paths.  Anyway, we will let this loop check through all possible
                  // sub-paths.
                  foundDefault = true;
                  break;
                }
              }

              if (!foundDefault)
              {
                // Appends the default once, and foundDefault stops any later failing sub-path from
                // repeating this scan.
                destPaths.Add(defaultLocation);
                foundDefault = true;
              }
            }

            // The fixup message is logged as an Error for every failing sub-path, even when the
            // default was already added.
            settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, fixupPathMsg);
          }
          else
          {
            // A valid path is kept unless an equal path (ignoring case) is already present.
            bool isAlreadyFound = false;
            foreach (string dest in destPaths)
            {
              if (string.Compare(dest, currSearchPath, StringComparison.OrdinalIgnoreCase) == 0)
              {
                isAlreadyFound = true;
                break;
              }
            }
            if (!isAlreadyFound)
              destPaths.Add(currSearchPath);
          }
        }
        // ignore any exception and do not change the path
        catch
        {
        }
      } // for each sub-path in multi-path concatenation of all paths ';' separated

      // Multi-path results are rejoined with ';'; a sub-path that threw or was skipped is left
      // out. Example: kept ["C:\A", "D:\Def"] gives "C:\A;D:\Def", and none kept gives "". A
      // single-valued setting is replaced only when its folder failed and the default was used; it
      // then becomes the default folder itself, with no file name.
      if (multiPath)
      {
        // no good paths, or no paths
        if (destPaths.Count <= 0)
          StringVal = string.Empty;
        else if (destPaths.Count == 1)
          StringVal = destPaths[0];
        else
        {
          // Starts from the first path and prefixes each later one with ';', so the result has no
          // leading or trailing separator.
          StringBuilder rebuild = new StringBuilder(destPaths[0]);
          for (int i = 1; i < destPaths.Count; i++)
          {
            rebuild.Append(';');
            rebuild.Append(destPaths[i]);
          }
          StringVal = rebuild.ToString();
        }
      } 
      else if ((destPaths.Count == 1) && foundDefault)
        StringVal = destPaths[0]; 
      else if (StringVal.Contains("%"))
      {
        StringBuilder val = new StringBuilder();
        val.Append($"Old Value: {origStringVal}\n");
        val.Append($"New Value: {StringVal}\n");
        val.Append($"Is Multi-Path: {multiPath.ToString()}\n");
      }
    }

    // Test if the file's (which is the defaultLocation) path matches one of the existing
    // supported paths after migration
    internal bool IsFilePathValid(SettingsMigrator settingsMigrator, string target)
    {
      // True when the target's folder equals one of the ';'-separated entries, ignoring case.
      // Example: target "C:\T\x.jpg" with StringVal "C:\T;D:\U" gives true. Entries are compared
      // as they stand, so "C:\T\" would not match.
      if (ProfileMigrator.IsMultiPath(this))
      {
        string[] destPathArray = StringVal.Split(new char[] { ';' }, 100,
                                                  StringSplitOptions.RemoveEmptyEntries);

        // if one of the ';' separated paths is accepted the file id ok
        for (int i = 0; i < destPathArray.Length; i++)
        {
          if (destPathArray[i].Length == 0) // ignore if string is zero length sub-path
            continue;
          string currPath = destPathArray[i];
          // if files path matches one of the paths
          if (StringUtil.EqualsIgnoreCase(Path.GetDirectoryName(target), currPath))
            return true;
        }
      }
      else
      {
        // if files path matches the path
        string targetPath = Path.GetDirectoryName(target);
        // In the single-valued case StringVal is treated as a file path, so the two folders are
        // compared.
        string currPath = Path.GetDirectoryName(StringVal);
        if (StringUtil.EqualsIgnoreCase(targetPath, currPath))
          return true;
      }

      // No entry matched, so the caller falls back to the default location.
      return false;
    }

    /// <summary>
    /// Returns the DefaultLocation of the first translation rule, in array order, whose SrcRegKey
    /// matches this key and whose DefaultLocation is set. The value is returned raw and may hold
    /// %NAME% tokens, which callers expand. It returns null when there is no destination profile,
    /// no rules, or no match.
    /// </summary>
    internal string GetDefaultFromFile(SettingsMigrator settingsMigrator)
    {
      if ((settingsMigrator.DestProfile == null) ||
          (settingsMigrator.DestProfile.TransRule is null))
        return null;

      for (int i = 0; i < settingsMigrator.DestProfile.TransRule.Length; i++)
      {
        MigrationAppProfileTransRule currTransRule = settingsMigrator.DestProfile.TransRule[i];
        if (currTransRule.DefaultLocation != null && RegKeyMatch(currTransRule.SrcRegKey))
          return currTransRule.DefaultLocation;
      }
      return null;
    }

    // Copies source to destination if the corresponding actual source exists
    internal override void CopyFiles(SettingsMigrator settingsMigrator,
                                     RegValuePair sourceValue,
                                     StringCollection actualFilePaths)
    {
      // Holds the latest formatted log line for copies and errors.
      string fileCopyResult = string.Empty;
      // filePaths holds the registered, source-side paths used to compute targets, while
      // actualFilePaths holds the files that exist on disk. Both are indexed in parallel, so entry
      // i of each must describe the same file.
      StringCollection filePaths = actualFilePaths;
      if (sourceValue is not null)
        filePaths = sourceValue.Files;

      // Texture map paths: each existing file is copied to its translated location, or to the
      // default location when that falls outside the current path list.
      if (RegKeyMatch("General\\AVEMAPS"))
      {
        for (int i = 0; i < filePaths.Count; i++)
        {
          try
          {
            // Missing source files are skipped without logging.
            if (File.Exists(actualFilePaths[i]))
            {
              string resultTarget = filePaths[i];

              // special handle for the RoamableRootFolder paths that are targeting to the
              // AllUserRootFolder
              String encoded = settingsMigrator.SrcProdInfo.EnvVars.Encode(filePaths[i]);
              if (StringUtil.EqualsIgnoreCase(encoded, "%RoamableRootFolder%Textures"))
              {
                resultTarget = encoded.Replace("%RoamableRootFolder%", "%AllUsersRootFolder%");
              }

              // Maps the possibly redirected path into the destination product's locations.
              resultTarget = settingsMigrator.TranslateFilePath(resultTarget);
              if (!IsFilePathValid(settingsMigrator, resultTarget))
              {
                // Example: a target "X:\Old\a.jpg" outside the path list becomes the default
                // folder plus "a.jpg". With no default, resultTarget becomes empty and the copy is
                // skipped.
                string filenameWithoutPath = Path.GetFileName(resultTarget);
                resultTarget = "";
                String defaultLocation = this.GetDefaultFromFile(settingsMigrator);
                if (defaultLocation is not null)
                {
                  resultTarget = defaultLocation + Path.DirectorySeparatorChar + filenameWithoutPath;
                }
              }
              if (resultTarget.Length > 0)
              {
                // Overwrites any existing target file (third argument true).
                CachedFileCopier.Copy(actualFilePaths[i], resultTarget, true);

                // The COPY_SUMMARY resource takes the source as {0} and the target as {1}.
                fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"),
                                               actualFilePaths[i], resultTarget);

                settingsMigrator.Logger.Log2File(fileCopyResult);
                settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, fileCopyResult);
              }
            }
          }
          catch (Exception ex)
          {
            // A failure on one file is logged, sets the global error flag and does not stop the
            // loop.
            fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"),
                                           ex.Message);
            settingsMigrator.Logger.Log2File(fileCopyResult);
            settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, fileCopyResult);
            Migrator.m_bErrors = true;
          }
        }
      }
      else if (RegKeyMatchPlotFiles())
      {
        // Only the three plot-folder keys reach this call; CopyPlotFiles dispatches again on the
        // same names.
        CopyPlotFiles(settingsMigrator, filePaths, actualFilePaths);
      }
      else if (RegKeyMatch("General\\TemplatePath"))
      {
        string fromPath, toPath;

        // Returns the number of templates copied and reports through the out parameters the
        // folders used for the summary.
        int templateCount = CopyDrawingTemplates(settingsMigrator, actualFilePaths,
          filePaths, out fromPath, out toPath);

        // The summary section is written only when template migration is enabled, whatever count
        // was returned.
        if (settingsMigrator.WillMigrateTemplateFiles)
        {
          string templateLog = string.Format(SettingsMigrator.LocalResources.GetString("COPY_DRAWING_TEMPLATE_COUNT"),
                                             templateCount);
          SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.DrawingTemplates,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.MigrationItemCount,
                                                            templateLog);
          // The from and to paths are reported only when at least one template was copied.
          if (templateCount > 0)
          {
            SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.DrawingTemplates,
                                                              LogOperation.Message,                                                              
                                                              SummaryReportLogCategory.FromPath,
                                                              fromPath);
            SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.DrawingTemplates,
                                                              LogOperation.Message,                                                              
                                                              SummaryReportLogCategory.ToPath,
                                                              toPath);
          }
        }
      }
      else if (RegKeyMatch("General\\ACAD") || RegKeyMatch("General\\Support"))
      {
        // Reported once, taken from the first shape file encountered.
        string fromPath = "", toPath = "";
        int shapesCount = 0;

        for (int i = 0; i < filePaths.Count; ++i)
        {
          // The extension test ignores case. Shape files are copied and counted only when shape
          // migration is enabled, while every other file is copied regardless of that setting.
          if (Path.GetExtension(filePaths[i]).ToLower() == ".shx")
          {
            if (settingsMigrator.WillMigrateShapeFiles)
            {
              // Only the first shape file sets the reported source and target folders; later files
              // may come from other folders.
              if (String.IsNullOrEmpty(fromPath))
              {
                fromPath = Path.GetDirectoryName(actualFilePaths[i]);
                toPath = Path.GetDirectoryName(settingsMigrator.TranslateFilePath(filePaths[i]));
              }
            
              // The count rises only when CopyGeneralFile reports success.
              if (CopyGeneralFile(settingsMigrator, filePaths[i], actualFilePaths[i], true))
                shapesCount++;
            }
          }
          else
            CopyGeneralFile(settingsMigrator, filePaths[i], actualFilePaths[i], true);
        }

        // The shape count is reported even when it is zero; the paths are added only for a
        // positive count.
        if (settingsMigrator.WillMigrateShapeFiles)
        {
          string shapeLog = string.Format(SettingsMigrator.LocalResources.GetString("COPY_SHAPEFILES_COUNT"), shapesCount);
          SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.Shapes,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.MigrationItemCount, 
                                                            shapeLog);
          if (shapesCount > 0)
          {
            SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.Shapes,
                                                              LogOperation.Message,                                                              
                                                              SummaryReportLogCategory.FromPath,
                                                              fromPath);
            SummaryReportLogUtil.LogData.AddGeneralXMLElement(SummaryReportLogSection.Shapes,
                                                              LogOperation.Message,                                                              
                                                              SummaryReportLogCategory.ToPath,
                                                              toPath);
          }
        }
      }
      else
      {
        // default copy override
        CopyGeneralFiles(settingsMigrator, filePaths, actualFilePaths, true);

      }
    }

    //Check if a registry key matches any of the plotter constant strings
    private bool RegKeyMatchPlotFiles()
    {
      // Must list the same keys that CopyPlotFiles dispatches on. A key added here but not there
      // is routed to CopyPlotFiles and copies nothing.
      if (RegKeyMatch("General\\PrinterConfigDir"))
        return true;
      if (RegKeyMatch("General\\PrinterStyleSheetDir"))
        return true;
      if (RegKeyMatch("General\\PrinterDescDir"))
        return true;

      return false;
    }

    /// <summary>
    /// Routes each plot-folder key to its copier, after the global plot-file switch.
    /// </summary>
    private void CopyPlotFiles(SettingsMigrator settingsMigrator,
                               StringCollection comparePaths,
                               StringCollection actualFilePaths)
    {
      // With plot-file migration turned off, none of the plot folders copy anything.
      if (!settingsMigrator.WillMigratePlotFiles)
        return;

      // Copy '.pc3' Plotter Configuration registry values
      if (RegKeyMatch("General\\PrinterConfigDir"))
        CopyPrinterConfigFiles(settingsMigrator, comparePaths, actualFilePaths);
      // Copy '.stb' or '.ctb' Plotter Style Table registry values
      else if (RegKeyMatch("General\\PrinterStyleSheetDir"))
        CopyPrinterStyleSheetFiles(settingsMigrator, comparePaths, actualFilePaths);
      // Copy '.pmp' Plotter Model Parameters registry values
      else if (RegKeyMatch("General\\PrinterDescDir"))
      {
        // Plotter model parameter files go through the general copier with overwrite on, and it
        // returns the number copied.
        int pmpCount = CopyGeneralFiles(settingsMigrator, comparePaths, actualFilePaths, true);

        // The section is filled only by the first key that reaches it in a run; later profiles
        // leave the first summary in place.
        if (!SummaryReportLogUtil.LogData.PlotFilesSections.DictLogElements.ContainsKey(SummaryReportLogSection.PMP))
        {
          string pmpLog = string.Format(SettingsMigrator.LocalResources.GetString("PMP_SUMMARY_WITHOUT_PATH"), pmpCount);
          SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PMP, 
                                                              LogOperation.Message,
                                                              SummaryReportLogCategory.MigrationItemCount,
                                                              pmpLog);
          // From and to are taken from the first file pair, and only when at least one file
          // exists.
          if (actualFilePaths.Count > 0)
          {
            string fromPath = Path.GetDirectoryName(actualFilePaths[0]);
            string toPath = Path.GetDirectoryName(settingsMigrator.TranslateFilePath(comparePaths[0]));
            SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PMP,
                                                                LogOperation.Message,                                                               
                                                                SummaryReportLogCategory.FromPath, 
                                                                fromPath);
            SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PMP,
                                                                LogOperation.Message,                                                                
                                                                SummaryReportLogCategory.ToPath,
                                                                toPath);
          }
        }
      }
    }

    private void CopyPrinterConfigFiles(SettingsMigrator settingsMigrator,
                                        StringCollection comparePaths,
                                        StringCollection actualFilePaths)
    {
      string fileCopyResult = string.Empty;

      // The default is expanded in source terms. When there is no default, the fallback is the
      // source's roamable root plus "plotters".
      string defaultPath = GetDefaultFromFile(settingsMigrator);
      string defaultSourcePath = settingsMigrator.SourceExpand(defaultPath);
      if (String.IsNullOrEmpty(defaultSourcePath))
         defaultSourcePath = (MigUtil.GetRoamableRootFolder(settingsMigrator.SrcProdInfo.m_regRootKey) +
                           "plotters");
      
      // The same rule default is expanded for the target, with the destination's roamable root
      // plus "plotters" as the fallback.
      string defaultTargetPath = settingsMigrator.TargetExpand(defaultPath);
      if (String.IsNullOrEmpty(defaultTargetPath))
        defaultTargetPath = (MigUtil.GetRoamableRootFolder(settingsMigrator.DestProdInfo.m_regRootKey) +
                             "plotters");

      // Appends a localized subfolder name, then applies string.Format with this product's name,
      // so any {0} in the resource is filled with that name.
      string pc3Dir = defaultTargetPath + "\\" + SettingsMigrator.LocalResources.GetString("PC3_FILES_DIR");
      pc3Dir = string.Format(pc3Dir, _prodInfo.m_productName);

      // Creates the target folder before the shortcut and the copies are written into it.
      if (!Directory.Exists(pc3Dir))
        Directory.CreateDirectory(pc3Dir);

      try
      {
        // Writes an add-plotter wizard shortcut into pc3Dir, pointing at AddPlWiz.exe in the
        // destination install folder. It shares the try with the copy loop, so an exception here
        // skips every copy and goes to the zero-count summary in the catch below.
        var shell = new IWshRuntimeLibrary.WshShell();
        var wizLink = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(pc3Dir + "\\" + SettingsMigrator.LocalResources.GetString("ADD_PLOT_WIZARD_LNK") + ".lnk");
        wizLink.TargetPath = MigUtil.GetAppInstallDir(settingsMigrator.DestProdInfo.m_regRootKey) + "AddPlWiz.exe";
        wizLink.Description = "Autodesk Hardcopy Add-A-Plotter Wizard";
        wizLink.WorkingDirectory = pc3Dir;
        wizLink.IconLocation = MigUtil.GetAppInstallDir(settingsMigrator.DestProdInfo.m_regRootKey) + "AddPlWiz.exe, 0";

        wizLink.Save();

        // Counts only the files that were actually copied.
        int pc3Count = 0;
        for (int i = 0; i < comparePaths.Count; i++)
        {
          try
          {
            if (File.Exists(actualFilePaths[i]))
            {
              // Every configuration file lands flat in pc3Dir under its file name, whatever its
              // source subfolder, so same-named files overwrite one another in list order.
              string targetFilePath = pc3Dir + "\\" + Path.GetFileName(comparePaths[i]);
              CachedFileCopier.Copy(actualFilePaths[i], targetFilePath, true);
              pc3Count++;
              fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"),
                                             actualFilePaths[i], targetFilePath);
              settingsMigrator.Logger.Log2File(fileCopyResult);
              settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, fileCopyResult);
            }
          }
          catch (Exception ex)
          {
            // A failed file is logged to both logs and the summary's error section, and the loop
            // goes on with the next file.
            fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"),
                                           ex.Message);
            settingsMigrator.Logger.Log2File(fileCopyResult);
            settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, fileCopyResult);
            Migrator.m_bErrors = true;  // sets a flag that variables & registry migration has errors
            SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.Error, LogOperation.Message, SummaryReportLogCategory.Error, fileCopyResult);
          }
        }

        // The plotter-config summary is written only once per run, by the first key that gets
        // here.
        if (!SummaryReportLogUtil.LogData.PlotFilesSections.DictLogElements.ContainsKey
          (SummaryReportLogSection.PlotterConfig))
        {
          string plotterLog = string.Format(SettingsMigrator.LocalResources.GetString("PLOT_CONFIG_SUMMARY_WITHOUT_PATH"),
                                         pc3Count);
          SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                              LogOperation.Message,
                                                              SummaryReportLogCategory.MigrationItemCount,
                                                              plotterLog);
          SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                              LogOperation.Message,
                                                              SummaryReportLogCategory.FromPath,
                                                              defaultSourcePath);
          SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                              LogOperation.Message,
                                                              SummaryReportLogCategory.ToPath,
                                                              pc3Dir);
        }
      }
      catch (Exception ex)
      {
        // Reached when the folder, the shortcut or the summary step throws. It logs the error,
        // then records a zero count with the source and target folders, without checking whether
        // the section already has entries.
        fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"), ex.Message);
        settingsMigrator.Logger.Log2File(fileCopyResult);
        settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, fileCopyResult);
        Migrator.m_bErrors = true;  // sets a flag that variables & registry migration has errors
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.Error, LogOperation.Message, SummaryReportLogCategory.Error, fileCopyResult);

        string plotterLog = string.Format(SettingsMigrator.LocalResources.GetString("PLOT_CONFIG_SUMMARY_WITHOUT_PATH"), 0);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.MigrationItemCount,
                                                            plotterLog);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.FromPath,
                                                            defaultSourcePath);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterConfig,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.ToPath,
                                                            pc3Dir);
      }
    }

    private void CopyPrinterStyleSheetFiles(SettingsMigrator settingsMigrator,
                                            StringCollection comparePaths,
                                            StringCollection actualFilePaths)
    {
      string fileCopyResult = string.Empty;

      // Files are flattened into one folder only for a non-machine migration where translating the
      // value changes it. Otherwise each file goes to its own translated path.
      bool machineMigration = settingsMigrator.SrcProdInfo.m_migrationType == ProductInfo.MigrationType.Machine;
      bool diffProdExeLocations = !StringUtil.EqualsIgnoreCase(settingsMigrator.TranslateFilePath(this.StringVal), this.StringVal);
      bool exceptionToCopy = !machineMigration && diffProdExeLocations;
      string outFilePath = string.Empty;

      if (exceptionToCopy)
      {
        // The rule default is expanded for the target. The fallback is built from the source
        // product's roamable root plus "Plotters\Plot Styles".
        outFilePath = GetDefaultFromFile(settingsMigrator);

        outFilePath = settingsMigrator.TargetExpand(outFilePath);
        if (String.IsNullOrEmpty(outFilePath))
          outFilePath = (MigUtil.GetRoamableRootFolder(settingsMigrator.SrcProdInfo.m_regRootKey) +
                         "Plotters\\Plot Styles");
      }

      string fromPath = "";
      string toPath = "";
      int styleCount = 0;
      // Iterates over the registered paths and indexes the existing-file list in parallel.
      for (int i = 0; i < comparePaths.Count; i++)
      {
        try
        {
          if (File.Exists(actualFilePaths[i]))
          {
            string targetFilePath = string.Empty;
            // Example: in flatten mode, "C:\Old\Styles\a.ctb" becomes outFilePath plus "\a.ctb";
            // otherwise TranslateFilePath decides the whole target path.
            if (exceptionToCopy)
              targetFilePath = outFilePath + '\\' + Path.GetFileName(comparePaths[i]);
            else
              targetFilePath = settingsMigrator.TranslateFilePath(comparePaths[i]);

            // Creates the target folder on demand, since translated paths may point to folders
            // that are not there yet.
            string targetDirPath = Path.GetDirectoryName(targetFilePath);
            if (!Directory.Exists(targetDirPath))
              Directory.CreateDirectory(targetDirPath);
            // Case of multiple profiles referring to the same plotter config (.pc3) files
            if (!actualFilePaths[i].Equals(targetFilePath, StringComparison.OrdinalIgnoreCase))
            {
              // The first file actually copied sets the reported from and to folders.
              if (String.IsNullOrEmpty(fromPath) || String.IsNullOrEmpty(toPath))
              {
                fromPath = Path.GetDirectoryName(actualFilePaths[i]);
                toPath = targetDirPath;
              }
              // Skipped when source and target are the same file (ignoring case), which avoids
              // copying a file onto itself when several profiles share a folder.
              CachedFileCopier.Copy(actualFilePaths[i], targetFilePath, true);
              styleCount++;
              fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("COPY_SUMMARY"),
                                             actualFilePaths[i], targetFilePath);
              settingsMigrator.Logger.Log2File(fileCopyResult);
              settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.FileCopy, fileCopyResult);
            }
          }
        }
        catch (Exception ex)
        {
          // A failure is logged per file, and the remaining style files are still tried.
          fileCopyResult = String.Format(SettingsMigrator.LocalResources.GetString("ERROR_FILE_IO"),
                                         ex.Message);
          settingsMigrator.Logger.Log2File(fileCopyResult);
          settingsMigrator.Logger.LogXMLElement(LogOperation.Registry, LogCategory.Error, fileCopyResult);
          Migrator.m_bErrors = true;  // sets a flag that variables & registry migration has errors
          SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.Error, LogOperation.Message, SummaryReportLogCategory.Error, fileCopyResult);
        }
      }

      // As with the other plot sections, only the first key reaching this point writes the count
      // and folders.
      if (!SummaryReportLogUtil.LogData.PlotFilesSections.DictLogElements.ContainsKey(SummaryReportLogSection.PlotterStyle))
      {
        string plotterLog = string.Format(SettingsMigrator.LocalResources.GetString("PLOTSTYLE_SUMMARY_WITHOUT_PATH"),
                                       styleCount);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterStyle,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.MigrationItemCount,
                                                            plotterLog);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterStyle,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.FromPath,
                                                            fromPath);
        SummaryReportLogUtil.LogData.AddPlotFilesXMLElement(SummaryReportLogSection.PlotterStyle,
                                                            LogOperation.Message,
                                                            SummaryReportLogCategory.ToPath,
                                                            toPath);
      }
    }

    /// <summary>
    /// Builds the list of existing files that CopyFiles will copy for this key. Only default or
    /// product-owned folders contribute files, and keys not listed here yield an empty collection.
    /// </summary>
    internal override StringCollection GetFiles(SettingsMigrator settingsMigrator, string profileName)
    {
      StringCollection listOfFiles = new StringCollection();

      // For support paths, the first bigfont.ini is searched for, plus .shx files found in the
      // roamable Support folder.
      if (RegKeyMatch("General\\ACAD") || RegKeyMatch("General\\Support"))
      {
        string bigFontFile = null;
        // A null or empty profile name searches the default support path; otherwise the search
        // uses the named profile's key under the product root.
        if (profileName == null || profileName.Length == 0)
        {
          bigFontFile = Migrator.FindFirstDefaultSupportFile(_prodInfo.isAcad,
                                                             "bigfont.ini",
                                                             _prodInfo.m_regRootKey);
        }
        else
        {
          bigFontFile = Migrator.FindFirstProfileSupportFile(_prodInfo.isAcad,
                                                             "bigfont.ini",
                                                             _prodInfo.m_regRootKey + "\\profiles\\" + profileName);
        }
        // The file is listed only when it was found and still exists on disk.
        if (bigFontFile != null && File.Exists(bigFontFile))
          listOfFiles.Add(bigFontFile);

        // Shape files are gathered only from the entry equal, ignoring case, to the roamable
        // root's Support folder; custom support folders contribute none.
        string roamableRootFolderSupport = MigUtil.GetRoamableRootFolder(_prodInfo.m_regRootKey) + "Support";
        foreach (String path in GetActualPathList(StringVal))
        {
          if (StringUtil.EqualsIgnoreCase(roamableRootFolderSupport, path))
          {
            string[] fileList = CreateFileList(path, new string[] { "shx" });
            if (fileList != null)
              listOfFiles.AddRange(fileList);
          }
        }
      }
      else if (RegKeyMatch("General\\PrinterDescDir"))
      {
        // test if the 'default location' has been exchanged with registry's custom location
        // AFTER having been migrated during a migration into a named instance.

        string defaultPath = GetDefaultFromFile(settingsMigrator);
        // The rule default is expanded in source terms. With no default, the fallback is the
        // roamable "Plotters\PMP Files" folder.
        defaultPath = settingsMigrator.SourceExpand(defaultPath);

        if (String.IsNullOrEmpty(defaultPath))
          defaultPath = MigUtil.GetRoamableRootFolder(_prodInfo.m_regRootKey) + "Plotters\\PMP Files";

        // Only the path entry equal to that default contributes its .pmp files.
        foreach (String path in GetActualPathList(StringVal))
        {
          if (StringUtil.EqualsIgnoreCase(defaultPath, path))
          {
            string[] fileList = CreateFileList(path, new string[] { "pmp" });
            if (fileList != null)
              listOfFiles.AddRange(fileList);
          }
        }
      }
      else if (RegKeyMatch("General\\PrinterStyleSheetDir"))
      {
        // test if the 'default location' has been exchanged with registry's custom location
        // AFTER having been migrated during a migration into a named instance.
        string defaultPath = GetDefaultFromFile(settingsMigrator);
        defaultPath = settingsMigrator.SourceExpand(defaultPath);

        // Sources before Gator kept plot styles directly under the root, so both the fallback and
        // any rule default lose their "Plotters" level.
        if (String.IsNullOrEmpty(defaultPath))
        {
          if (_prodInfo.IsBeforeGator())
            defaultPath = (MigUtil.GetRoamableRootFolder(_prodInfo.m_regRootKey) + "Plot Styles");
          else
            defaultPath = (MigUtil.GetRoamableRootFolder(_prodInfo.m_regRootKey) + "Plotters\\Plot Styles");
        }
        else
        {
          // Example: "R\Plotters\Plot Styles" becomes "R\Plot Styles". Replace removes every
          // "\Plotters" occurrence.
          if (_prodInfo.IsBeforeGator())
            defaultPath = defaultPath.Replace("\\Plotters", "");
        }

        foreach (String path in GetActualPathList(StringVal))
        {
          if (path.Length != 0) // skip if zero length sub-path
          {
            String cleanpath = path;
            // The trailing separator is trimmed so that "R\Plot Styles\" still equals the default
            // folder.
            if (cleanpath.EndsWith("\\", StringComparison.Ordinal))
              cleanpath = cleanpath.Substring(0, cleanpath.Length - 1);
            // no need to create any extra .lnk if paths match default
            if (StringUtil.EqualsIgnoreCase(defaultPath, cleanpath))
            {
              // Both style table kinds are listed from the default folder, .stb first and then
              // .ctb.
              string[] fileList = CreateFileList(cleanpath, new string[] { "stb" });
              if (fileList != null)
                listOfFiles.AddRange(fileList);

              fileList = CreateFileList(cleanpath, new string[] { "ctb" });
              if (fileList != null)
                listOfFiles.AddRange(fileList);
            }
            else // create a .lnk in case the has changed the sheet path
            {
              // For a non-default style folder, no files are listed; instead a shortcut to
              // StyShWiz.exe is placed in that folder.
              var shell = new IWshRuntimeLibrary.WshShell();
              var styleLink = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(cleanpath + "\\" + SettingsMigrator.LocalResources.GetString("ADD_PLOT_STYLE_LNK") + ".lnk");
              // The shortcut is saved only when the shortcut object already reports a non-empty
              // target path.
              if (styleLink.TargetPath.Length > 0)
              {
                styleLink.TargetPath = MigUtil.GetAppInstallDir(_prodInfo.m_regRootKey) + "StyShWiz.exe";
                styleLink.WorkingDirectory = cleanpath;
                styleLink.IconLocation = MigUtil.GetAppInstallDir(_prodInfo.m_regRootKey) + "StyShWiz.exe, 0";
                styleLink.Save();
              }
            }
          }
        }
      }
      else if (RegKeyMatch("General\\AVEMAPS"))
      {
        // Texture folders: sources before PostRio use a single Textures folder under the local
        // root folder; later ones use three Textures folders under the all-users folder. Every
        // file in a matching path entry is listed.
        if (_prodInfo.IsBeforePostRio())
        {
          string roamableRootTexturesPath = MigUtil.GetLocalRootFolder(_prodInfo.m_regRootKey) + "Textures";
          foreach (String path in GetActualPathList(StringVal))
          {
            if (StringUtil.EqualsIgnoreCase(roamableRootTexturesPath, path))
            {
              string[] fileList = CreateFileList(path, new string[] { "*.*" });
              if (fileList != null)
                listOfFiles.AddRange(fileList);
            }
          }
        }
        else
        {
          StringCollection defaultAvemapPaths = new StringCollection();
          defaultAvemapPaths.Add(MigUtil.GetAllUsersFolder(_prodInfo.m_regRootKey) + "Textures");
          defaultAvemapPaths.Add(MigUtil.GetAllUsersFolder(_prodInfo.m_regRootKey) + "Textures\\Bump");
          defaultAvemapPaths.Add(MigUtil.GetAllUsersFolder(_prodInfo.m_regRootKey) + "Textures\\Cutout");

          foreach (String path in GetActualPathList(StringVal))
          {
            // IgnoreCaseIndex returns -1 when the entry is not one of the three default texture
            // folders.
            if (StringCollectionUtil.IgnoreCaseIndex(defaultAvemapPaths, path) > -1)
            {
              string[] fileList = CreateFileList(path, new string[] { "*.*" });
              if (fileList != null)
                listOfFiles.AddRange(fileList);
            }
          }
        }
      }
      else if (RegKeyMatch("General\\TemplatePath"))
      {
        // The whole value must equal the local root's Template folder, ignoring case; a custom
        // template folder lists nothing.
        if (StringUtil.EqualsIgnoreCase(
              MigUtil.GetLocalRootFolder(_prodInfo.m_regRootKey) + "Template",
              StringVal))
        {
          string[] fileList = GetTemplateAndSheetFileList(StringVal);
          if (fileList != null && fileList.Length != 0)
            listOfFiles.AddRange(fileList);
        }
      }
      else if (RegKeyMatch("General\\PrinterConfigDir"))
      {
        // test if the 'default location' has been exchanged with registry's custom location
        // AFTER having been migrated during a migration into a named instance.
        string defaultPath = GetDefaultFromFile(settingsMigrator);
        // The rule default is expanded in source terms, with the source's roamable root plus
        // "plotters" as the fallback.
        defaultPath = settingsMigrator.SourceExpand(defaultPath);

        if (String.IsNullOrEmpty(defaultPath))
          defaultPath = MigUtil.GetRoamableRootFolder(settingsMigrator.SrcProdInfo.m_regRootKey) + "plotters";

        foreach (String path in GetActualPathList(StringVal))
        {
          if (StringUtil.EqualsIgnoreCase(defaultPath, path))
          {
            // Keyed by bare file name, so each .pc3 name appears once in the result.
            Dictionary<String, String> pc3FilesDict = new Dictionary<String, String>();
            var pc3Dir = path;
            String[] pc3Files = CreateFileList(pc3Dir, new string[] { "pc3" });
            if (pc3Files != null)
            {
              // Files from the main plotter folder are added first.
              pc3FilesDict = pc3Files.ToDictionary(item => Path.GetFileName(item), item => item);
            }

            // check for an additional location
            var pc3CustomDir = "";
            // Checks the same localized subfolder that CopyPrinterConfigFiles writes into, named
            // with the source product.
            pc3CustomDir = pc3Dir + "\\" + SettingsMigrator.LocalResources.GetString("PC3_FILES_DIR");
            pc3CustomDir = string.Format(pc3CustomDir, settingsMigrator.SrcProdInfo.m_productName);
            if (Directory.Exists(pc3CustomDir))
            {
              // add this folder to the list as well
              pc3Dir = pc3CustomDir;
              pc3Files = CreateFileList(pc3Dir, new string[] { "pc3" });
              if (pc3Files != null)
              {
                Array.ForEach(pc3Files,
                  item => {
                    var fileName = Path.GetFileName(item);
                    // The indexer overwrites, so a same-named file from the subfolder replaces the
                    // main-folder one.
                    pc3FilesDict[fileName] = item;
                  }
                );
              }
            }

            // Only the chosen full path for each file name is added.
            listOfFiles.AddRange(pc3FilesDict.Values.ToArray());
          }
        }
      }

      // Empty when no branch matched or no files were found.
      return listOfFiles;
    }

    internal override StringCollection GetSrcValueNames()
    {
      // Returns null when the key is missing, which differs from an empty collection for a key
      // that exists but has no values.
      RegistryKey reg_key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName));
      if (reg_key == null)
        return null;

      String[] val_names = reg_key.GetValueNames();
      StringCollection retval = new StringCollection();
      retval.AddRange(val_names);

      return retval;
    }

    internal override object GetSrcValue(string valueName)
    {
      // The value comes back in its stored form (string, int, byte array and so on), with
      // REG_EXPAND_SZ tokens expanded by GetValue's default behaviour. Null is returned both for a
      // missing key and for a missing value.
      RegistryKey reg_key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName));
      if (reg_key == null)
        return null;
      return reg_key.GetValue(valueName);
    }

    internal override StringCollection GetSrcSubKeyNames()
    {
      // Returns null when the key is missing; otherwise it returns the immediate subkey names
      // only, without recursion.
      RegistryKey reg_key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(NodeName));
      if (reg_key == null)
        return null;

      String[] subKeyNames = reg_key.GetSubKeyNames();
      StringCollection retval = new StringCollection();
      retval.AddRange(subKeyNames);

      return retval;
    }
  };
}//namespace
