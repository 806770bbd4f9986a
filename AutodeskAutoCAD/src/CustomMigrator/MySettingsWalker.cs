/*
 * Loads a settings JSON file, walks its ProjectConfiguration object and then its
 * supportFileFolders array, and passes each section and item to an IMySettingsVisitor. The visitor
 * works on the same parsed tree, so changes it makes to nodes in place end up in
 * MySettingsContent. Walk fills that property with the indented serialization once traversal ends.
 * A section hook may return a different node, and that node is the one walked further. It is not
 * put back into the tree, so only changes to the original nodes reach the output.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;


namespace Autodesk.AutoCAD.CustomMigrator
{
    public class MySettingsWalker
    {
        IMySettingsVisitor visitor = null;
        /// <summary>
        /// Stays empty until a Walk succeeds, and a failed Walk leaves it unchanged.
        /// </summary>
        public string MySettingsContent { get; private set; } = string.Empty;

        public MySettingsWalker(IMySettingsVisitor visitor)
        {
            this.visitor = visitor;
        }

        public void Walk(string srcMySettingsFile)
        {
            try
            {

                string srcMySettingsContent = File.ReadAllText(srcMySettingsFile);
                JsonNode srcMySettingsNode = JsonNode.Parse(srcMySettingsContent);
                // JsonNode.Parse returns null for the JSON literal null, which is treated as a
                // parse failure here.
                if (srcMySettingsNode == null)
                {
                    throw new InvalidOperationException("Failed to parse JSON content.");
                }

                // process entries sequentially
                JsonObject? projectConfigurationNode = srcMySettingsNode["ProjectConfiguration"] as JsonObject;
                // A missing section, or one of the wrong JSON kind, yields null from the cast and
                // is skipped. A root that is not an object makes the string indexer throw, which
                // ends up as the IOException below.
                if (projectConfigurationNode != null)
                {
                    WalkProjectConfiguration(projectConfigurationNode);
                }

                JsonArray? sourceSupportFileFoldersNode = srcMySettingsNode["supportFileFolders"] as JsonArray;
                if (sourceSupportFileFoldersNode != null)
                {
                    WalkSupportFileFolders(sourceSupportFileFoldersNode);
                }

                MySettingsContent = srcMySettingsNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file and JSON syntax errors, is rethrown as
                // IOException with the original as the inner exception.
                throw new IOException("Error loading or parsing the JSON file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks the project configuration section of the MySettings file
        /// </summary>
        /// <param name="projectConfiguration"> The project configuration node</param>
        JsonObject WalkProjectConfiguration(JsonObject projectConfiguration)
        {
            // General
            projectConfiguration = visitor.VisitProjectConfig(projectConfiguration);

            // General, Variables and ProjectOnly are visited in that order, each only if it is
            // present as an object.
            JsonObject? generalNode = projectConfiguration["General"] as JsonObject;
            if (generalNode != null)
            {
                WalkProjectConfigGeneral(generalNode);
            }

            // Variables
            JsonObject? variablesNode = projectConfiguration["Variables"] as JsonObject;
            if (variablesNode != null)
            {
                WalkProjectConfigVariables(variablesNode);
            }

            // ProjectOnly
            JsonObject? projectOnlyNode = projectConfiguration["ProjectOnly"] as JsonObject;
            if (projectOnlyNode != null)
            {
                WalkProjectConfigProjectOnly(projectOnlyNode);
            }

            return projectConfiguration;
        }

        /// <summary>
        /// Walks the project configuration general items
        /// </summary>
        /// <param name="projectGeneral">The settings Node</param>
        JsonObject WalkProjectConfigGeneral(JsonObject projectGeneral)
        {            projectGeneral = visitor.VisitProjectConfigGenernal(projectGeneral);

            // ToList snapshots the pairs first, so a visitor that adds or removes keys does not
            // break the enumeration. Keys added during the loop are not visited.
            foreach (var item in projectGeneral.ToList())
            {
                visitor.VisitProjectConfigGenernalItem(item.Key, item.Value);
            }

            return projectGeneral;
        }

        /// <summary>
        /// Walks the project configuration variables items
        /// </summary>
        /// <param name="projectConfigVariables"> The project configuration Variables node</param>
        JsonObject WalkProjectConfigVariables(JsonObject projectConfigVariables)
        {
            projectConfigVariables = visitor.VisitProjectConfigVariables(projectConfigVariables);

            // Snapshot taken as for General. The hook's return value is discarded, so any change
            // must be made in place.
            foreach (var item in projectConfigVariables.ToList())
            {
                visitor.VisitProjectConfigVariablesItem(item.Key, item.Value);
            }

            return projectConfigVariables;
        }

        /// <summary>
        /// Walks the project configuration ProjectOnly node
        /// </summary>
        /// <param name="projectOnly">The project configuration ProjectOnly</param>
        /// <returns> The project configuration ProjectOnly node</returns>
        JsonObject WalkProjectConfigProjectOnly(JsonObject projectOnly)
        {
            projectOnly = visitor.VisitProjectConfigProjectOnly(projectOnly);

            // Get the ProjectOnly/PartialCUIs array
            JsonArray? partialCUIsArray = projectOnly[MySettingsKeys.KeyNamePart("ProjectOnly/PartialCUIs")] as JsonArray;
            // This array is enumerated directly rather than snapshotted, so a visitor must not add
            // or remove PartialCUIs elements during the loop. Elements that are not objects are
            // skipped.
            if (partialCUIsArray != null)
            {
                foreach (var item in partialCUIsArray)
                {
                    var pcjsonObject = item as JsonObject;
                    if (pcjsonObject != null)
                    {
                        visitor.VisitPartialCUIsItem(pcjsonObject);
                    }
                }
            }

            return projectOnly;
        }

        /// <summary>
        /// Walks the support folders array
        /// </summary>
        /// <param name="supportFileFolders">The support folders nodes array</param>
        /// <returns> The support folders nodes array</returns>
        JsonArray WalkSupportFileFolders(JsonArray supportFileFolders)
        {
            supportFileFolders = visitor.VisitSupportFileFolders(supportFileFolders);

            // Snapshot taken before visiting. Elements that are not objects, such as bare strings,
            // are skipped.
            foreach (var item in supportFileFolders.ToList())
            {
                var sffjsonObject = item as JsonObject;
                if (sffjsonObject != null)
                {
                    visitor.VisitSupportFileFoldersItem(sffjsonObject);
                }
            }

            return supportFileFolders;
        }
    }
}
