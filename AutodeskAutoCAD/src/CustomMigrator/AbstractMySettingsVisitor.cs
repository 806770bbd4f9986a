/*
 * Supplies pass-through defaults for every visit hook of IMySettingsVisitor, so a derived visitor
 * overrides only the hooks it needs. Each method returns the node it was given, unchanged.
 * MySettingsWalker calls these hooks while it walks the settings JSON tree.
 */
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public abstract class AbstractMySettingsVisitor : IMySettingsVisitor
    {
        public virtual JsonObject VisitProjectConfig(JsonObject projectGeneral)
        {
            return projectGeneral;
        }

        public virtual JsonObject VisitProjectConfigGenernal(JsonObject projectGeneral)
        {
            return projectGeneral;
        }

        /// <summary>
        /// The walker discards what item hooks return, so an override has to change the passed node
        /// in place for the change to reach the output.
        /// </summary>
        public virtual JsonNode VisitProjectConfigGenernalItem(string key, JsonNode value)
        {
            return value;
        }

        public virtual JsonObject VisitProjectConfigVariables(JsonObject projectConfigVariables)
        {
            return projectConfigVariables;
        }

        public virtual JsonNode VisitProjectConfigVariablesItem(string key, JsonNode value)
        {
            return value;
        }

        public virtual JsonObject VisitProjectConfigProjectOnly(JsonObject projectOnly)
        {
            return projectOnly;
        }

        public virtual JsonNode VisitPartialCUIsItem(JsonObject partialCUIsObject)
        {
            return partialCUIsObject;
        }

        public virtual JsonArray VisitSupportFileFolders(JsonArray supportFileFolders)
        {
            return supportFileFolders;
        }

        public virtual JsonNode VisitSupportFileFoldersItem(JsonObject supportFileFolderObject)
        {
            return supportFileFolderObject;
        }
    }
}
