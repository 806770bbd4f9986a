using System.Xml.Serialization;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// The rule file (Migration.xml) read by ProfileMigrator: application profiles with folder
    /// variables (EnvVar) and translation rules (TransRule) for registry values.
    /// </summary>
    [XmlRoot("Migration")]
    public class Migration
    {
        [XmlAttribute]
        public string FileVersion { get; set; }

        [XmlElement("AppProfile")]
        public MigrationAppProfile[] AppProfile { get; set; }
    }

    public class MigrationAppProfile
    {
        [XmlElement("EnvVar")]
        public MigrationAppProfileEnvVar[] EnvVar { get; set; }

        [XmlElement("TransRule")]
        public MigrationAppProfileTransRule[] TransRule { get; set; }
    }

    public class MigrationAppProfileEnvVar
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    /// <summary>
    /// A rule for the registry value SrcRegKey ("key\value", matched at the end of the key path):
    /// the action to take, an optional default folder, and the extensions (';'-separated) of the
    /// files the value names.
    /// </summary>
    public class MigrationAppProfileTransRule
    {
        [XmlAttribute]
        public string SrcRegKey { get; set; }

        [XmlAttribute]
        public MigrationAppProfileTransRuleAction Action { get; set; }

        [XmlAttribute]
        public string DefaultLocation { get; set; }

        [XmlAttribute]
        public string Extension { get; set; }
    }
}
