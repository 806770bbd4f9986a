using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Mcp.Configuration;
using Autodesk.AutoCAD.Mcp;

namespace Autodesk.AutoCAD.Mcp.Http
{
    /// <summary>
    /// Handles file save requests using AutoCAD's native file save dialog
    /// </summary>
    /// <remarks>
    /// This class processes file_save requests from the HOST server and displays
    /// AutoCAD's native file save dialog, allowing users to navigate through their
    /// folders and save content as files anywhere on their system.
    /// <br/>
    /// The format list in the dialog is dynamically populated based on the MimeType parameter,
    /// ensuring users see relevant file type options (e.g., CSV, JSON, XML, Excel, PDF, etc.)
    /// instead of a generic list of all formats.
    /// </remarks>
    public static class FileSaveHandler
    {
        /// <summary>
        /// Saves content to a file using AutoCAD's native file save dialog
        /// </summary>
        /// <param name="suggestedFilename">The suggested filename</param>
        /// <param name="content">The file content to save</param>
        /// <param name="mimeType">MIME type describing the file format; used to populate the file format list in the dialog</param>
        /// <returns>Result indicating success or failure with file path or error message</returns>
        public static FileSaveResult SaveFile(string suggestedFilename, string content, string? mimeType = null)
        {
            try
            {
                // The save dialog needs an editor, so saving fails without an active drawing.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return new FileSaveResult
                    {
                        Success = false,
                        ErrorMessage = "No active document in AutoCAD."
                    };
                }

                var editor = doc.Editor;

                // Determine file filter based on suggested filename and MIME type
                var fileFilter = BuildFileFilter(suggestedFilename, mimeType);

                // Show the native file save dialog
                var selectedFilePath = ShowSaveDialog(editor, suggestedFilename, fileFilter);

                // A cancelled or failed prompt returns null and is reported as a user cancel;
                // nothing is written.
                if (string.IsNullOrEmpty(selectedFilePath))
                {
                    return new FileSaveResult
                    {
                        Success = false,
                        ErrorMessage = "Save operation cancelled by user."
                    };
                }

                // Write the file content
                File.WriteAllText(selectedFilePath, content, System.Text.Encoding.UTF8);

                return new FileSaveResult
                {
                    Success = true,
                    FilePath = selectedFilePath
                };
            }
            catch (Exception ex)
            {
                // IO failures such as access denied come back as a result instead of throwing to
                // the UI-thread caller.
                return new FileSaveResult
                {
                    Success = false,
                    ErrorMessage = $"Error saving file: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Shows the native AutoCAD file save dialog
        /// </summary>
        private static string? ShowSaveDialog(Editor editor, string suggestedFilename, string fileFilter)
        {
            var saveFileOptions = new PromptSaveFileOptions("Select file location:")
            {
                Filter = fileFilter,
                InitialFileName = suggestedFilename
            };

            var saveFileResult = editor.GetFileNameForSave(saveFileOptions);

            // Any status other than OK, including cancel, yields null.
            if (saveFileResult.Status == PromptStatus.OK)
            {
                return saveFileResult.StringResult;
            }

            return null;
        }

        /// <summary>
        /// Determines the appropriate file filter based on filename and MIME type
        /// </summary>
        private static string BuildFileFilter(string filename, string? mimeType)
        {
            // For example, "Report.CSV" gives "csv"; a name without an extension gives an empty
            // string.
            var extension = Path.GetExtension(filename).TrimStart('.').ToLower();

            // MIME type to filter mapping
            var mimeTypeMap = new System.Collections.Generic.Dictionary<string, string>
            {
                { "text/csv", "CSV files|*.csv|All files|*.*" },
                { "text/plain", "Text files|*.txt|All files|*.*" },
                { "application/json", "JSON files|*.json|All files|*.*" },
                { "application/xml", "XML files|*.xml|All files|*.*" },
                { "text/xml", "XML files|*.xml|All files|*.*" },
                { "application/pdf", "PDF files|*.pdf|All files|*.*" },
                { "application/vnd.ms-excel", "Excel files|*.xls|All files|*.*" },
                { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Excel files|*.xlsx|All files|*.*" }
            };

            // Use MIME type if provided and recognized
            if (!string.IsNullOrEmpty(mimeType) && mimeTypeMap.TryGetValue(mimeType, out var filterFromMime))
            {
                // The MIME type takes priority over the extension, so "data.txt" with
                // "application/json" offers JSON.
                return filterFromMime;
            }

            // Extension to filter mapping
            var extensionMap = new System.Collections.Generic.Dictionary<string, string>
            {
                { "csv", "CSV files|*.csv|All files|*.*" },
                { "txt", "Text files|*.txt|All files|*.*" },
                { "json", "JSON files|*.json|All files|*.*" },
                { "xml", "XML files|*.xml|All files|*.*" },
                { "pdf", "PDF files|*.pdf|All files|*.*" },
                { "xls", "Excel files|*.xls|All files|*.*" },
                { "xlsx", "Excel files|*.xlsx|All files|*.*" }
            };

            // Use extension if recognized
            if (!string.IsNullOrEmpty(extension) && extensionMap.TryGetValue(extension, out var filterFromExt))
            {
                return filterFromExt;
            }

            // Default filter
            return "All files|*.*";
        }
    }

    /// <summary>
    /// Represents the result of a file save operation
    /// </summary>
    public class FileSaveResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the file was saved successfully
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the full path where the file was saved (if successful)
        /// </summary>
        public string? FilePath { get; set; }

        /// <summary>
        /// Gets or sets the error message (if unsuccessful)
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
