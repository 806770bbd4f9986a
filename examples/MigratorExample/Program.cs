// Plays the migration program that calls the settings migrator library: it sets up a source and
// a target release of the CAD host in the emulated registry and on disk, runs the migrators with
// a logger that writes the log and the summary report, and prints where they are.
// Usage: mono MigratorExample.exe [work folder]
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.CustomMigrator;
using Microsoft.Win32;

namespace MigratorExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument the work folder is migration-example under the current
            // directory. It is deleted recursively so each run starts from an empty folder.
            string work = Path.GetFullPath(args.Length > 0 ? args[0] : "migration-example");
            if (Directory.Exists(work))
                Directory.Delete(work, true);
            Example.UseRegistryIn(work);
            // The rules file is expected next to the executable, not in the work folder.
            string rules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migration.xml");

            // Only the source gets user settings. The target starts with the bare profile, so the
            // values printed below show what migration added.
            Release source = Release.Create(work, "Source", "CAD Host 2025", true);
            Release target = Release.Create(work, "Target", "CAD Host 2026", false);
            // Disposal at the end of this block is what saves the XML log. The summary is written
            // earlier, inside the block.
            using (var logger = new FileLog(Path.Combine(work, "logs")))
            {
                // The registry profiles, the profile storage file and My Settings.
                Console.WriteLine("Profiles migrated: " + Example.MigrateProfiles(rules, source, target, logger));
                Console.WriteLine("Profile storage migrated: " + Example.MigrateProfileStorage(logger, source, target));
                Console.WriteLine("My Settings migrated: " + new MySettingsMigrator().Migrate(source.Info, target.Info, target.RootKey, logger));
                // Detection runs on the target's My Settings file, so it reports what the
                // migration brought over.
                var detections = Example.DetectSupportFiles(MySettingsMigrator.GetMySettingsFile(target.Info));
                Console.WriteLine("Support files found: plot {0}, template {1}, linetype {2}, shape {3}, hatch {4}",
                    detections.HasPlotFiles, detections.HasTemplateFiles, detections.HasLineTypeFiles, detections.HasShapeFiles, detections.HasHatchPatternFiles);
                // ProfileValue returns null when the key is missing, and the line then prints
                // nothing after the label.
                Console.WriteLine("Target ACAD path: " + target.ProfileValue("ACAD"));
                Console.WriteLine("Target TemplatePath: " + target.ProfileValue("TemplatePath"));

                // The package route: export into a migration package, then import into another release.
                Release imported = Release.Create(work, "Imported", "CAD Host 2026", false);
                // The exported package is then used as the source of a fresh release.
                ProductInfo package = Example.Export(rules, source, Path.Combine(work, "Package", "settings.zip"), logger);
                Console.WriteLine("Package: " + package.zipInt.ZipFile + ", " + package.dataFile.RegNodes.Count + " keys");
                Console.WriteLine("Package imported: " + Example.Import(rules, package, imported, logger));
                Console.WriteLine("Imported menu file: " + imported.FixedValue("General Configuration", "MenuFile"));

                // An error path: an unreadable My Settings file is logged and reported as false.
                Release broken = Release.Create(work, "Broken", "CAD Host 2025", true);
                // Overwrites the valid My Settings file that Create wrote, so this migration reads
                // invalid JSON.
                File.WriteAllText(MySettingsMigrator.GetMySettingsFile(broken.Info), "{ not json");
                Console.WriteLine("Unreadable My Settings migrated: " + new MySettingsMigrator().Migrate(broken.Info, target.Info, target.RootKey, logger));

                logger.WriteSummaryReport();
                // m_bErrors is a static flag, so it reflects every migration above, including the
                // broken one.
                Console.WriteLine("Errors flagged: " + Migrator.m_bErrors);
                Console.WriteLine("Log: " + logger.LogFile);
                Console.WriteLine("XML log: " + logger.XmlLogFile);
                Console.WriteLine("Summary report: " + logger.SummaryFile);
            }
            // The exit code is 0 whatever the migrations returned.
            return 0;
        }
    }

    /// <summary>
    /// The caller's steps, shared with the tests.
    /// </summary>
    public static class Example
    {
        // Mono keeps its emulated HKLM under $MONO_REGISTRY_PATH, read at the first registry use:
        // point it at the work folder. HKCU stays under $HOME/.mono/registry. The releases' keys
        // are named after the work folder and removed first.
        public static void UseRegistryIn(string work)
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(work, "machine-registry"));
            // Clears keys left by an earlier run with the same work folder name.
            ClearRegistry(work);
        }

        public static void ClearRegistry(string work)
        {
            // The false argument makes a missing key no error, as on the first run.
            Registry.CurrentUser.DeleteSubKeyTree(Release.KeyPrefix(work), false);
            Registry.LocalMachine.DeleteSubKeyTree(Release.KeyPrefix(work), false);
        }

        public static bool MigrateProfiles(string rules, Release source, Release target, IFileLog logger)
        {
            return new ProfileMigrator(rules).Migrate(source.Info, target.Info, target.RootKey, logger);
        }

        // Migrates the default profile's storage file, or copies the shipped one when the source has none.
        public static bool MigrateProfileStorage(IFileLog logger, Release source, Release target)
        {
            var migrator = new ProfileStorageMigrator(logger, source.RootKey, target.RootKey, Release.DefaultProfile);
            // The shipped file is copied only when Migrate returns false, because ||
            // short-circuits.
            return migrator.Migrate() || migrator.CopyShippedProfileStorageFile();
        }

        public static MySettingsSupportFileDetector.Detection DetectSupportFiles(string mySettingsFile)
        {
            var detector = new MySettingsSupportFileDetector();
            // The walker reads the file and feeds each entry to the detector, whose Detections
            // hold the result.
            new MySettingsWalker(detector).Walk(mySettingsFile);
            return detector.Detections;
        }

        // The package is a ProductInfo of type Machine for the source's root key: its data file
        // and zip receive the settings and files, its EnvVars the source's folders.
        public static ProductInfo Export(string rules, Release source, string zipFile, IFileLog logger)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipFile));
            var package = new ProductInfo
            {
                m_migrationType = ProductInfo.MigrationType.Machine,
                m_regRootKey = source.RootKey,
                m_product = "Package",
                m_productName = source.Info.m_productName,
                m_version = source.Info.m_version,
                isAcad = true,
                zipInt = new ZipInterface(zipFile),
            };
            // Writing into the package uses the source's own root key as the target key.
            new ProfileMigrator(rules).Migrate(source.Info, package, source.RootKey, logger);
            new MySettingsMigrator().Migrate(source.Info, package, source.RootKey, logger);
            return package;
        }

        public static bool Import(string rules, ProductInfo package, Release target, IFileLog logger)
        {
            // && short-circuits, so My Settings is not imported when the profile import returns
            // false.
            return new ProfileMigrator(rules).Migrate(package, target.Info, target.RootKey, logger)
                && new MySettingsMigrator().Migrate(package, target.Info, target.RootKey, logger);
        }
    }

    /// <summary>
    /// A release of the CAD host set up in the emulated registry and on disk, with its folders
    /// (Install, Roaming, Local, AllUsers) under work\name. A source release also has user
    /// settings: support, template and plotter files, a menu file, a profile storage file and My
    /// Settings.
    /// </summary>
    public class Release
    {
        public const string DefaultProfile = "<<Unnamed Profile>>";
        public string RootKey { get; private set; }
        public string Folder { get; private set; }
        public string Roaming => Folder + "/Roaming\\";
        public string Local => Folder + "/Local\\";
        public string Install => Folder + "/Install\\";
        public ProductInfo Info { get; private set; }

        public static string KeyPrefix(string work)
        {
            // Only the last segment of the work path is used: /tmp/migration-example gives
            // Software\CADHost\migration-example.
            return @"Software\CADHost\" + Path.GetFileName(work);
        }

        public static Release Create(string work, string name, string productName, bool withUserSettings)
        {
            // For the source this gives Software\CADHost\migration-example\Source\HOST-0001:409.
            var r = new Release { RootKey = KeyPrefix(work) + @"\" + name + @"\HOST-0001:409", Folder = Path.Combine(work, name) };
            r.Info = new ProductInfo { m_regRootKey = r.RootKey, m_product = "HOST", m_productName = productName, m_version = "Xenon", isAcad = true };
            string custom = Path.Combine(work, "Custom");
            // "../Custom" resolves to work/Custom, one folder shared by every release.
            foreach (string dir in new[] { "Install/Support", "AllUsers", "Roaming/Support/Profiles", "Roaming/Plotters", "Local/Template", "../Custom" })
                Directory.CreateDirectory(Path.Combine(r.Folder, dir));

            // The machine key holds the product name and install and AllUsers folders. The user
            // key below holds the roaming and local roots.
            using (RegistryKey hklm = Registry.LocalMachine.CreateSubKey(r.RootKey))
            {
                hklm.SetValue("ProductName", productName);
                hklm.SetValue("InstallFolder", r.Install);
                hklm.SetValue("AllUsersRootFolder", r.Folder + "/AllUsers\\");
            }
            using (RegistryKey hkcu = Registry.CurrentUser.CreateSubKey(r.RootKey))
            {
                hkcu.SetValue("RoamableRootFolder", r.Roaming);
                hkcu.SetValue("LocalRootFolder", r.Local);
            }
            using (RegistryKey profiles = Registry.CurrentUser.CreateSubKey(r.RootKey + @"\Profiles"))
                profiles.SetValue("", DefaultProfile);
            string storage = r.Roaming + @"Support\Profiles\Unnamed Profile.aws";
            using (RegistryKey general = Registry.CurrentUser.CreateSubKey(r.RootKey + @"\Profiles\" + DefaultProfile + @"\General"))
            {
                general.SetValue("ProfileStorage", storage);
                // Only releases with user settings add the shared Custom folder to the search
                // path, so the target's ACAD value starts as Roaming\Support alone.
                general.SetValue("ACAD", r.Roaming + "Support" + (withUserSettings ? ";" + custom : ""));
                general.SetValue("TemplatePath", r.Local + "Template");
                general.SetValue("PrinterConfigDir", r.Roaming + "Plotters");
                if (withUserSettings)
                    general.SetValue("UserLabel", "Drafting team");
            }
            // The release name is written into every attribute, so the migrated storage file shows
            // which release it came from.
            File.WriteAllText(storage, "<StorageRoot Name='" + name + "' Description='" + name + " layout'><AcApData><StartupInfo Layout='" + name + "'/><ToolsInfo Tools='" + name + "'/></AcApData><ToolPaletteScheme Scheme='" + name + "'/></StorageRoot>");
            // Every release also gets a shipped profile storage file in its install Support
            // folder.
            File.WriteAllText(r.Install + @"Support\Profile.aws", "<StorageRoot Name='Shipped'><AcApData/></StorageRoot>");
            // Releases without user settings stop here, with no variables, menu file, support
            // files or My Settings.
            if (!withUserSettings)
                return r;

            // PICKBOX is stored as a DWORD, not a string.
            using (RegistryKey variables = Registry.CurrentUser.CreateSubKey(r.RootKey + @"\Variables"))
                variables.SetValue("PICKBOX", 5, RegistryValueKind.DWord);
            using (RegistryKey config = Registry.CurrentUser.CreateSubKey(r.RootKey + @"\FixedProfile\General Configuration"))
                config.SetValue("MenuFile", r.Roaming + @"Support\custom.cuix");
            File.WriteAllText(r.Roaming + @"Support\custom.cuix", "<Menu><PartialCuiFile>partial.cuix</PartialCuiFile></Menu>");
            File.WriteAllText(Path.Combine(custom, "partial.cuix"), "<Menu/>");
            File.WriteAllText(Path.Combine(custom, "dashes.lin"), "*DASHED");
            File.WriteAllText(r.Roaming + @"Support\symbols.shx", "shape");
            File.WriteAllText(r.Roaming + @"Support\bigfont.ini", "[fonts]");
            File.WriteAllText(r.Local + @"Template\site.dwt", "template");
            File.WriteAllText(r.Roaming + @"Plotters\office.pc3", "plotter");
            // The template path, the partial menu and the support folders each list absolute paths
            // through Folders.
            var mySettings = new JsonObject
            {
                ["ProjectConfiguration"] = new JsonObject
                {
                    ["General"] = new JsonObject { ["TemplatePath"] = Folders(r.Local + "Template") },
                    ["ProjectOnly"] = new JsonObject { ["PartialCUIs"] = new JsonArray(Folders(Path.Combine(custom, "partial.cuix"))) },
                },
                ["supportFileFolders"] = new JsonArray(Folders(r.Roaming + "Support", custom)),
            };
            File.WriteAllText(MySettingsMigrator.GetMySettingsFile(r.Info), mySettings.ToJsonString());
            return r;
        }

        static JsonObject Folders(params string[] paths)
        {
            // For example, Folders("a", "b") gives items [{absolutePath: a}, {absolutePath: b}]
            // with providerName Local.
            return new JsonObject
            {
                ["items"] = new JsonArray(paths.Select(p => (JsonNode)new JsonObject { ["absolutePath"] = p }).ToArray()),
                ["providerName"] = "Local",
            };
        }

        public object ProfileValue(string name)
        {
            // A missing key gives null instead of throwing: the using statement accepts null, and
            // ?. skips GetValue.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootKey + @"\Profiles\" + DefaultProfile + @"\General"))
                return key?.GetValue(name);
        }

        public object FixedValue(string key, string name)
        {
            // As with ProfileValue, this returns null when the FixedProfile key is missing.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RootKey + @"\FixedProfile\" + key))
                return k?.GetValue(name);
        }
    }
}
