/*
 * Builds a proxy DLL from a template source file, compiles it only when needed, and forwards calls
 * to one object loaded from it. The static constructor compiles when the DLL is missing or older
 * than the template, and loads an existing DLL as it is when no template is found. Compiling fills
 * three placeholders in the template and writes the DLL beside this assembly. InitializeMethods
 * then loads that DLL, looks up four methods by name and creates one shared instance. Every
 * instance method invokes its matching cached method on that shared object with no arguments.
 */
namespace Subassembly
{
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    internal class Ditch
    {
        /// <summary>
        /// The one proxy object that every Ditch instance forwards to, created once when the static
        /// constructor runs.
        /// </summary>
        private static object _subassemblyProxy = null;
        /// <summary>
        /// Reflection handles are cached after one lookup; GetMethod returns null for a name the
        /// proxy type lacks.
        /// </summary>
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static Ditch()
        {
            // Check whether the C# file already has been compiled.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The DLL sits beside this assembly, while the template is read from the running
            // executable's folder, and the two folders can differ.
            string compiledFile = Path.Combine(currentPath, "f07e24942dfa460bbaeebcef78c8150d_Proxy.dll");
            string templateFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(templateFolder, "ProxyDllTemplate.tpl");
            bool needToCompile = false;
            if (!File.Exists(compiledFile))
            {
                needToCompile = true;
            }
            else if (File.Exists(templateFile))
            {
                // Check whether the compiled file is outdated
                DateTime dtCompiled;
                DateTime dtTemplate;
                dtCompiled = File.GetLastWriteTime(compiledFile);
                dtTemplate = File.GetLastWriteTime(templateFile);
                // For example, a DLL written before the template was last saved gives dtCompiled <
                // dtTemplate and is rebuilt; equal times keep the existing DLL.
                if (dtCompiled < dtTemplate)
                    needToCompile = true;
            }
            else
            {
                // Without a template nothing can be checked or rebuilt, so an existing DLL is
                // loaded as it is.
                InitializeMethods(compiledFile);
                return;
            }
            if (needToCompile)
            {
                string source = File.ReadAllText(templateFile);
                // Placeholders are replaced as literal text, so one spelled differently in the
                // template stays in the compiled source unchanged.
                source = source.Replace("%SubassemblyClassName_Proxy%", "Ditch");
                source = source.Replace("%XamlFileName_Proxy%", "f07e24942dfa460bbaeebcef78c8150d");
                source = source.Replace("%Version_Proxy%", "10.0.1111.0");
                string windowsFormsDLLName = "System.Windows.Forms.dll";
                string csharpDLLName = "Microsoft.CSharp.dll";
                string systemDLLName = "System.dll";
                // The template source has to compile against just these references.
                string[] referencedAssemblies = new string[]
                {
                    windowsFormsDLLName, csharpDLLName, systemDLLName
                };
                // The outdated DLL is removed before the compiler writes a new one to the same
                // path.
                if (File.Exists(compiledFile))
                    File.Delete(compiledFile);
                CompileCodes(source, referencedAssemblies, compiledFile);
            }
            InitializeMethods(compiledFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Load and instantiate the class
            try
            {
                Assembly ass = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent instead of returning
                // null.
                Type classType = ass.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Ditch", true);
                _DrawMethod = classType.GetMethod("Draw"); _GetLogicalNamesMethod = classType.GetMethod("GetLogicalNames"); _GetInputParametersMethod = classType.GetMethod("GetInputParameters"); _GetOutputParametersMethod = classType.GetMethod("GetOutputParameters");
                // CreateInstance needs a public parameterless constructor on the proxy type.
                _subassemblyProxy = Activator.CreateInstance(classType);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        // Compile the defination of the classes
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information to be generated with the DLL.
            CompilerParameters parameter = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameter.GenerateExecutable = false;

            // Invoke compilation.
            using (Microsoft.CSharp.CSharpCodeProvider csc = new Microsoft.CSharp.CSharpCodeProvider())
            {
                CompilerResults cr = csc.CompileAssemblyFromSource(parameter, sourceCodes);
                if (cr.Errors.HasErrors)
                {
                    // Each compiler error's text is joined into the message, one per line.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }


        public void Draw()
        {
            // No arguments are passed, so the proxy's Draw must take no parameters; its return
            // value is discarded.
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
