/*
 * Builds and loads a proxy assembly from a text template once per process, then forwards calls to
 * it by reflection. The static constructor decides whether to compile: when the proxy DLL next to
 * this assembly is missing, or is older than the template beside the executable. It fills
 * placeholders in the template, compiles the result with CSharpCodeProvider, and loads it.
 * InitializeMethods caches one proxy instance and four MethodInfo objects in static fields. Every
 * instance method invokes the matching cached method on that shared proxy.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class DaylightMinOffset
    {
        /// <summary>
        /// Shared by all instances; stays null if loading or instantiation fails.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        /// <summary>
        /// Runs once, before first use of the class, so compiling and loading happen at most once
        /// per AppDomain.
        /// </summary>
        static DaylightMinOffset()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(dllPath, "2eb095d8073445f280207c595db8a0ad" + "_Proxy.dll");
            string exePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templatePath = Path.Combine(exePath, "ProxyDllTemplate.tpl");


            // Example: if the DLL exists and the template does too but was written later, compile
            // becomes true; if the DLL is newer, it is simply loaded.
            bool compile = false;
            if (!File.Exists(proxyDllPath))
                compile = true;
            else
            {
                if(File.Exists(templatePath))
                {
                    DateTime dllLastModified = File.GetLastWriteTime(proxyDllPath);
                    DateTime templateLastModified = File.GetLastWriteTime(templatePath);
                    //recompile if the dll is older than the template
                    if (dllLastModified < templateLastModified)
                        compile = true;
                }
                else
                {
                    // With no template, the existing DLL is loaded as is, since there is nothing
                    // to compare against or rebuild from.
                    InitializeMethods(proxyDllPath);
                    return;
                }
                
            }

            if (compile)
            {
                // Compiling needs the template; File.ReadAllText throws if it is absent.
                string templateCode = File.ReadAllText(templatePath);
                string sourceCodes = templateCode.Replace("%SubassemblyClassName_Proxy%", "DaylightMinOffset");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "2eb095d8073445f280207c595db8a0ad");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.0.1111.0");

                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old output is removed first so the compiler writes a fresh file at the same
                // path.
                if (File.Exists(proxyDllPath))
                    File.Delete(proxyDllPath);
                CompileCodes(sourceCodes, assembliesReferenced, proxyDllPath); 
            }

            InitializeMethods(proxyDllPath);

        }


        /// <summary>
        /// Any exception here is swallowed, so the fields keep their null values and later calls
        /// through them fail at invoke time.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                Type proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DaylightMinOffset", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);

            }
            catch (Exception)
            {

            }

        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information in the compiled output.
            var parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true)
            {
                GenerateExecutable = false
            };
            using (var cSharpCodeProvider = new CSharpCodeProvider())
            {
                CompilerResults results = cSharpCodeProvider.CompileAssemblyFromSource(parameters, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // All compiler errors are joined into the message, one per line.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }


        /// <summary>
        /// Each forwarder passes no arguments and discards any return value of the proxy method.
        /// </summary>
        public void Draw() {  _DrawMethod.Invoke(_subassemblyProxy, null);  }

        public void GetLogicalNames() {  _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);  }

        public void GetOutputParameters() {  _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);  }

        public void GetInputParameters() {  _GetInputParametersMethod.Invoke(_subassemblyProxy, null);  }
    }

}
