using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using Microsoft.CSharp;
// The namespace is used to avoid conflicting with other subassemblies
namespace Subassembly
{
    ///<summary>Represents a presentation of 'Median Depressed Shoulder Ext' Subassembly in Civil 3D.</summary>
    internal class MedianDepressedShoulderExt
    {
        // Fields
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;


        //Static Constructor for initializing the internal proxy
        static MedianDepressedShoulderExt()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            //Get the proxy DLL name and path and proxy template path
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The proxy sits next to this assembly, while the template is looked up beside the
            // host executable, so the two folders can differ.
            string proxyDll = Path.Combine(assemblyFolder, "1657068061b7482ab9f75b5588009480" + "_Proxy.dll");
            string applicationFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string proxyTemplateFile = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");

            bool rebuild = false;

            // A missing proxy always forces a build, so the template must exist here or the read
            // below throws and type initialization fails.
            if (!File.Exists(proxyDll))
            {
                rebuild = true;
            }
            else
            {
                //if the proxy_template is newer
                if (File.Exists(proxyTemplateFile))
                {
                    DateTime dllTime = File.GetLastWriteTime(proxyDll);
                    DateTime templateTime = File.GetLastWriteTime(proxyTemplateFile);
                    // Rebuild only when the template was written after the proxy; equal timestamps
                    // keep the current proxy.
                    if (dllTime < templateTime)
                    {
                        rebuild = true;
                    }
                }
                else
                {
                    //Can't find the template file, then we just use the old one.
                    InitializeMethods(proxyDll);
                    // Without a template there is nothing to rebuild from, so an existing proxy is
                    // loaded even if it could be stale.
                    return;
                }
            }

            // Generate the proxy codes
            if (rebuild)
            {
                // Compile codes to get the proxy dll file.
                string source = File.ReadAllText(proxyTemplateFile);

                //%SubassemblyClassName_Proxy%, %XamlFileName_Proxy%, %Version_Proxy%
                string output = source.Replace("%SubassemblyClassName_Proxy%", "MedianDepressedShoulderExt");
                // The same identifier names the proxy file above, keeping the compiled file name
                // and the substituted XAML name in step.
                output = output.Replace("%XamlFileName_Proxy%", "1657068061b7482ab9f75b5588009480");
                output = output.Replace("%Version_Proxy%", "10.0.1111.0");

                string winformDll = "System.Windows.Forms.dll";
                string csharpDll = "Microsoft.CSharp.dll";
                string systemDll = "System.dll";


                string[] referencedAssemblies = { winformDll, csharpDll, systemDll };

                // The old proxy is removed first so a failed compile cannot leave a stale file
                // that later looks up to date.
                if (File.Exists(proxyDll))
                    File.Delete(proxyDll);//ensure it's new.

                CompileCodes(output, referencedAssemblies, proxyDll);
            }

            InitializeMethods(proxyDll);
        }

        ///<summary>Initialize the internal proxy.</summary>
        private static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is swallowed, leaving the method fields null; later calls
            // then fail when they invoke.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                //Find the subassembly type with namespace.
                Type classtype = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MedianDepressedShoulderExt", true);
                // GetMethod returns null when no public method has this name, and the wrappers
                // below do not check for that.
                _DrawMethod = classtype.GetMethod("Draw");
                _GetLogicalNamesMethod = classtype.GetMethod("GetLogicalNames");
                _GetInputParametersMethod =classtype.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = classtype.GetMethod("GetOutputParameters");

                //Create the instance of the proxy
                _subassemblyProxy = Activator.CreateInstance(classtype);
            }
            catch (Exception)
            {
                //ignore the exception
            }
        }

        /// <summary>
        /// Compile codes
        /// </summary>
        /// <param name="sourceCodes"></param>
        /// <param name="assembliesReferenced"></param>
        /// <param name="outputDLLPath"></param>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument keeps the compiled assembly on disk at the given path instead of
            // only in memory.
            CompilerParameters param = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            param.GenerateExecutable = false;

            //Here are compiling to binary code out.
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults result = provider.CompileAssemblyFromSource(param, sourceCodes);
                if (result.Errors.HasErrors)
                {
                    // Compiler errors surface here as an exception from the static constructor, so
                    // the type becomes unusable for the rest of the process.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
                }
            }
        }


		///<summary>Acting as the 'Draw' method in Civil 3D and calling the proxy's method.</summary> 
        public void Draw()
        {
            // The proxy is created once and shared by every instance, so all wrappers invoke
            // against the same object.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }


		///<summary>Acting as the 'GetLogicalNames' method in Civil 3D and calling the proxy's method.</summary> 
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }


		///<summary>Acting as the 'GetOutputParameters' method in Civil 3D and calling the proxy's method.</summary> 
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

		///<summary>Acting as the 'GetInputParameters' method in Civil 3D and calling the proxy's method.</summary> 
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

    }
}
