using System;
using System.IO;
using System.Windows;
using System.Reflection;


namespace Subassembly
{
    /// <summary>
    /// Wraps a helper library that is compiled from a template at runtime; all public calls are
    /// forwarded by reflection to one shared instance of the type loaded from that library.
    /// </summary>
    internal class UrbanCurbGutterGeneral
    {
        static private object _subassemblyProxy;
        static private MethodInfo _DrawMethod;
        static private MethodInfo _GetLogicalNamesMethod;
        static private MethodInfo _GetInputParametersMethod;
        static private MethodInfo _GetOutputParametersMethod;

        /// <summary>
        /// Runs once, before the first use of this class. If compiling fails, the exception escapes
        /// here and the type can no longer be used in this process.
        /// </summary>
        static UrbanCurbGutterGeneral()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The helper library sits beside this assembly, but the template is looked up beside
            // the host executable, so the two may live in different folders.
            string strDllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllFilePath = Path.Combine(strDllPath, "0abb5fa5764c408ea41558ff0046d5bd_Proxy.dll");

            //Get the path of the Proxy dll template file, which is named as "ProxyDllTemplate.tpl".
            string strExecutableFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string proxyTemplateFile = Path.Combine(strExecutableFolder, "ProxyDllTemplate.tpl");

            //Check if the Proxy dll exists or not. If not, generate the Proxy dll
            bool bRecompileProxy = false;
            if (!File.Exists(proxyDllFilePath))
            {
                //If the Proxy dll doesn't exist, we should generate this Proxy dll in this case.
                bRecompileProxy = true;
            }
            else
            {
                //If the Proxy dll exists, and the proxy template file also exists, we need to check if re-compiling the Proxy is needed or not.
                //If the Proxy template file doesn't exist, we don't have to recompile the Proxy because the recompiling will fail
                if (File.Exists(proxyTemplateFile))
                {
                    //If both of the Proxy dll and the template file exist, we need to compare the last write date/time for both files.
                    //If the template file is newer than the Proxy dll, we should recompile the Proxy dll. Otherwise, we don't recompile.
                    DateTime DTProxyDll = File.GetLastWriteTime(proxyDllFilePath);
                    DateTime DTProxyTemplate = File.GetLastWriteTime(proxyTemplateFile);

                    // Only a template that is strictly newer triggers a rebuild; equal timestamps
                    // keep the existing library.
                    if (DTProxyDll < DTProxyTemplate)
                        bRecompileProxy = true;
                }
            }
           
            // When the library is missing and the template is missing too, ReadAllText throws
            // FileNotFoundException.
            if (bRecompileProxy)
            {
                //Read the Proxy Template file into a string.
                string strTheCompleteProxyCodes = File.ReadAllText(proxyTemplateFile);

                //Replace the %SubassemblyClassName_Proxy% placeholder with the corresponding name of the Subassembly.
                strTheCompleteProxyCodes = strTheCompleteProxyCodes.Replace("%SubassemblyClassName_Proxy%", "UrbanCurbGutterGeneral");

                 //Replace the %XamlFileName_Proxy% placeholder with the name of layout Xaml file.
                strTheCompleteProxyCodes = strTheCompleteProxyCodes.Replace("%XamlFileName_Proxy%", "0abb5fa5764c408ea41558ff0046d5bd");

                //Replace the %Version_Proxy% with the version number of the subassembly
                strTheCompleteProxyCodes = strTheCompleteProxyCodes.Replace("%Version_Proxy%", "10.0.1111.0");

                //The Proxy Dll needs to reference System.Dll, System.Windows.Forms.dll, Microsoft.CSharp.Dll.
                string windowsFormsDll = "System.Windows.Forms.dll";
                string CSharpDll = "Microsoft.CSharp.dll";
                string systemDll = "System.dll";

                //Prepare the parameters for compiling the Proxy dll.
                string[] compileDLLs = { windowsFormsDll, CSharpDll, systemDll };

                //delete the Proxy dll if it exists
                if (File.Exists(proxyDllFilePath))
                    File.Delete(proxyDllFilePath);

                //Compile the Proxy dll
                CompileCodes(strTheCompleteProxyCodes, compileDLLs, proxyDllFilePath);
            }

            //Initialize the methods that will be invoked from Proxy DLL
            InitializeMethods(proxyDllFilePath);
        }

        static private void InitializeMethods(string dllFile)
        {
            //Initialize the methods that will be invoked in the Proxy dll
            try
            {
                // Once loaded, the library stays in the process, so a rebuild takes effect only
                // after a restart.
                Assembly proxyDllAssembly = Assembly.LoadFrom(dllFile);
                // The name passed in must match the namespace and class name that the template
                // produces after substitution, otherwise GetType throws.
                Type proxyDllType = proxyDllAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.UrbanCurbGutterGeneral", true);
                _DrawMethod = proxyDllType.GetMethod("Draw");
                                _GetLogicalNamesMethod = proxyDllType.GetMethod("GetLogicalNames");
                                _GetInputParametersMethod = proxyDllType.GetMethod("GetInputParameters");
                                _GetOutputParametersMethod = proxyDllType.GetMethod("GetOutputParameters");
                // Any failure is swallowed, so the fields stay null and the forwarding methods
                // below then fail with NullReferenceException.
                _subassemblyProxy = Activator.CreateInstance(proxyDllType);
            }
            catch(Exception)
            {
            }
        }

        static private void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // Configure compiler params 
            System.CodeDom.Compiler.CompilerParameters compilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;
            

            using (Microsoft.CSharp.CSharpCodeProvider compiler = new Microsoft.CSharp.CSharpCodeProvider())
            {                
                System.CodeDom.Compiler.CompilerResults compileResult = compiler.CompileAssemblyFromSource(compilerParams, sourceCodes);
                if (compileResult.Errors.HasErrors)
                {
                    // Each compiler message is appended on its own line.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(compileResult.Errors)));
                }
            }
        }


        public void Draw()
        {
            // Passing null for the arguments works only while the template's methods take no
            // parameters; any return value is discarded.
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

    }
}
