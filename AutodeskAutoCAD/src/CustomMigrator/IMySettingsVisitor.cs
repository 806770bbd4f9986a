/*
 * Declares a visitor over a JSON settings tree. Section methods take and return a whole object or
 * array, while item methods return a replacement node for one entry.
 */
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public interface IMySettingsVisitor
    {
        JsonObject VisitProjectConfig(JsonObject projectGeneral);
        JsonObject VisitProjectConfigGenernal(JsonObject projectGeneral);
        JsonNode VisitProjectConfigGenernalItem(string key, JsonNode value);
        JsonNode VisitProjectConfigVariablesItem(string key, JsonNode value);
        JsonObject VisitProjectConfigVariables(JsonObject projectConfigVariables);
        JsonObject VisitProjectConfigProjectOnly(JsonObject projectOnly);
        /// <summary>
        /// Partial CUI and support-folder items get the whole item object, not a key and value
        /// pair.
        /// </summary>
        JsonNode VisitPartialCUIsItem(JsonObject partialCUIsObject);
        JsonArray VisitSupportFileFolders(JsonArray supportFileFolders);
        JsonNode VisitSupportFileFoldersItem(JsonObject supportFileFolderObject);
    }
}
