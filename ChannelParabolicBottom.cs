/*
 * Fills placeholders in a template source file, compiles the result into a proxy DLL with the
 * CodeDOM C# compiler, then loads that DLL by reflection and forwards four parameterless calls to
 * one proxy instance. The static constructor runs once per type and chooses between rebuilding and
 * loading. It rebuilds when the DLL is absent or older than the template. All instances share the
 * static proxy object and MethodInfo fields, so every forwarding method depends on the type
 * initializer having completed.
 */
namespace Subassembly
{
    using System;
    using System.Reflection;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.CodeDom.Compiler;
    using Microsoft.CSharp;

    class ChannelParabolicBottom
    {
        /// <summary>
        /// The single proxy instance, created in InitializeMethods and used as the target of every
        /// Invoke below.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// The proxy DLL is rebuilt only when it is missing or older than the template. If the DLL
        /// exists but the template does not, the DLL is loaded as it is.
        /// </summary>
        static ChannelParabolicBottom()
        {
            // The DLL sits beside this assembly, while the template is looked up beside the host
            // executable, so the two directories can differ.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string outputDLLPath = Path.Combine(assemblyDirectory, "992269570f7646eaa34ee34e40a584e7_Proxy.dll");
            string templateDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(templateDirectory, "ProxyDllTemplate.tpl");

            bool bShouldGenerateDLL = false;
            if (!File.Exists(outputDLLPath)) bShouldGenerateDLL = true;
            else
            {
                if (File.Exists(templatePath))
                {
                    DateTime dllWriteTime = File.GetLastWriteTime(outputDLLPath);
                    DateTime templateWriteTime = File.GetLastWriteTime(templatePath);

                    // Example: a DLL written one second before the template gives true and a
                    // rebuild, while equal timestamps keep the existing DLL.
                    if (dllWriteTime < templateWriteTime) bShouldGenerateDLL = true;
                }
                else { InitializeMethods(outputDLLPath); return; }
            }

            if (bShouldGenerateDLL)
            {
                string sourceCodes = File.ReadAllText(templatePath);
                // Replace swaps every occurrence of each token, so the template may use a
                // placeholder more than once.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%","ChannelParabolicBottom");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%","992269570f7646eaa34ee34e40a584e7");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%","10.0.1111.0");

                string windowsFormDLLPath = "System.Windows.Forms.dll";
                string microsoftCSharpDLLPath = "Microsoft.CSharp.dll";
                string systemDLLPath = "System.dll";

                string[] assembliesReferenced = new string[] { windowsFormDLLPath, microsoftCSharpDLLPath, systemDLLPath };

                // Clears the previous output at the same path before the compiler writes the new
                // DLL there.
                if (File.Exists(outputDLLPath)) File.Delete(outputDLLPath);
                CompileCodes(sourceCodes, assembliesReferenced, outputDLLPath);
            }

            InitializeMethods(outputDLLPath);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent instead of returning
                // null.
                Type t = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ChannelParabolicBottom", true);
                // GetMethod by name alone throws AmbiguousMatchException if the proxy type
                // declares overloads of that name.
                _DrawMethod = t.GetMethod("Draw");
                _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = t.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(t);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and GenerateExecutable set to false
            // produces a class library.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults cr = provider.CompileAssemblyFromSource(cp, new string[] { sourceCodes } );
                if (cr.Errors.HasErrors)
                {
                    // The message joins every compiler error, one per line. Thrown from the static
                    // constructor, it reaches callers wrapped in a TypeInitializationException.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }

        public void Draw()
        {
            // Passes no arguments and discards any return value. Exceptions raised inside the
            // proxy arrive wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
    
        public void GetLogicalNames()
        {
            // Forwards to the proxy in the same way as Draw.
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
    }
}
