using System;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Walks a registry key of the source (the HKCU registry, or the package's entries for a
    /// Machine source) and carries it to the destination (HKCU, or the package for a Machine
    /// destination). The validator picks the action for each key and value: Ignore skips it; keys
    /// are otherwise walked into; values are otherwise written, and for every action but Copy the
    /// files they name are copied too.
    /// </summary>
    public class RegWalker
    {
        public enum RegEntryAction { Copy, Migrate, ForceMigrate, Ignore, ZipMigrate }

        public delegate RegEntryAction ValidateRegEntry(SettingsEntry regEntry, string destRootKey, object caller);

        readonly ProductInfo m_src;
        readonly ProductInfo m_dest;

        public RegWalker(ProductInfo src, ProductInfo dest)
        {
            m_src = src;
            m_dest = dest;
        }

        // Walks key (relative to the product's root key) from the source to the destination; the
        // values of key itself are carried only when includeRootValues is set.
        public void Walk(string key, ValidateRegEntry validator, bool includeRootValues, object caller)
        {
            SettingsEntry src = SourceEntry(m_src, m_src.m_regRootKey + key);
            WalkNode(src, m_dest, m_dest.m_regRootKey + key, ProfileNameOf(key), validator, includeRootValues, caller);
        }

        // Copies srcKey to dstKey inside the destination's own registry (the profile backup).
        public void CreateBackup(string srcKey, string dstKey, ValidateRegEntry validator, bool includeRootValues, object caller)
        {
            SettingsEntry src = new MigrateRegEntry(m_dest.m_regRootKey + srcKey, m_dest);
            WalkNode(src, m_dest, m_dest.m_regRootKey + dstKey, ProfileNameOf(srcKey), validator, includeRootValues, caller);
        }

        // "\Profiles\name\..." belongs to the profile "name"; other keys to the default profile ("").
        static string ProfileNameOf(string key)
        {
            string[] parts = key.Split('\\');
            return parts.Length > 2 && StringUtil.EqualsIgnoreCase(parts[1], "Profiles") ? parts[2] : "";
        }

        static SettingsEntry SourceEntry(ProductInfo prodInfo, string nodeName)
        {
            if (prodInfo.m_migrationType == ProductInfo.MigrationType.Machine)
                return prodInfo.GetRegEntryFromFile(nodeName);
            return new MigrateRegEntry(nodeName, prodInfo);
        }

        static SettingsEntry DestinationEntry(ProductInfo prodInfo, string nodeName)
        {
            if (prodInfo.m_migrationType == ProductInfo.MigrationType.Machine)
                return new MachineRegEntry(nodeName, prodInfo);
            return new MigrateRegEntry(nodeName, prodInfo);
        }

        void WalkNode(SettingsEntry src, ProductInfo destInfo, string destNode, string profileName,
            ValidateRegEntry validator, bool includeValues, object caller)
        {
            if (src == null || !src.ValidateSource())
                return;
            SettingsEntry dest = DestinationEntry(destInfo, destNode);
            if (!dest.CreateDestinationEntry())
                return;

            SettingsMigrator migrator = (SettingsMigrator)caller;
            if (includeValues)
            {
                foreach (string valueName in src.GetSrcValueNames())
                {
                    object value = src.GetSrcValue(valueName);
                    if (value == null)
                        continue;
                    src.SetCurrentValue(valueName, value);
                    RegEntryAction action = validator(src, destInfo.m_regRootKey, caller);
                    if (action == RegEntryAction.Ignore)
                        continue;
                    dest.SetCurrentValue(valueName, value);
                    dest.WriteDestinationValue(migrator, action);
                    if (action != RegEntryAction.Copy)
                        dest.CopyFiles(migrator, (src as MachineEntry)?.Values.FindWithName(valueName), src.GetFiles(migrator, profileName));
                }
            }

            foreach (string subKey in src.GetSrcSubKeyNames())
            {
                string childNode = src.NodeName + "\\" + subKey;
                // The validator sees the key as a fresh entry, without a current value.
                if (validator(new MigrateRegEntry(childNode, src._prodInfo), destInfo.m_regRootKey, caller) == RegEntryAction.Ignore)
                    continue;
                string childProfile = profileName.Length == 0 && StringUtil.EqualsIgnoreCase(src.NodeName, src._prodInfo.m_regRootKey + "\\Profiles") ? subKey : profileName;
                WalkNode(SourceEntry(src._prodInfo, childNode), destInfo, destNode + "\\" + subKey, childProfile, validator, true, caller);
            }
        }
    }
}
