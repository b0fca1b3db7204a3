/*
 * Creates an object from an external assembly named by one string of the form "path!typeName". The
 * assembly is loaded from the path, and the type is built with its public parameterless
 * constructor. Empty input, or input without '!', gives default(T).
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace RESTfulEngine.BusinessLogic {
    public static class AssemblyLoader {
        static readonly ILog Log = LogManager.GetLogger(typeof(AssemblyLoader));

        /// <summary>
        /// Creates an instance of a class held in a custom dll.
        /// </summary>
        /// <param name="pathAndAssembly">to load from (ex: "..\..\WindwardRepository.dll!WindwardRepository.LogRepository")</param>
        /// <returns></returns>
        public static T Load<T>(string pathAndAssembly) {
            if (string.IsNullOrEmpty(pathAndAssembly))
                return default(T);
            Log.Info("Reading in custom dll: " + pathAndAssembly);
            // The string is split at the first '!', so "a.dll!N.C" gives the file "a.dll" and the
            // type "N.C". Any later '!' stays part of the type name.
            if (pathAndAssembly.Contains("!")) {
                try {
                    var dll = pathAndAssembly.Substring(0, pathAndAssembly.IndexOf('!'));
                    var assembly = Assembly.LoadFrom(dll);
                    var className = pathAndAssembly.Substring(pathAndAssembly.IndexOf('!') + 1);
                    // If the type name is not found, GetType returns null and CreateInstance
                    // throws. The cast throws if the type is not assignable to T.
                    return (T)Activator.CreateInstance(assembly.GetType(className));
                } catch (FileNotFoundException ex) {
                    Log.Fatal("Could not load custom dll " + pathAndAssembly, ex);
                    throw;
                }
            }
            return default(T);
        }
    }
}
