/*
 * Declares the COM interface of a shell shortcut (.lnk) file, bound by GUID. Setting properties
 * and then calling Save writes the file, and Load reads one from a path.
 */
using System;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    #region COM-Wrapper IWshRuntimeLibrary.IWshShortcut, Class for working with .lnk files
    /// <summary>
    /// COM-Interface IWshRuntimeLibrary.IWshShortcut
    /// </summary>
    [ComImport] [Guid("f935dc23-1cf0-11d0-adb9-00c04fd58a0b")]
    public interface IWshShortcut
    {
#pragma warning disable CA1716
        /// <summary>
        /// Member order sets the COM vtable slots, so members must not be reordered.
        /// </summary>
        string FullName { get; }
#pragma warning restore CA1716
        string Arguments { get; set; } // PROPERTY
        string Description { get; set; } // PROPERTY
        string Hotkey { get; set; } // PROPERTY
        string IconLocation { get; set; } // PROPERTY
        /// <summary>
        /// Write-only, with no getter.
        /// </summary>
        string RelativePath { set; } // PROPERTY

        string TargetPath { get; set; } // PROPERTY
        int WindowStyle { get; set; } // PROPERTY
        string WorkingDirectory { get; set; } // PROPERTY
        void Load(string PathLink);  // METHOD
        void Save();  // METHOD
    }
    #endregion

}
