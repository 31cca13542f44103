/*
 * Builds a proxy library at run time from a text template, then calls into it by reflection. The
 * static constructor compiles the library when it is missing or older than the template, after
 * filling placeholders in the template. It then loads the library through InitializeMethods, which
 * stores four method handles and one proxy instance in static fields. The public instance methods
 * only forward to those handles. All state is static, so the compile-and-load step runs once per
 * application domain, before the class is first used.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Subassembly
{
    internal class MedianConstantSlopeWithBarrier
    {
        /// <summary>
        /// One proxy instance, created in InitializeMethods and shared by every wrapper instance as
        /// the target of each call.
        /// </summary>
        static Object _subassemblyProxy = null;
        /// <summary>
        /// Each handle is looked up by name on the proxy type; GetMethod gives null when no public
        /// method of that name exists.
        /// </summary>
        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;

        static MedianConstantSlopeWithBarrier()
        {
            // The library is written beside this assembly, while the template is read from the
            // running executable's folder, and these two folders can differ.
            string assemblyFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFilePath = System.IO.Path.Combine(assemblyFolderPath, "7354dd0dd44b4458a15151b22f72fccd_Proxy.dll");
            string executableFolderPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            string templateFilePath = System.IO.Path.Combine(executableFolderPath, "ProxyDllTemplate.tpl");
            bool recompile = false;
            if (!System.IO.File.Exists(dllFilePath))
            {
                recompile = true;
            }
            else
            {
                if (System.IO.File.Exists(templateFilePath))
                {
                    DateTime dllTime = System.IO.File.GetLastWriteTime(dllFilePath);
                    DateTime templateTime = System.IO.File.GetLastWriteTime(templateFilePath);
                    // The library is rebuilt only when the template was written later; equal
                    // timestamps keep the existing library.
                    if (dllTime < templateTime) recompile = true;
                }
                else
                {
                    // With a proxy library present but no template, nothing is compiled and the
                    // existing library is loaded as it is.
                    InitializeMethods(dllFilePath);
                    return;
                }
            }

            if (recompile)
            {
                // When neither the library nor the template exists, this read throws and the
                // static constructor fails.
                string sourceCode = System.IO.File.ReadAllText(templateFilePath);
                // The template must contain these exact tokens; any token it lacks is simply left
                // unchanged.
                sourceCode = sourceCode.Replace("%SubassemblyClassName_Proxy%", "MedianConstantSlopeWithBarrier");
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "7354dd0dd44b4458a15151b22f72fccd");
                sourceCode = sourceCode.Replace("%Version_Proxy%", "10.0.1111.0");
                string microsoftCSharp = @"Microsoft.CSharp.dll";
                string systemWinForms = @"System.Windows.Forms.dll";
                string systemAssembly = @"System.dll";
                string[] assembliesReferenced = new string[] { systemWinForms, microsoftCSharp, systemAssembly };

                if (System.IO.File.Exists(dllFilePath))
                {
                    // The old library is removed before the compiler writes its output to the same
                    // path.
                    System.IO.File.Delete(dllFilePath);
                }
                CompileCodes(sourceCode, assembliesReferenced, dllFilePath);
            }

            InitializeMethods(dllFilePath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly asm = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, so no handle or instance is assigned.
                Type classType = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MedianConstantSlopeWithBarrier", true);
                _DrawMethod = classType.GetMethod("Draw");
                _GetLogicalNamesMethod = classType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = classType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = classType.GetMethod("GetOutputParameters");

                // Activator.CreateInstance needs a public parameterless constructor on the proxy
                // type.
                _subassemblyProxy = Activator.CreateInstance(classType);
            }
            catch (System.Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            try
            {
                // The third argument asks for debug information; with GenerateExecutable false the
                // output is a library.
                System.CodeDom.Compiler.CompilerParameters compilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
                compilerParameters.GenerateExecutable = false;

                using (Microsoft.CSharp.CSharpCodeProvider cSharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
                {
                    System.CodeDom.Compiler.CompilerResults compilerResults = cSharpCodeProvider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
                    if (compilerResults.Errors.HasErrors)
                    {
                        // The message lists every compiler error, one per line.
                        throw (new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(compilerResults.Errors))));
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Exceptions raised inside the proxy method reach the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// The value returned by Invoke is discarded, so the caller receives nothing from these Get
        /// wrappers.
        /// </summary>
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
