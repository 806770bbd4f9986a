using System.Xml;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Where a profile's storage file is: the ProfileStorage value of the profile's General key,
    /// else Support\Profiles\(profile name without the angle brackets).aws in the roamable root.
    /// The shipped file is Support\Profile.aws in the install folder.
    /// </summary>
    public static class ProfileUtil
    {
        const string ProfileStorageValue = "ProfileStorage";

        static string ProfileGeneralKey(string regRootKey, string profileName)
        {
            return MigUtil.StripWOWFromCURegKey(regRootKey + "\\Profiles\\" + profileName + "\\General");
        }

        public static string GetProfileStorageFileFromRegistry(string regRootKey, string profileName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProfileGeneralKey(regRootKey, profileName)))
                return key?.GetValue(ProfileStorageValue) as string;
        }

        public static string GetDefaultProfileStorageFile(string regRootKey, string profileName)
        {
            return MigUtil.GetRoamableRootSupportFolder(regRootKey) + "\\Profiles\\" + profileName.Trim('<', '>') + ".aws";
        }

        public static string GetProfileStorageFile(string regRootKey, string profileName)
        {
            return GetProfileStorageFileFromRegistry(regRootKey, profileName) ?? GetDefaultProfileStorageFile(regRootKey, profileName);
        }

        public static void SetProfileStorageFileToRegistry(string regRootKey, string profileName, string file)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileGeneralKey(regRootKey, profileName)))
                key.SetValue(ProfileStorageValue, file);
        }

        public static string GetShippedProfileStorageFile(string regRootKey)
        {
            return MigUtil.GetAppInstallDir(regRootKey) + "Support\\Profile.aws";
        }
    }

    /// <summary>
    /// A profile storage file: an XML document whose root element StorageRoot carries the
    /// profile's Name and Description and holds the AcApData section (StartupInfo, ToolsInfo) and
    /// the palette schemes.
    /// </summary>
    public class ProfileStorageFileParser
    {
        readonly string m_file;

        public XmlDocument XmlDoc { get; private set; }
        public XmlNode StorageRootSection { get; private set; }
        public XmlNode AcApDataSection { get; private set; }

        public ProfileStorageFileParser(string file)
        {
            m_file = file;
        }

        public void Parse()
        {
            XmlDoc = new XmlDocument();
            XmlDoc.Load(m_file);
            StorageRootSection = XmlDoc.DocumentElement;
            AcApDataSection = GetAcApDataSection();
        }

        public XmlNode GetAcApDataSection()
        {
            return StorageRootSection.SelectSingleNode("AcApData");
        }

        public void Save()
        {
            XmlDoc.Save(m_file);
        }

        public string ProfileName
        {
            get { return ((XmlElement)StorageRootSection).GetAttribute("Name"); }
            set { ((XmlElement)StorageRootSection).SetAttribute("Name", value); }
        }

        public string ProfileDescription
        {
            get { return ((XmlElement)StorageRootSection).GetAttribute("Description"); }
            set { ((XmlElement)StorageRootSection).SetAttribute("Description", value); }
        }
    }
}
