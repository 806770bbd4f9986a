using System;
using System.IO;
using System.Text.Json;

using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Mcp.Configuration
{
    /// <summary>
    /// Manages MCP tools configuration loading and access
    /// </summary>
    public static class McpConfigurationManager
    {
        private static McpToolsConfiguration? _configuration = null;
        private static readonly object _lock = new object();

        /// <summary>
        /// Gets the current configuration, loading it if necessary
        /// </summary>
        /// <returns>The current configuration</returns>
        public static McpToolsConfiguration GetConfiguration()
        {
            // The unlocked null check skips the lock once loaded; the ??= inside the lock makes
            // sure only one caller runs LoadConfiguration when several arrive while it is still
            // null.
            if (_configuration == null)
            {
                lock (_lock)
                {
                    _configuration ??= LoadConfiguration();
                }
            }
            // ReloadConfiguration can set the field back to null between the check and this read,
            // so callers should not assume a second call returns the same instance.
            return _configuration;
        }

        /// <summary>
        /// Sets a custom configuration
        /// </summary>
        /// <param name="configuration">The configuration to use</param>
        public static void SetConfiguration(McpToolsConfiguration configuration)
        {
            lock (_lock)
            {
                _configuration = configuration;
            }
        }

        /// <summary>
        /// Saves the current configuration to the default location
        /// </summary>
        public static bool SaveCurrentConfiguration()
        {
            var configPath = GetConfigurationPath();
            // With no valid configured path there is nowhere to save, so nothing is written and
            // false is returned.
            if (string.IsNullOrEmpty(configPath))
                return false;
                
            var config = GetConfiguration();
            return config.SaveToFile(configPath);
        }

        /// <summary>
        /// Imports configuration from a file
        /// </summary>
        /// <param name="filePath">Path to the configuration file</param>
        /// <returns>True if configuration was imported successfully</returns>
        public static bool ImportConfiguration(string filePath)
        {
            // The imported configuration replaces the cached one in memory only; it is not saved
            // back to the configured path.
            var config = McpToolsConfiguration.LoadFromFile(filePath);
            if (config != null)
            {
                SetConfiguration(config);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads configuration from the file system or returns default
        /// </summary>
        /// <returns>The loaded configuration or default if file not found/invalid</returns>
        private static McpToolsConfiguration LoadConfiguration()
        {
            try
            {
                var configPath = GetConfigurationPath();
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
                {
                    // An unset variable, a rejected path and a missing file all give the defaults,
                    // so a typo in the path fails silently.
                    return McpToolsConfiguration.Default;
                }

                var jsonContent = File.ReadAllText(configPath);
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                var root = JsonSerializer.Deserialize<McpToolsConfigurationRoot>(jsonContent, options);

                // A file that parses but lacks the tools section, or holds JSON null, yields the
                // defaults rather than a null configuration.
                return root?.ToolsConfiguration ?? McpToolsConfiguration.Default;
            }
            catch (Exception)
            {
                // If there's any error loading/parsing the config file, return default
                return McpToolsConfiguration.Default;
            }
        }

        /// <summary>
        /// Gets the path to the configuration file
        /// </summary>
        /// <returns>The configuration file path</returns>
        public static string GetConfigurationPath()
        {
            try
            {
                var configFile = Environment.GetEnvironmentVariable("ACMCP_TOOLS_CONFIG_FILE");
                if (!string.IsNullOrEmpty(configFile))
                {
                    // Validate the file path for security
                    if (IsValidFilePath(configFile))
                    {
                        return configFile;
                    }
                    // A set but rejected path gives the same empty result as an unset variable, so
                    // callers cannot tell the two apart.
                    return string.Empty;
                }
            } catch (Exception) { }

            // Empty by default
            return string.Empty;
        }

        /// <summary>
        /// Validates a file path for security concerns
        /// </summary>
        /// <param name="path">The file path to validate</param>
        /// <returns>True if the path is valid and safe</returns>
        private static bool IsValidFilePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                // Check for invalid characters
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    return false;

                // Path.GetDirectoryName returns null for a root such as "C:\", and the null check
                // below skips the full-path test in that case.
                var directory = Path.GetDirectoryName(path);
                // Check for invalid filename characters
                var filename = Path.GetFileName(path);
                if (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;

                // Check if it's an absolute path
                if (!Path.IsPathRooted(path))
                    return false;

                // Ensure the directory part resolves to a full path
                if (!string.IsNullOrEmpty(directory))
                {
                    // The result is discarded; the call only serves to throw on a malformed
                    // directory, which the catch turns into false.
                    var fullDirPath = Path.GetFullPath(directory);
                    // This will throw if the path is invalid
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a tool type represents an experimental feature based on its namespace
        /// </summary>
        /// <param name="toolType">The tool type to check</param>
        /// <returns>True if the tool is from an Experimental namespace</returns>
        public static bool IsExperimentalTool(Type toolType)
        {
            // This is a substring test on the whole namespace, so "Foo.ExperimentalBar" counts as
            // experimental too; a type with no namespace never does.
            return toolType.Namespace?.Contains("Experimental", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Checks if a tool should be enabled based on configuration and experimental feature settings
        /// </summary>
        /// <param name="toolType">The tool type to check</param>
        /// <returns>True if the tool should be enabled</returns>
        public static bool IsToolEnabled(Type toolType)
        {
            var config = GetConfiguration();
            
            // Check if it's an experimental tool
            if (IsExperimentalTool(toolType) && !config.EnableExperimentalFeatures)
            {
                return false;
            }
            
            var toolName = toolType.Name;
            
            // Check if explicitly disabled
            if (Array.Exists(config.DisabledTools, t => 
                string.Equals(t, toolName, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            
            // If enable all by default, tool is enabled
            if (config.EnableAllToolsByDefault)
            {
                return true;
            }
            
            // Check if explicitly enabled
            return Array.Exists(config.EnabledTools, t => 
                string.Equals(t, toolName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Force reload configuration from file system
        /// </summary>
        public static void ReloadConfiguration()
        {
            lock (_lock)
            {
                // Clearing the field defers the reload: the file is read again only on the next
                // GetConfiguration, and any configuration set through SetConfiguration or
                // ImportConfiguration is dropped.
                _configuration = null;
            }
        }
    }
}
