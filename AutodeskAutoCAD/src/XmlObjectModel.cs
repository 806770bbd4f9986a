using System;
using System.Xml.Serialization;

/// <summary>
/// The rule file (Migration.xml) read by ProfileMigrator: application profiles with folder
/// variables (EnvVar) and translation rules (TransRule) for registry values.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public partial class Migration
{
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string FileVersion { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("AppProfile")]
    public MigrationAppProfile[] AppProfile { get; set; }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class MigrationAppProfile
{
    [System.Xml.Serialization.XmlElementAttribute("EnvVar")]
    public MigrationAppProfileEnvVar[] EnvVar { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("TransRule")]
    public MigrationAppProfileTransRule[] TransRule { get; set; }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class MigrationAppProfileEnvVar
{
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Name { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Value { get; set; }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public enum MigrationAppProfileRegNodeRegTree
{
    HKLM,

    HKCU,
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public enum MigrationAppProfileToolPaletteIDsItemType
{
    Tool,

    Palette,

    Category,

    Catalog,

    Package,
}

/// <summary>
/// A rule for the registry value SrcRegKey ("key\value", matched at the end of the key path):
/// the action to take, an optional default folder, and the extensions (';'-separated) of the
/// files the value names.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class MigrationAppProfileTransRule
{
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string SrcRegKey { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public MigrationAppProfileTransRuleAction Action { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string DefaultLocation { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Extension { get; set; }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public enum MigrationAppProfileTransRuleAction
{
    Copy,

    Migrate,

    ForceMigrate,

    Ignore,

    ZipMigrate,
}
