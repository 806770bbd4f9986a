namespace Autodesk.AutoCAD.CustomMigrator
{
    public abstract class SettingsMigrator
    {
        public IFileLog Logger { get; protected set; }
        public ProductInfo DestProdInfo { get; protected set; }     // the destination ProductInfo
        public ProductInfo SrcProdInfo { get; protected set; }      // the source   ProductInfo
        public MigrationAppProfile SrcProfile { get; protected set; } //The Source Profile
        public MigrationAppProfile DestProfile { get; protected set; } //The Dest Profile


        // Flags that control what is migrated, Source Migration App sets its own value
        public bool IncludeNetworkedFiles { get; set; } = true;
        public bool WillMigrateTemplateFiles { get; set; } = true;
        public bool WillMigratePlotFiles { get; set; }     = true;
        public bool WillMigrateShapeFiles { get; set; }    = true;
        public bool WillMigrateLineTypeFiles { get; set; }      = true;
        public bool WillMigrateHatchPatternFiles { get; set; } = true;
        public bool WillMigrateToolPaletteFiles { get; set; } = true;
        public bool WillMigrateCUIFiles { get; set; } = true;

        protected bool m_bTranslateFilePath = true;   //enable /disable drive specific path translation


        internal static AdMigratorResources LocalResources = new AdMigratorResources();

        protected SettingsMigrator()
        {
        }

        // The value returned should be expanded and setup for the destination. Specifically there should be no ';' character in the entry 
        internal abstract object GetDefaultEntry(SettingsEntry Key, string DestRootKey);

        /// <summary>
        /// Expands the env variables based on the source product
        /// </summary>
        public string SourceExpand(string sVal)
        {

            // These helpers return null, not the input, when no env-var map is set.
            if (SrcProdInfo.EnvVars != null)
            {
                return SrcProdInfo.EnvVars.Expand(sVal);
            }

            return null;
        }

        public string SourceEncode(string sValue)
        {

            if (SrcProdInfo.EnvVars != null)
            {
                return SrcProdInfo.EnvVars.Encode(sValue);
            }

            return null;
        }

        public string TargetExpand(string sVal)
        {
            if (DestProdInfo.EnvVars != null)
            {
                return DestProdInfo.EnvVars.Expand(sVal);
            }

            return null;
        }

        public string TargetEncode(string sValue)
        {
            if (DestProdInfo.EnvVars != null)
            {
                return DestProdInfo.EnvVars.Encode(sValue);
            }

            return null;
        }

        /// <summary>
        /// Maps a source path to the destination by encoding it with the source variables and
        /// expanding it with the destination variables. It needs both EnvVars to be non-null when
        /// translation is enabled.
        /// </summary>
        public string TranslateFilePath(string srcPath)
        {
            if (!m_bTranslateFilePath)
            { 
                return srcPath;
            }

            if (srcPath == null)
                return null;

            string tmpPath = SrcProdInfo.EnvVars.Encode(srcPath);
            return DestProdInfo.EnvVars.Expand(tmpPath);
        }

        public abstract bool Migrate(ProductInfo srcInfo, ProductInfo destProd, string destRootKey, IFileLog logger);
    }
}
