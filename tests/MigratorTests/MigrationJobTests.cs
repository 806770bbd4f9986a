/*
 * Runs the settings migration end to end against state that belongs to one test: a work folder
 * unique to the test instance, a source release created with true and a target release created
 * with false inside it, and a file logger writing under its logs folder. The static constructor
 * points the emulated machine registry at a folder beside the tests. The instance constructor
 * clears this folder's registry keys before the releases write theirs, and Dispose undoes all of
 * it. Each test drives one of Example's steps or the MySettingsMigrator, then checks registry
 * values, copied files and the XML or JSON left behind in the target.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Autodesk.AutoCAD.CustomMigrator;
using MigratorExample;
using Microsoft.Win32;
using Xunit;

namespace MigratorTests
{
    /// <summary>
    /// The jobs, run as the example runs them: a source and a target release in a fresh work
    /// folder (its own registry keys), the shipped rule file, the example's logger.
    /// </summary>
    public class MigrationJobTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form has 32 hex digits and no hyphens. xUnit builds one instance per
        /// test, so no two tests share files or the registry keys named after this folder.
        /// </summary>
        readonly string m_work = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work", Guid.NewGuid().ToString("N"));
        readonly string m_rules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migration.xml");
        readonly Release m_source;
        readonly Release m_target;
        readonly FileLog m_logger;

        /// <summary>
        /// A static constructor runs once, before the first instance is built, so the variable is
        /// already set when the instance constructor first touches the registry.
        /// </summary>
        static MigrationJobTests()
        {
            // Mono's emulated HKLM for this test run; each test's keys are named after its work folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine-registry"));
        }

        public MigrationJobTests()
        {
            // Clearing comes first so the releases created next start from no keys of their own.
            Example.ClearRegistry(m_work);
            m_source = Release.Create(m_work, "Source", "CAD Host 2025", true);
            m_target = Release.Create(m_work, "Target", "CAD Host 2026", false);
            m_logger = new FileLog(Path.Combine(m_work, "logs"));
        }

        /// <summary>
        /// The logger is closed before the recursive delete, because an open log file inside the
        /// folder could make Directory.Delete fail.
        /// </summary>
        public void Dispose()
        {
            m_logger.Dispose();
            Example.ClearRegistry(m_work);
            Directory.Delete(m_work, true);
        }

        static string Xml(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.SelectSingleNode(xpath).Value;
        }

        [Fact]
        public void RegistryProfilesAreMigratedWithPathsRewrittenAndFilesCopied()
        {
            Assert.True(Example.MigrateProfiles(m_rules, m_source, m_target, m_logger));

            Assert.Equal(m_target.Local + "Template", m_target.ProfileValue("TemplatePath"));
            // The semicolon-separated path list must end with the Custom folder under the work
            // folder, which lies outside both releases and is not rewritten.
            Assert.EndsWith(";" + Path.Combine(m_work, "Custom"), (string)m_target.ProfileValue("ACAD"));
            Assert.Equal("Drafting team", m_target.ProfileValue("UserLabel"));
            Assert.Equal(m_target.Roaming + @"Support\Profiles\Unnamed Profile.aws", m_target.ProfileValue("ProfileStorage"));
            // Assert.Equal here compares a boxed int, so the value must come back as an integer; a
            // string "5" would fail.
            using (RegistryKey variables = Registry.CurrentUser.OpenSubKey(m_target.RootKey + @"\Variables"))
                Assert.Equal(5, variables.GetValue("PICKBOX"));
            Assert.True(File.Exists(m_target.Roaming + @"Support\symbols.shx"));
            Assert.True(File.Exists(m_target.Local + @"Template\site.dwt"));
            // The plotter folder's name carries the target's product name, not the source's.
            Assert.True(File.Exists(m_target.Roaming + @"plotters\CAD Host 2026 Plotters\office.pc3"));

            // The target's default profile and its storage file were backed up first.
            using (RegistryKey backup = Registry.CurrentUser.OpenSubKey(m_target.RootKey + @"\Profiles\<<CAD Host 2026 Unnamed Profile>>\General"))
            {
                // The backup profile, named after the target product, still holds the target's own
                // template path and a storage file whose root Name is "Target", so it was saved
                // before the migrated values overwrote the default profile.
                Assert.Equal(m_target.Local + "Template", backup.GetValue("TemplatePath"));
                Assert.Equal("Target", Xml((string)backup.GetValue("ProfileStorage"), "/StorageRoot/@Name"));
            }
        }

        [Fact]
        public void MySettingsAreMigratedAndSupportFileTypesDetected()
        {
            // The profile migration registers the releases' folders, as the example runs it.
            Example.MigrateProfiles(m_rules, m_source, m_target, m_logger);
            // A variable that is a number stays a number.
            string source = MySettingsMigrator.GetMySettingsFile(m_source.Info);
            // Inserts a "Variables" object ahead of the "ProjectOnly" key by plain text
            // replacement; if the file had no "ProjectOnly" key, nothing would be inserted and the
            // check on PICKBOX would fail.
            File.WriteAllText(source, File.ReadAllText(source).Replace("\"ProjectOnly\"", "\"Variables\":{\"PICKBOX\":5},\"ProjectOnly\""));
            Assert.True(new MySettingsMigrator().Migrate(m_source.Info, m_target.Info, m_target.RootKey, m_logger));

            string migrated = MySettingsMigrator.GetMySettingsFile(m_target.Info);
            string json = File.ReadAllText(migrated);
            Assert.DoesNotContain(m_source.Folder, json);
            // The expected text has a space after the colon and no quotes, so the value must be
            // written back as a JSON number in indented output.
            Assert.Contains("\"PICKBOX\": 5", json);
            // JSON escapes each backslash, so a path like C:\a\ appears in the file as C:\\a\\.
            Assert.Contains(m_target.Local.Replace("\\", "\\\\") + "Template", json);
            Assert.True(File.Exists(m_target.Roaming + @"Support\symbols.shx"));

            var found = Example.DetectSupportFiles(migrated);
            Assert.True(found.HasShapeFiles && found.HasLineTypeFiles);
            Assert.False(found.HasPlotFiles || found.HasHatchPatternFiles);
        }

        [Fact]
        public void ProfileStorageIsMigratedElseTheShippedOneCopied()
        {
            Assert.True(Example.MigrateProfileStorage(m_logger, m_source, m_target));
            string storage = (string)m_target.ProfileValue("ProfileStorage");
            // Name, startup layout, tools and palette scheme must all carry the source's value
            // after migration.
            Assert.Equal("Source", Xml(storage, "/StorageRoot/@Name"));
            Assert.Equal("Source", Xml(storage, "/StorageRoot/AcApData/StartupInfo/@Layout"));
            Assert.Equal("Source", Xml(storage, "/StorageRoot/AcApData/ToolsInfo/@Tools"));
            Assert.Equal("Source", Xml(storage, "/StorageRoot/ToolPaletteScheme/@Scheme"));

            // A source without StartupInfo and ToolsInfo still has its name and palettes migrated.
            string source = (string)m_source.ProfileValue("ProfileStorage");
            var doc = new XmlDocument();
            doc.Load(source);
            foreach (XmlNode node in doc.SelectNodes("/StorageRoot/AcApData/StartupInfo | /StorageRoot/AcApData/ToolsInfo"))
                node.ParentNode.RemoveChild(node);
            doc.Save(source);
            Assert.True(Example.MigrateProfileStorage(m_logger, m_source, m_target));
            // storage still holds the target path read before the second run, so this relies on
            // that path staying the same.
            Assert.Equal("Source", Xml(storage, "/StorageRoot/@Name"));

            File.Delete(source);
            // With the source storage file deleted, the step still succeeds by falling back to a
            // file whose root Name is "Shipped".
            Assert.True(Example.MigrateProfileStorage(m_logger, m_source, m_target));
            Assert.Equal("Shipped", Xml(storage, "/StorageRoot/@Name"));
        }

        [Fact]
        public void PackageExportsAndImportsTheSettings()
        {
            // A My Settings number comes back a number.
            string source = MySettingsMigrator.GetMySettingsFile(m_source.Info);
            File.WriteAllText(source, File.ReadAllText(source).Replace("\"ProjectOnly\"", "\"Variables\":{\"PICKBOX\":7},\"ProjectOnly\""));
            ProductInfo package = Example.Export(m_rules, m_source, Path.Combine(m_work, "settings.zip"), m_logger);
            using (ZipArchive zip = ZipFile.OpenRead(package.zipInt.ZipFile))
                Assert.Contains(zip.Entries, e => e.Name == "custom.cuix");
            // Deleting the source folder before the import proves that the import draws only on
            // the package.
            Directory.Delete(m_source.Folder, true);

            Assert.True(Example.Import(m_rules, package, m_target, m_logger));
            Assert.Equal(m_target.Local + "Template", m_target.ProfileValue("TemplatePath"));
            // The fixed-profile MenuFile entry must point at the copy under the target's roaming
            // Support folder.
            Assert.Equal(m_target.Roaming + @"Support\custom.cuix", m_target.FixedValue("General Configuration", "MenuFile"));
            Assert.True(File.Exists(m_target.Roaming + @"Support\custom.cuix"));
            Assert.True(File.Exists(m_target.Local + @"Template\site.dwt"));
            string imported = File.ReadAllText(MySettingsMigrator.GetMySettingsFile(m_target.Info));
            Assert.Contains(m_target.Local.Replace("\\", "\\\\") + "Template", imported);
            Assert.Contains("\"PICKBOX\": 7", imported);
        }

        [Fact]
        public void AMenuFileNamedWithoutItsExtensionIsPackagedWithItsPartialMenus()
        {
            // MenuFile names the menu without its ".cuix" extension; the export must still resolve
            // it and add the partial menu file to the archive.
            using (RegistryKey config = Registry.CurrentUser.CreateSubKey(m_source.RootKey + @"\FixedProfile\General Configuration"))
                config.SetValue("MenuFile", m_source.Roaming + @"Support\custom");
            ProductInfo package = Example.Export(m_rules, m_source, Path.Combine(m_work, "settings.zip"), m_logger);
            using (ZipArchive zip = ZipFile.OpenRead(package.zipInt.ZipFile))
                Assert.Contains(zip.Entries, e => e.Name == "partial.cuix");
        }

        [Fact]
        public void UnreadableMySettingsFileIsLoggedAndReportedAsFailure()
        {
            File.WriteAllText(MySettingsMigrator.GetMySettingsFile(m_source.Info), "{ not json");
            // Invalid JSON must make Migrate return false instead of throwing, and the error must
            // reach the log file.
            Assert.False(new MySettingsMigrator().Migrate(m_source.Info, m_target.Info, m_target.RootKey, m_logger));
            Assert.Contains("Error migrating MySettings", File.ReadAllText(m_logger.LogFile));
        }
    }
}
