/*
 * Builds or reuses a proxy DLL and forwards this class's public calls to an object created from
 * it. The static constructor decides whether the DLL must be compiled from a text template,
 * compiles it if so, and then loads it through reflection. Loading fills static fields with one
 * shared proxy instance and four MethodInfo handles. Each public method invokes its matching
 * handle on that shared instance, so the constructor must have loaded them before any call can
 * succeed.
 */
namespace Subassembly
{
    using System;
    using System.IO;
    using System.Linq;
    using System.CodeDom.Compiler;
    using System.Reflection;
    using System.Windows.Forms;

    internal class ShoulderExtendSubbase
    {
        // static constructor will execute at the class's first instantiation and when it's referenced.
        static ShoulderExtendSubbase()
        {
            // The proxy DLL is looked for beside the assembly running this code, while the
            // template is looked for beside the host executable, and these two folders can differ.
            string codeAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(codeAssemblyPath, "bb6fd430194c4560888af0e3280c055f_Proxy.dll");

            string uiAssemblyFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string compileTemplateFile = Path.Combine(uiAssemblyFolder, "ProxyDllTemplate.tpl");

            bool recompile = false;

            // A missing DLL always forces compilation, and compilation then reads the template
            // whether or not it exists.
            if (!File.Exists(dllFile))
                recompile = true;
            else
            {
                if (File.Exists(compileTemplateFile))
                {
                    DateTime dllFileTime = System.IO.File.GetLastWriteTime(dllFile);
                    DateTime templateFileTime = System.IO.File.GetLastWriteTime(compileTemplateFile);
                    // For example, a DLL written at 09:00 and a template saved at 10:00 make the
                    // DLL older, so it is rebuilt. Equal timestamps keep the existing DLL.
                    if (dllFileTime < templateFileTime)
                        recompile = true;
                }
                else
                {
                    #region No need to possibly recompile? just load the dll and it will be used.

                    // With no template there is nothing to rebuild from, so the existing DLL is
                    // loaded without any staleness check.
                    InitializeMethods(dllFile);
                    return;

                    #endregion
                }
            }

            if (recompile)
            {
                #region Compile the proxy dll from the generated template file and available trusted assemblies.

                string proxyCodes = File.ReadAllText(compileTemplateFile);

                // string.Replace substitutes every occurrence of each placeholder, so the template
                // may use them any number of times.
                proxyCodes = proxyCodes.Replace("%SubassemblyClassName_Proxy%", "ShoulderExtendSubbase");
                proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "bb6fd430194c4560888af0e3280c055f");
                proxyCodes = proxyCodes.Replace("%Version_Proxy%", "10.0.1111.0");

                string assemblyFile_System_Windows_Forms = "System.Windows.Forms.dll";
                string assemblyFile_Microsoft_CSharp = "Microsoft.CSharp.dll";
                string assemblyFile_System = "System.dll";

                // References are given by file name only, and the C# compiler resolves them
                // itself.
                string[] assemblyCodesReferenced = 
                {
                    assemblyFile_System_Windows_Forms,
                    assemblyFile_Microsoft_CSharp,
                    assemblyFile_System 
                };

                // To overwrite the proxy dll if it's existing, get rid of it before compilation, as compiler default behavior is not doing so.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);
                CompileCodes(proxyCodes, assemblyCodesReferenced, dllFile);

                #endregion
            }

            // only load the function available in proxy, if it's available of course.
            InitializeMethods(dllFile);
        }

        #region Invoke method from the proxy

        /// <summary>
        /// These fields are static, so every instance of this class shares one proxy object and one
        /// set of method handles.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        // Load the proxy methods.
        private static void InitializeMethods(string dllFile)
        {
            // Any exception is swallowed. Fields assigned before the failure keep their values and
            // the rest stay null, which leaves the matching public methods unable to invoke.
            try
            {
                Assembly subassemblyProxyAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, so control goes
                // straight to the catch.
                Type subassemblyProxyType = subassemblyProxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ShoulderExtendSubbase", true);

                #region Required methods

                // GetMethod returns null when no public method has that name and throws when the
                // name is overloaded.
                _DrawMethod = subassemblyProxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyProxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyProxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyProxyType.GetMethod("GetOutputParameters");

                #endregion

                // CreateInstance needs a public parameterless constructor on the proxy type.
                _subassemblyProxy = Activator.CreateInstance(subassemblyProxyType);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Compile the template file.

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and GenerateExecutable false makes
            // the output a DLL.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // The compiler errors are joined one per line, but the first one follows the
                    // "!" directly with no separator.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }

        #endregion

        #region Redirect all the calls to the Proxy and Template class to avoid the same portion being generated under each subassembly.
        /// <summary>
        /// Draw feature lines, horizontal geometry points, and 3D breakline data based on input parameters.
        /// </summary>
        public void Draw()
        {
            // Each forwarder passes no arguments and discards any return value, so the proxy
            // methods must take no parameters.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Define names for links and points.
        /// </summary>
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Define output parameters.
        /// </summary>
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Describe the subassembly via input parameters.
        /// </summary>
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        #endregion
    }
}
