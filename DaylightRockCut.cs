using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    class DaylightRockCut
    {
        //hold the SACS assembly instance
        private static Object _subassemblyProxy =null;

        //function delegates
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
        
        /// <summary>
        /// Runs once per app domain, before the first use of this class, so the build check and
        /// assembly load happen only once per process.
        /// </summary>
        static DaylightRockCut()
        {
            // Determine where the dll resides
            string executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The library sits beside this assembly, while the template is read from the folder of
            // the running executable. These two folders can differ.
            string assemblyDLL = Path.Combine(executingDir, "f6c2f9443e354fa0ae478134b2e9a6cd_Proxy.dll");
            //get the path of the template file
            string templateDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFile = Path.Combine(templateDir, "ProxyDllTemplate.tpl");
            //determines if need re-compiling the source code and create an assembly
            bool needCompile = false;
            // With no library on disk, the template must exist, because ReadAllText below throws
            // if it is absent.
            if (!File.Exists(assemblyDLL))
            {
                needCompile = true;
            }
            else
            {
                //if the assembly dll exist, but the template file is more recent, then it probably was a re-publish
                //re-compile the assembly with the new source code in the template file
                if (File.Exists(templateFile))
                {
                    DateTime assemblyDLLWriteTime = File.GetLastWriteTime(assemblyDLL);
                    DateTime templateFileTime = File.GetLastWriteTime(templateFile);
                    // Strictly older only. A library written after or at the same time as the
                    // template is reused as is.
                    if (assemblyDLLWriteTime < templateFileTime)
                        needCompile = true;
                }
                else
                {
                    //template not exist could be post-compiled
                    InitializeMethods(assemblyDLL);
                    return;
                }
            }

            if (needCompile)
            {
                //read the template file and replace keywords
                string sourceCodes = File.ReadAllText(templateFile);
                // These placeholders are filled with fixed values. The class name here must match
                // the type name looked up in InitializeMethods, or GetType throws.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "DaylightRockCut");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "f6c2f9443e354fa0ae478134b2e9a6cd");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.0.1111.0");

                //references to compile this classes dll
                string dllWinForms = "System.Windows.Forms.dll";
                string dllCSharp = "Microsoft.CSharp.dll";
                string dllSystem = "System.dll";
                string[] assembliesReferenced = new string[] { dllWinForms, dllCSharp, dllSystem };

                //delete existing file
                if (File.Exists(assemblyDLL))
                    File.Delete(assemblyDLL);

                //compile the source code into an assembly
                CompileCodes(sourceCodes, assembliesReferenced, assemblyDLL);
            }

            //initialize the method info delegates
            InitializeMethods(assemblyDLL);
        }

        /// <summary>
        /// Resolves the four entry points by name and creates one shared instance that all wrapper
        /// instances use. Any exception here is caught, and the fields keep whatever values they
        /// already had.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                //load the assembly according to the existing dll
                Assembly assemblySACS = Assembly.LoadFrom(dllFile);

                //get the type of the instance declared in the assembly according to the class name
                Type typeSACS = assemblySACS.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DaylightRockCut", true);

                _DrawMethod = typeSACS.GetMethod("Draw");
                _GetLogicalNamesMethod = typeSACS.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = typeSACS.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = typeSACS.GetMethod("GetOutputParameters");
                // Needs a public parameterless constructor on the loaded type.
                _subassemblyProxy = Activator.CreateInstance(typeSACS);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Writes the compiled library to outputDLLPath. The true argument asks CodeDOM to include
        /// debug information.
        /// </summary>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            //refer the assemblies
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider compiler = new CSharpCodeProvider())
            {
                //compile the assembly DLL
                CompilerResults results = compiler.CompileAssemblyFromSource(parameters, sourceCodes);
                // Warnings alone do not stop the build. Only errors abort it, before the library
                // is loaded.
                if (results.Errors.HasErrors)
                {
                    //if there are errors, throw exceptions to let user know
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }

        //draw function that launch the assembly's draw function
        public void Draw()
        {
            // Every wrapper method invokes the target with no arguments. The target methods must
            // therefore take no parameters, and any return value is discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        //GetLogicalNames function that invokes the assembly's GetLogicalNames
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
        
        //GetOutputParameters function
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        //GetInputParameters function
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
