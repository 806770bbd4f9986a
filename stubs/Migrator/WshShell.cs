// Stand-in for the Windows Script Host shell COM object (IWshRuntimeLibrary.WshShell), which Mono
// does not have. CreateShortcut returns a shortcut whose fields are read from the file when it
// exists and written to it, one "Name=value" line each, by Save.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            WshShortcut shortcut = new WshShortcut(pathLink);
            if (File.Exists(pathLink))
                shortcut.Load(pathLink);
            return shortcut;
        }
    }

    public class WshShortcut : IWshShortcut
    {
        Dictionary<string, string> m_fields = new Dictionary<string, string>();

        public WshShortcut(string pathLink)
        {
            FullName = pathLink;
        }

        string Field(string name) { return m_fields.TryGetValue(name, out string value) ? value : ""; }

        public string FullName { get; private set; }
        public string Arguments { get { return Field("Arguments"); } set { m_fields["Arguments"] = value; } }
        public string Description { get { return Field("Description"); } set { m_fields["Description"] = value; } }
        public string Hotkey { get { return Field("Hotkey"); } set { m_fields["Hotkey"] = value; } }
        public string IconLocation { get { return Field("IconLocation"); } set { m_fields["IconLocation"] = value; } }
        public string RelativePath { set { m_fields["RelativePath"] = value; } }
        public string TargetPath { get { return Field("TargetPath"); } set { m_fields["TargetPath"] = value; } }
        public int WindowStyle { get { return int.TryParse(Field("WindowStyle"), out int style) ? style : 1; } set { m_fields["WindowStyle"] = value.ToString(); } }
        public string WorkingDirectory { get { return Field("WorkingDirectory"); } set { m_fields["WorkingDirectory"] = value; } }

        public void Load(string PathLink)
        {
            FullName = PathLink;
            // The real WshShell shortcut reads and writes binary .lnk files. This stub parses text
            // lines instead: a line without '=' is dropped, and a repeated name makes ToDictionary
            // throw.
            m_fields = File.ReadAllLines(PathLink).Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);
        }

        public void Save()
        {
            File.WriteAllLines(FullName, m_fields.Select(field => field.Key + "=" + field.Value));
        }
    }
}
