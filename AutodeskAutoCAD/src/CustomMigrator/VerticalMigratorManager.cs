using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.CustomMigrator;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Finds the optional VerticalAdMigrator.dll, loads it on first use and calls its methods by
    /// name through reflection.
    /// </summary>
    public class VerticalMigratorManager
    {
        private const string VERTICAL_ADMIGRATOR_DLL = "VerticalAdMigrator.dll";
        
        // singleton instance
        private static VerticalMigratorManager s_manager;

        // full path of the dll
        private string VerticalDLLPath { get; set; }

        // the loaded assembly 
        private Assembly VerticalAssembly { get; set; }
            
        // determine if it is a vertical product migration
        public bool IsVerticalMigration
        {
            get;
            private set;
        }

        // default constructor
        private VerticalMigratorManager()
        {
        }

        // init
        private void Initialize()
        {
            // Search for specified specialty PPS dll.
            VerticalDLLPath = ProductSpecificFilePaths.Instance.GetProductSpecificFilePath(VERTICAL_ADMIGRATOR_DLL);

            // If it is not a specialty product, search for dll under admig.exe's directory
            if (string.Compare(VerticalDLLPath, String.Empty, System.StringComparison.Ordinal) == 0)
            {
                // Used only when the product-specific lookup yields an empty path: the plug-in is
                // then looked for beside the running executable.
                string admigDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                VerticalDLLPath = Path.Combine(admigDirectory, VERTICAL_ADMIGRATOR_DLL);
            }

            // True means only that the file exists; a failed call later sets it back to false.
            IsVerticalMigration = File.Exists(VerticalDLLPath);
            
        }

        // build the singleton
        public static VerticalMigratorManager GetManager()
        {
            // Created and initialized on the first call; later calls return the same instance.
            if (s_manager == null)
            {
                s_manager = new VerticalMigratorManager();
                s_manager.Initialize();
            }

            return s_manager;
        }
        // call a migration function of VerticalMigrator class
        public bool CallVerticalMigration(string methodName, 
            object[] parameters, 
            out object returnVal)
        {
            bool bSuccess = false;
            returnVal = null;

            // A SystemException from loading, scanning or invoking clears IsVerticalMigration and
            // makes the call return false.
            try
            {
                // try to load the Vertical dll
                if (null == VerticalAssembly)
                {
                    // Loaded once; later calls reuse the assembly.
                    LoadVerticalAssembly();
                }

                // find [Vertical]AdMigrator class
                Type[] types = VerticalAssembly.GetTypes();

                foreach (Type type in types)
                {
                    // The type must match this full name exactly.
                    if (type.FullName == "VerticalAdMigrator.VertAdMigrator")
                    {
                        object obj = Activator.CreateInstance(type);

                        // find the method with the requested name
                        MethodInfo[] methods = type.GetMethods();

                        foreach (MethodInfo m in methods)
                        {
                            // The first method with this name wins, whatever its parameters; it is
                            // invoked without an instance, so it has to be static.
                            if (m.Name == methodName)
                            {
                                // call the method
                                returnVal = m.Invoke(null, parameters);
                                bSuccess = true;
                                // This leaves only the method loop; remaining types are still
                                // scanned.
                                break; //break for loop
                            }
                        }

                    }

                }// end of for loop

            } // end of try block
            catch (SystemException)
            {
                IsVerticalMigration = false;
                
            }

            // False when no matching type or method was found, or a SystemException was caught.
            return bSuccess;
        }
      
        public bool CallVerticalMigration(string methodName,
           object[] parameters)
        {
            object returnVal = null;
            return CallVerticalMigration(methodName, parameters, out returnVal);
        }
       
        // load the vertical dll with the specified full path
        private void LoadVerticalAssembly()
        {
            VerticalAssembly = Assembly.LoadFrom(VerticalDLLPath);
        }

        // Call vertical ProfileStorageMigrator's ctor to obtain an instance
        public ProfileStorageMigrator GetProfileStorageMigrator(IXmlLog logger, string srcRegRootKey,
            string dstRegRootKey, string profileName)
        {
            object returnVal = null;
            // Order must match the plug-in method's parameter list.
            object[] objs = { logger, srcRegRootKey, dstRegRootKey, profileName };
            CallVerticalMigration("GetProfileStorageMigrator", objs, out returnVal);
            
            // Null when the plug-in is absent, the call failed or the result isn't a
            // ProfileStorageMigrator.
            return returnVal as ProfileStorageMigrator;       
        }
    }

}
