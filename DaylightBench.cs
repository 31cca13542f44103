/*
 * Loads a proxy assembly that sits next to this one and forwards four parameterless calls to it
 * through reflection. The static constructor first decides whether the proxy must be rebuilt: if
 * the DLL is missing or older than a template beside the application executable, it fills three
 * placeholders in the template, compiles the result, and then loads it. InitializeMethods caches
 * the proxy's methods and one proxy instance in static fields, so all DaylightBench objects share
 * that instance.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class DaylightBench
    {
        /// <summary>
        /// These stay null if loading fails, because InitializeMethods swallows its exceptions, and
        /// the forwarding methods then fail when called.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static DaylightBench()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyFolder, "1e4c364335334ef69a1d0a71f621bbf0_Proxy.dll");
            string applicationFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");

            // Rebuild when the DLL is missing, or when the template was changed after the DLL was
            // last written.
            bool recompile = false;
            if (!File.Exists(proxyDllPath))
            {
                // A missing DLL needs the template, since ReadAllText below throws if it is absent
                // and that exception escapes the static constructor.
                recompile = true;
            }
            else if (File.Exists(templatePath))
            {
                DateTime proxyTime = File.GetLastWriteTime(proxyDllPath);
                DateTime templateTime = File.GetLastWriteTime(templatePath);
                if (proxyTime < templateTime)
                    recompile = true;
            }
            else
            {
                // With a proxy DLL present but no template, the existing DLL is loaded as it is.
                InitializeMethods(proxyDllPath);
                return;
            }

            if (recompile)
            {
                string template = File.ReadAllText(templatePath);
                // Each placeholder is replaced everywhere it occurs in the template text.
                string source = template.Replace("%SubassemblyClassName_Proxy%", "DaylightBench");
                source = source.Replace("%XamlFileName_Proxy%", "1e4c364335334ef69a1d0a71f621bbf0");
                source = source.Replace("%Version_Proxy%", "10.0.1111.0");
                string[] references = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };
                // Deleting first means a failed compile leaves no DLL behind, so the next load
                // sees it missing and tries again.
                if (File.Exists(proxyDllPath))
                    File.Delete(proxyDllPath);
                CompileCodes(source, references, proxyDllPath);
            }
            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, which the catch below absorbs.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DaylightBench", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // The proxy type needs a public parameterless constructor, or CreateInstance
                // throws here.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information.
            var parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (var provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    var errors = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                        errors.AppendLine(error.ToString());
                    // Thrown from the static constructor, this surfaces as a
                    // TypeInitializationException, and after that every use of DaylightBench
                    // fails.
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }

        /// <summary>
        /// Each forwarder passes no arguments and discards the invoked method's return value.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public DaylightBench()
        {
        }
    }
}
