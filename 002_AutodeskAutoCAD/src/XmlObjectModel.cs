using System;
using System.Xml.Serialization;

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
