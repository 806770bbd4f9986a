using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Mcp.Configuration
{
    public sealed class DebugOrConfigFileConditionAttribute : Attribute, ICondition
    {
        private bool IsDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }


        private bool IsValidConfigFileSet()
        {
            bool bRetVal = false;

            try
            {
                bRetVal = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ACMCP_TOOLS_CONFIG_FILE"));
            }
            catch { }

            return bRetVal;
        }


        public bool Evaluate()
        {
            return IsDebug()
                || IsValidConfigFileSet();
        }
    }
}
