/*
 * Classifies a tool run as query, mutation or navigation, numbered from zero.
 */
namespace Autodesk.AutoCAD.Mcp.Common.Util;

public enum ToolExecutionType
{
    Query = 0,
    Mutation = 1,
    Navigation = 2
}
