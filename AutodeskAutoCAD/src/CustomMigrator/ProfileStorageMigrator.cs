/*
 * Migrates a profile's XML storage file from a source product to a destination product, or seeds
 * the destination with the product's shipped copy. Migrate has ParseStorageFiles locate both files
 * through the registry and parse them. MigrationImpl then copies chosen sections from the source
 * document into the destination document, and only after that is the destination saved. Two option
 * flags, both true by default, choose which sections move. Failures are reported to the summary
 * log under the profile's name and returned as false.
 */
using System;
using System.Xml;
using DorbeNixTool.WinMigLib.Shared;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// ParseStorageFiles sets both parsers together, and every Migrate* step reads them, expecting
    /// both to be non-null.
    /// </summary>
    public class ProfileStorageMigrator : Logable
    {
        protected string SrcProdRegKey { get; set; }
        protected string DstProdRegKey { get; set; }
        protected string ProfileName { get; set; }

        protected ProfileStorageFileParser SrcParser { get; set; }
        protected ProfileStorageFileParser DstParser { get; set; }

        #region OPTIONS

        /// <summary>
        /// Properties and startup info move together under the first flag; palette schemes and
        /// tools info move under the second.
        /// </summary>
        public bool ShouldMigrateProperties { get; set; }
        public bool ShouldMigrateToolPaletteGroups { get; set; }

        #endregion
        public ProfileStorageMigrator(IFileLog logger,
            string srcRegRootKey,
            string dstRegRootKey,
            string profileName)
            : base(logger)
        {
            SrcProdRegKey = srcRegRootKey;
            DstProdRegKey = dstRegRootKey;
            ProfileName = profileName;
            ShouldMigrateProperties = true;
            ShouldMigrateToolPaletteGroups = true;
        }

        /// <summary>
        /// Copies the shipped storage file to the destination profile's storage path and records
        /// that path in the registry. Returns false, with a summary error, when the shipped file is
        /// missing or any step throws.
        /// </summary>
        public virtual bool CopyShippedProfileStorageFile()
        {
            try
            {
                string shippedProfileStorageFile = GetShippedProfileStorage();
                LogHelper.LogMessage("Shipped AWS: {0}", shippedProfileStorageFile);
                if (!MigUtil.Verify(System.IO.File.Exists(shippedProfileStorageFile)))
                {
                    LogHelper.LogMessage("Shipped AWS doesn't exist: {0}.\n Copy shipped profile storage file aborted.",
                        shippedProfileStorageFile);
                    string errStr = string.Format(SettingsMigrator.LocalResources.GetString("LOG_AWS_COPY_SHIPPEDAWS"),
                        shippedProfileStorageFile);
                    SummaryReportLogUtil.LogData.AddProfileXMLElement(ProfileName, SummaryReportLogSection.ProfileStorage,
                        LogOperation.Message, SummaryReportLogCategory.Error, errStr);
                    return false;
                }

                string newProfileStorageFile = ProfileUtil.GetProfileStorageFile(DstProdRegKey, ProfileName);
                CachedFileCopier.Copy(shippedProfileStorageFile, newProfileStorageFile, true, true);
                ProfileUtil.SetProfileStorageFileToRegistry(DstProdRegKey, ProfileName, newProfileStorageFile);
                LogHelper.LogMessage("Shipped AWS was copied to target location: {0}.\n The location of profile is written to the registry.",
                    newProfileStorageFile);
                return true;
            }
            catch (Exception ex)
            {
                SummaryReportLogUtil.LogData.AddProfileXMLElement(ProfileName, SummaryReportLogSection.ProfileStorage,
                    LogOperation.Message, SummaryReportLogCategory.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A subclass can override this to supply another shipped file; by default the destination
        /// product key locates it.
        /// </summary>
        protected virtual string GetShippedProfileStorage()
        {
            return ProfileUtil.GetShippedProfileStorageFile(DstProdRegKey);
        }

        /// <summary>
        /// Save runs only after MigrationImpl finishes, so an exception in parsing or in any
        /// section step skips it and is logged as a summary error; a missing source file returns
        /// false without a summary entry.
        /// </summary>
        public bool Migrate()
        {
            try
            {
                LogHelper.LogMessage("Start migrating profile storage file.");
                if (ParseStorageFiles())
                {
                    MigrationImpl();
                    DstParser.Save();
                    LogHelper.LogMessage("Migrating profile storage file completed.");
                    return true;
                }
                return false;

            }
            catch (Exception ex)
            {
                string errStr = string.Format("Exceptin occured in migrating profile storage file: " + ex.ToString());
                LogHelper.LogMessage(errStr);
                SummaryReportLogUtil.LogData.AddProfileXMLElement(ProfileName, SummaryReportLogSection.ProfileStorage,
                    LogOperation.Message, SummaryReportLogCategory.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If either parser is already assigned, nothing is read again and true is returned.
        /// Otherwise both paths come from the registry under the same profile name, and only the
        /// source file's existence is checked before both files are parsed.
        /// </summary>
        protected virtual bool ParseStorageFiles()
        {
            if ((SrcParser != null) || (DstParser != null))
                return true;
            string srcProfileStorageFile = ProfileUtil.GetProfileStorageFileFromRegistry(SrcProdRegKey, ProfileName);
            string dstProfileStorageFile = ProfileUtil.GetProfileStorageFileFromRegistry(DstProdRegKey, ProfileName);
            LogHelper.LogMessage("Source profile storage file: {0}", srcProfileStorageFile);
            LogHelper.LogMessage("Target profile storage file: {0}", dstProfileStorageFile);
            if (System.IO.File.Exists(srcProfileStorageFile))
            {
                LogHelper.LogMessage("Source profile storage file exists.");
                SrcParser = new ProfileStorageFileParser(srcProfileStorageFile);
                DstParser = new ProfileStorageFileParser(dstProfileStorageFile);
                SrcParser.Parse();
                DstParser.Parse();
                LogHelper.LogMessage("Source and target profile storage file successfully loaded.");
                SummaryReportLogUtil.LogData.AddProfileXMLElement(ProfileName, SummaryReportLogSection.ProfileStorage,
                    LogOperation.Message, SummaryReportLogCategory.FromPath, srcProfileStorageFile);
                SummaryReportLogUtil.LogData.AddProfileXMLElement(ProfileName, SummaryReportLogSection.ProfileStorage,
                    LogOperation.Message, SummaryReportLogCategory.ToPath, dstProfileStorageFile);
                return true;
            }
            else
            {
                LogHelper.LogMessage("Source profile doesn't exist. Profile storage file migration is aborted.");
                return false;
            }
        }

        /// <summary>
        /// Properties and startup info go first, then palette schemes and tools info, each pair
        /// only when its flag is set.
        /// </summary>
        protected virtual void MigrationImpl()
        {
            if (ShouldMigrateProperties)
            {
                MigrateProperties();
                MigrateStartUpInfo();
            }
            if (ShouldMigrateToolPaletteGroups)
            {
                MigratePaletteSchemes();
                MigrateToolsInfo();
            }
        }

        /// <summary>
        /// Overwrites the destination's profile name and description with the source's.
        /// </summary>
        protected virtual void MigrateProperties()
        {
            DstParser.ProfileName = SrcParser.ProfileName;
            DstParser.ProfileDescription = SrcParser.ProfileDescription;
            LogHelper.LogMessage("Properties are migrated.");
        }

        protected void MigrateStartUpInfo()
        {
            // If the source has no StartupInfo, nothing is migrated. ImportNode is needed
            // because a node from one XmlDocument cannot be inserted into another.
            XmlNode srcAcApDataNode = SrcParser.AcApDataSection;
            if (srcAcApDataNode != null)
            {
                XmlNode srcStartupInfoNode = srcAcApDataNode.SelectSingleNode("StartupInfo");
                XmlNode dstAcApDataNode = DstParser.GetAcApDataSection();
                // Nothing changes when the destination has no AcApData section; an existing
                // destination StartupInfo is replaced in place, otherwise the imported copy is
                // appended.
                if (dstAcApDataNode == null || srcStartupInfoNode == null)
                    return;
                XmlNode dstStartupInfoNode = dstAcApDataNode.SelectSingleNode("StartupInfo");
                if (dstStartupInfoNode == null)
                {
                    XmlNode newNode = DstParser.XmlDoc.ImportNode(srcStartupInfoNode, true);
                    dstAcApDataNode.AppendChild(newNode);
                }
                else
                    dstAcApDataNode.ReplaceChild(DstParser.XmlDoc.ImportNode(srcStartupInfoNode, true),
                        dstStartupInfoNode);
            }
            // Also logged when the source has no AcApData section, but not after the early return
            // above.
            LogHelper.LogMessage("Startup Info is migrated.");
        }

        /// <summary>
        /// Follows MigrateStartUpInfo for the ToolsInfo node: the imported copy belongs to the
        /// destination document and replaces the destination's ToolsInfo, or is appended when there
        /// is none.
        /// </summary>
        protected void MigrateToolsInfo()
        {
            XmlNode srcAcApDataNode = SrcParser.AcApDataSection;
            if (srcAcApDataNode != null)
            {
                XmlNode srcToolsInfoNode = srcAcApDataNode.SelectSingleNode("ToolsInfo");
                XmlNode dstAcApDataNode = DstParser.GetAcApDataSection();
                if (dstAcApDataNode == null || srcToolsInfoNode == null)
                    return;
                XmlNode dstToolsInfoNode = dstAcApDataNode.SelectSingleNode("ToolsInfo");
                if (dstToolsInfoNode == null)
                {
                    XmlNode newNode = DstParser.XmlDoc.ImportNode(srcToolsInfoNode, true);
                    dstAcApDataNode.AppendChild(newNode);
                }
                else
                    dstAcApDataNode.ReplaceChild(DstParser.XmlDoc.ImportNode(srcToolsInfoNode, true),
                        dstToolsInfoNode);
            }
            LogHelper.LogMessage("Tools Info are migrated.");
        }

        /// <summary>
        /// Works on the StorageRoot sections rather than AcApData and needs both to be present. The
        /// two scheme nodes are handled independently, so a source with only one of them updates
        /// only that one and leaves the other destination scheme as it was.
        /// </summary>
        protected void MigratePaletteSchemes()
        {
            XmlNode srcStorageRootNode = SrcParser.StorageRootSection;
            XmlNode dstStorageRootNode = DstParser.StorageRootSection;
            if (srcStorageRootNode != null && dstStorageRootNode != null)
            {
                XmlNode srcToolPaletteSchemeNode = srcStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                if (srcToolPaletteSchemeNode != null)
                {
                    XmlNode importedToolPaletteSchemeNode = DstParser.XmlDoc.ImportNode(srcToolPaletteSchemeNode, true);
                    XmlNode dstToolPaletteSchemeNode = dstStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                    if (dstToolPaletteSchemeNode == null)
                        dstStorageRootNode.AppendChild(importedToolPaletteSchemeNode);
                    else
                        dstStorageRootNode.ReplaceChild(importedToolPaletteSchemeNode,
                            dstToolPaletteSchemeNode);
                }
                XmlNode srcAuthorPaletteSchemeNode = srcStorageRootNode.SelectSingleNode("AuthorPaletteScheme");
                if (srcAuthorPaletteSchemeNode != null)
                {
                    XmlNode importedAuthorPaletteSchemeNode = DstParser.XmlDoc.ImportNode(srcAuthorPaletteSchemeNode, true);
                    XmlNode dstAuthorPaletteSchemeNode = dstStorageRootNode.SelectSingleNode("AuthorPaletteScheme");
                    if (dstAuthorPaletteSchemeNode == null)
                        dstStorageRootNode.AppendChild(importedAuthorPaletteSchemeNode);
                    else
                        dstStorageRootNode.ReplaceChild(importedAuthorPaletteSchemeNode,
                            dstAuthorPaletteSchemeNode);
                }
            }
            LogHelper.LogMessage("Tool Palette and Author Palette Schemes are migrated.");
        }
    }
}
