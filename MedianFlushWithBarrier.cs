                                    /*
                                     * Loads a generated proxy assembly and forwards calls to it.
                                     * The static constructor runs once, before the class is first
                                     * used. It rebuilds the proxy from a text template when the
                                     * proxy DLL is missing or older than the template, then loads
                                     * it by reflection. It stores one shared proxy instance and
                                     * four MethodInfo handles in static fields. The public
                                     * instance methods forward to those handles, so every instance
                                     * of this class drives the same proxy object.
                                     */
                                    using System;                                using System.Text;                                using System.CodeDom.Compiler;                                using Microsoft.CSharp;                                using System.Collections.Generic;                                using System.Runtime.InteropServices;                                using System.IO;                                using System.Text.RegularExpressions;                                using System.Reflection;                                using System.Diagnostics;                                using System.Collections;                                using System.Windows.Forms;using Microsoft.Win32;

                                namespace Subassembly
                                {
                                    internal class MedianFlushWithBarrier
                                    {
                                        /// <summary>
                                        /// The single proxy instance shared by all wrappers. It
                                        /// stays null until InitializeMethods succeeds.
                                        /// </summary>
                                        static object _subassemblyProxy = null;
                                        static System.Reflection.MethodInfo _DrawMethod = null;
static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
static System.Reflection.MethodInfo _GetInputParametersMethod = null;
static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

                                        /// <summary>
                                        /// Compile-or-load decision: if there is no proxy, compile
                                        /// it. If both files exist, compile only when the proxy is
                                        /// older; for example, a proxy written at 10:00 and a
                                        /// template at 10:05 gives needCompile true. If the proxy
                                        /// exists and the template does not, load the proxy without
                                        /// compiling.
                                        /// </summary>
                                        static MedianFlushWithBarrier()
                                        {
                                            //Check the timestamp   
                                             
                                            string currentFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                            
                                            // The proxy is located beside this assembly, while the
                                            // template is looked up beside the host executable, so
                                            // the two may sit in different folders.
                                            string proxyDll = Path.Combine(currentFolder, "27a69f3b0a894816956980fa91eaf95c_Proxy.dll");
                                            
                                            string templateFolder = Path.GetDirectoryName(Application.ExecutablePath);
                                            
                                            string templateFile = System.IO.Path.Combine(templateFolder, "ProxyDllTemplate.tpl");
                                        
                                            bool needCompile = false;
                                            // If neither file exists, needCompile becomes true and
                                            // ReadAllText below throws. An exception that escapes
                                            // a static constructor reaches callers as
                                            // TypeInitializationException on first use of the
                                            // class.
                                            if (!File.Exists(proxyDll))
                                            {
                                                needCompile = true;
                                            }
                                            else if (File.Exists(templateFile))
                                            {             
                                                DateTime proxyTime = File.GetLastWriteTime(proxyDll);
                                                DateTime templateTime= File.GetLastWriteTime(templateFile);
                                                
                                                // A proxy whose timestamp equals the template's
                                                // counts as current and is not rebuilt.
                                                if (proxyTime < templateTime)
                                                    needCompile = true;
                                            }
                                            else
                                            {
                                                // When the library exists but the template does not,
                                                // the constructor loads it as it is and returns.
                                                InitializeMethods(proxyDll);
                                                return;
                                            }

                                            if (needCompile)
                                            {
                                                string templateContent = File.ReadAllText(templateFile);
                                                // Each distinct placeholder token is replaced
                                                // everywhere it occurs, so the order of these three
                                                // replacements does not change the result.
                                                string generatedCode = templateContent.Replace("%SubassemblyClassName_Proxy%", "MedianFlushWithBarrier");    
                                                
                                                generatedCode = generatedCode.Replace("%XamlFileName_Proxy%", "27a69f3b0a894816956980fa91eaf95c");
                                                
                                                generatedCode = generatedCode.Replace("%Version_Proxy%", "10.0.1111.0");
                                                
                                                string[] referenceAssemblies = new string[]{"System.Windows.Forms.dll","Microsoft.CSharp.dll","System.dll"};

                                                //Another loader may already have removed the old proxy, so check before deleting.
                                                if (File.Exists(proxyDll))
                                                    File.Delete(proxyDll);

                                                // When compilation reports errors, the exception
                                                // thrown there stops the constructor before
                                                // InitializeMethods runs, and the static fields keep
                                                // their null values.
                                                CompileCodes(generatedCode, referenceAssemblies, proxyDll);
                                            }
                                            //Use reflection instead of cast here. Because issues of sharing type across appDomain boundaries.
                                            InitializeMethods(proxyDll);
                                        }

                                        /// <summary>
                                        /// Resolves the proxy type and its four methods by name,
                                        /// then creates one instance of it. Any exception is caught
                                        /// and discarded, leaving the fields as they were before
                                        /// the failure.
                                        /// </summary>
                                        private static void InitializeMethods(string dllFile)
                                        {
                                            try
                                            {
                                                Assembly assembly = Assembly.LoadFrom(dllFile);
                                                // Passing true makes GetType throw TypeLoadException
                                                // instead of returning null when the type is
                                                // missing. The catch below absorbs it.
                                                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MedianFlushWithBarrier", true);
// GetMethod by name alone returns null for a missing method and throws AmbiguousMatchException if
// the name is overloaded.
_DrawMethod = type.GetMethod("Draw");
_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
_GetInputParametersMethod = type.GetMethod("GetInputParameters");
_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                                                _subassemblyProxy = Activator.CreateInstance(type);
                                            }
                                            catch (System.Exception)
                                            {
                                            }
                                        }

                                        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
                                        {
                                            // The third argument asks for debug information. The
                                            // referenced assemblies are given by file name only.
                                            CompilerParameters compilerParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
                                            // Output is a class library, written to the path given
                                            // rather than kept in memory.
                                            compilerParams.GenerateExecutable = false;

                                            using (CSharpCodeProvider codeProvider = new CSharpCodeProvider())
                                            {
                                                CompilerResults results = codeProvider.CompileAssemblyFromSource(compilerParams, sourceCodes);
                                                if (results.Errors.HasErrors)
                                                {
                                                    // Each CompilerError is turned into text and the
                                                    // results are joined with newlines. They are
                                                    // appended directly after the message with no
                                                    // separator.
                                                    throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<CompilerError>(results.Errors)));
                                                }
                                            }
                                        }
                                        /// <summary>
                                        /// Invoke with a null argument list requires the proxy
                                        /// methods to take no parameters. Anything they return is
                                        /// discarded.
                                        /// </summary>
                                        public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null);} 
public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);} 
public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);} 
public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null);} 

                                        /// <summary>
                                        /// Instances hold no state of their own; all behaviour
                                        /// comes through the static proxy set up by the static
                                        /// constructor.
                                        /// </summary>
                                        public MedianFlushWithBarrier() { }
                                        
                                    }
                                }
