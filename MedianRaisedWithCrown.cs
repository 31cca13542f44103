/*
 * Builds a proxy assembly from a text template when needed, loads it, and forwards calls to it by
 * reflection. The static constructor decides whether to rebuild by comparing the write times of
 * the DLL and the template. It fills the placeholders in the template and compiles it with the C#
 * code provider. It then caches the loaded type's four methods and one instance of that type in
 * static fields. The public methods only invoke those cached methods on the shared instance, so
 * they rely on the static constructor having loaded the type.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Subassembly
{
    class MedianRaisedWithCrown
    {
        #region The definition of MedianRaisedWithCrown proxy class
        /// <summary>
        /// One instance shared by every MedianRaisedWithCrown object, and every wrapper method
        /// below invokes on it.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        #endregion // The definition of MedianRaisedWithCrown proxy class        

        #region Constructors
        static MedianRaisedWithCrown()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The DLL lives beside this assembly, while the template is looked up beside the
            // running executable, so these two directories can differ.
            string executingDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(executingDir, "c53ac4a838344a92a1235d1eca3f1741_Proxy.dll");           

            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(exeDir,  "ProxyDllTemplate.tpl");

            bool generateNewDllFlag = false;
            if (!File.Exists(dllFile))
            {
                generateNewDllFlag = true;
            }
            else if (File.Exists(templateFile))
            {
                DateTime dllLastModified = File.GetLastWriteTime(dllFile);
                DateTime templateLastModified = File.GetLastWriteTime(templateFile);

                // A rebuild happens only when the template is newer than the DLL, so a DLL written
                // before the template's last edit is regenerated.
                if (dllLastModified < templateLastModified)
                    generateNewDllFlag = true;
            }
            else
            {
                // A DLL exists but the template does not, so the DLL is loaded as it is, without
                // a rebuild.
                InitializeMethods(dllFile);
                return;
            }

            if (generateNewDllFlag)
            {
                string templateContents = File.ReadAllText(templateFile);

                // Each Replace swaps every occurrence of its placeholder with the same literal
                // value.
                string sourceCodes = templateContents.Replace("%SubassemblyClassName_Proxy%", "MedianRaisedWithCrown");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "c53ac4a838344a92a1235d1eca3f1741");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.0.1111.0");

                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The existing DLL is removed before compiling, so the compiler writes its output
                // to a free path.
                if (File.Exists(dllFile)) File.Delete(dllFile);
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }

            InitializeMethods(dllFile);            
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, and the empty catch
                // below then absorbs that exception.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MedianRaisedWithCrown", true);
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                
                // The instance is created last, so if any earlier lookup throws, the proxy stays
                // null while some method fields may already be set.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception )
            { }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The true argument asks for debug information, and the output is written to
            // outputDLLPath rather than kept only in memory.
            CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;

            CSharpCodeProvider codeProvider = new CSharpCodeProvider();            
            try
            {
                CompilerResults results = codeProvider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // The message appends every compiler error, one per line, after the fixed
                    // text.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
            finally
            {
                // The finally block disposes the provider whether compilation succeeds or throws.
                if(codeProvider != null) codeProvider.Dispose();
            }
        }     
        #endregion // Constructors

        #region Client APIs for accessing the methods in the injected code
        public void Draw()
        {
            // The method is called with no arguments and its return value is discarded; the same
            // pattern holds for the three wrappers below.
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

        #endregion // Client APIs for accessing the methods in the injected code
    }
}
