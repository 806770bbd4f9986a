/*
 * Shared helpers for the migrators: case-insensitive lookups in a StringCollection, a file copier
 * that remembers the copies made in this process, a workspace name check and access to the
 * resource strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public static class StringCollectionUtil
    {
        /// <summary>
        /// Linear scan that returns the index of the first case-insensitive match, or -1 when none
        /// matches.
        /// </summary>
        public static int IgnoreCaseIndex(StringCollection sc, string s)
        {
            for (int i = 0; i < sc.Count; i++)
            {
                if (StringUtil.EqualsIgnoreCase(sc[i], s))
                    return i;
            }
            return -1;
        }

        public static bool Contains(StringCollection sc, string s, bool ignoreCase)
        {
            // With ignoreCase false this uses StringCollection.Contains, which compares exactly.
            return ignoreCase ? IgnoreCaseIndex(sc, s) >= 0 : sc.Contains(s);
        }

        public static void AddRangeUnique(StringCollection sc, string[] values)
        {
            foreach (string s in values)
            {
                // Each added value joins sc, so duplicates inside values are dropped too. Example:
                // {"a","A","b"} added to an empty collection leaves {"a","b"}.
                if (!Contains(sc, s, true))
                    sc.Add(s);
            }
        }

        public static string[] ToStringArray(StringCollection sc)
        {
            string[] array = new string[sc.Count];
            sc.CopyTo(array, 0);
            return array;
        }
    }

    /// <summary>
    /// Copies files, each source to each destination once a run: a copy already made, or one onto
    /// the file itself, is skipped.
    /// </summary>
    public static class CachedFileCopier
    {
        /// <summary>
        /// Keys are "source|destination" as passed, compared ignoring case. The set lasts as long
        /// as the process.
        /// </summary>
        static readonly HashSet<string> s_copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Copy(string source, string destination, bool overwrite)
        {
            // Comparing full paths catches the same file written two ways, such as relative
            // against absolute.
            if (StringUtil.EqualsIgnoreCase(Path.GetFullPath(source), Path.GetFullPath(destination)) || s_copied.Contains(source + "|" + destination))
                return;
            File.Copy(source, destination, overwrite);
            // The pair is recorded only after File.Copy succeeds, so a failed copy is tried again
            // on the next call.
            s_copied.Add(source + "|" + destination);
        }

        public static void Copy(string source, string destination, bool overwrite, bool createFolder)
        {
            if (createFolder)
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
            Copy(source, destination, overwrite);
        }
    }

    public static class SpecialHandleUtil
    {
        public const string Workspace2DNameAfterIronman = "Drafting & Annotation";

        public static bool Is2DWorkspace(string workspaceName)
        {
            return StringUtil.EqualsIgnoreCase(workspaceName, "2D Drafting & Annotation");
        }
    }

    /// <summary>
    /// The texts of the log and the summary report, from AdMigratorResources.resx.
    /// </summary>
    public class AdMigratorResources
    {
        static readonly System.Resources.ResourceManager s_resources =
            new System.Resources.ResourceManager("Autodesk.AutoCAD.CustomMigrator.AdMigratorResources", typeof(AdMigratorResources).Assembly);

        public string GetString(string key)
        {
            // ResourceManager looks the key up for the current UI culture and returns null for an
            // unknown key.
            return s_resources.GetString(key);
        }
    }
}
