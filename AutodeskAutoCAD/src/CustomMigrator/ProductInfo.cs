using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// One side of a migration: an installed release (Registry) or a migration package (Machine).
    /// The caller fills the fields; the migrators add the folder variables to EnvVars.
    /// </summary>
    public class ProductInfo
    {
        public enum MigrationType { Registry, Machine }

        public MigrationType m_migrationType = MigrationType.Registry;
        public string m_regRootKey;     // the product's key, the same path under HKLM and HKCU
        public string m_product;
        public string m_version;        // the release name, one of Releases below
        public string m_productName;
        public bool isLT;
        public bool isAcad;

        public EnvVars EnvVars = new EnvVars();
        public DataFile dataFile = new DataFile();   // the package's settings (Machine)
        public ZipInterface zipInt;                  // the package's files (Machine)

        // Oldest first. The comments beside the checks tie RedDeer, PostRio, Gator, Jaws and Omega
        // to the 2004, 2007, 2010, 2013 and 2018 drawing formats; Xenon brought the JSON My
        // Settings file and comes last. Spago, Ironman and Hammer are not placed by the comments:
        // they are put between Omega and Xenon. An unknown release counts as the newest.
        static readonly string[] Releases = { "RedDeer", "PostRio", "Gator", "Jaws", "Omega", "Spago", "Ironman", "Hammer", "Xenon" };

        bool IsBefore(string release)
        {
            int index = Array.FindIndex(Releases, r => StringUtil.EqualsIgnoreCase(r, m_version));
            return index >= 0 && index < Array.IndexOf(Releases, release);
        }

        public bool IsBeforeRedDeer() { return IsBefore("RedDeer"); }
        public bool IsBeforePostRio() { return IsBefore("PostRio"); }
        public bool IsBeforeGator() { return IsBefore("Gator"); }
        public bool IsBeforeJaws() { return IsBefore("Jaws"); }
        public bool IsBeforeOmega() { return IsBefore("Omega"); }
        public bool IsBeforeSpago() { return IsBefore("Spago"); }
        public bool IsBeforeIronman() { return IsBefore("Ironman"); }
        public bool IsBeforeHammer() { return IsBefore("Hammer"); }
        public bool IsBeforeXenon() { return IsBefore("Xenon"); }

        // The package's entry for a registry key, or null when the package has none.
        public SettingsEntry GetRegEntryFromFile(string keyPath)
        {
            return dataFile.RegNodes.FirstOrDefault(e => StringUtil.EqualsIgnoreCase(e.NodeName, keyPath));
        }
    }

    /// <summary>
    /// Folder variables: Expand turns %Name% into the folder, Encode turns a folder back into
    /// %Name%, the longest folder first. Names and folders compare ignoring case.
    /// </summary>
    public class EnvVars
    {
        readonly Dictionary<string, string> m_vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, string value, bool overwrite)
        {
            if (overwrite || !m_vars.ContainsKey(name))
                m_vars[name] = value;
        }

        public string Expand(string value)
        {
            if (value == null)
                return null;
            foreach (var v in m_vars)
                value = Regex.Replace(value, Regex.Escape("%" + v.Key + "%"), (v.Value ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            return value;
        }

        public string Encode(string value)
        {
            if (value == null)
                return null;
            foreach (var v in m_vars.Where(v => !string.IsNullOrEmpty(v.Value)).OrderByDescending(v => v.Value.Length))
                value = Regex.Replace(value, Regex.Escape(v.Value), "%" + v.Key + "%", RegexOptions.IgnoreCase);
            return value;
        }
    }

    /// <summary>
    /// The settings a package carries: the registry keys with their values and files, the My
    /// Settings values with their files, and the packed My Settings file.
    /// </summary>
    public class DataFile
    {
        public string MySettingsFile { get; set; }
        public List<SettingsEntry> RegNodes { get; } = new List<SettingsEntry>();
        public RegValuePairCollection MySettingsNodes { get; } = new RegValuePairCollection();
    }
}
