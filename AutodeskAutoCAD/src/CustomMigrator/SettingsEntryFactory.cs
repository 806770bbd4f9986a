/*
 * Picks the settings-entry class for the product's migration type: MigrateMySettingsEntry for
 * registry-based products and MachineMySettingsEntry for machine packages. Any other type throws
 * NotSupportedException.
 */
using System;
using System.Text.Json.Nodes;
using Microsoft.Win32;
namespace Autodesk.AutoCAD.CustomMigrator
{
    public class SettingsEntryFactory
    {
        public static SettingsEntry createMySettingsEntry(ProductInfo prodInfo)
        {
            switch (prodInfo.m_migrationType)
            {
                case ProductInfo.MigrationType.Registry:
                    return new MigrateMySettingsEntry(prodInfo);

                case ProductInfo.MigrationType.Machine:
                    return new MachineMySettingsEntry(prodInfo);

                default:
                    throw new NotSupportedException("Migration type not supported: " + prodInfo.m_migrationType.ToString());
            }
        }
    }
}
