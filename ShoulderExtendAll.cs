/*
 * Generates, compiles and loads a proxy assembly at runtime, then forwards calls to it. The static
 * constructor fills three placeholders in a C# template and compiles the result to a DLL beside
 * this assembly when needed. It then loads that DLL and caches one proxy instance and four methods
 * found by reflection. All instances share this static state, and their public methods only
 * forward to the cached methods.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class ShoulderExtendAll
    {
        /// <summary>
        /// Shared by every instance. It is set only in InitializeMethods and stays null if loading
        /// fails.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static ShoulderExtendAll()
        {
        	_subassemblyProxy = null;
        	_DrawMethod = null;
        	_GetLogicalNamesMethod = null;
        	_GetInputParametersMethod = null;
        	_GetOutputParametersMethod = null;

        	// The DLL sits beside this assembly, but the template is looked up beside the host
        	// application's executable, so the two folders can differ.
        	string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        	string proxyDllPath = Path.Combine(assemblyFolder, "75ccd897b3784781af5fa957554eec3e_Proxy.dll");
        	string applicationFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
        	string templatePath = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");

        	// Compiles when the DLL is missing, or when the template exists and was written later
        	// than the DLL. An existing DLL with no template is kept as is.
        	bool needsCompile = false;
        	if (!File.Exists(proxyDllPath)) {
        		needsCompile = true;
        	} else if (File.Exists(templatePath)) {
        		DateTime proxyTime = File.GetLastWriteTime(proxyDllPath);
        		DateTime templateTime = File.GetLastWriteTime(templatePath);
        		if (proxyTime < templateTime) {
        			needsCompile = true;
        		}
        	}

        	if (needsCompile) {
        		string template = File.ReadAllText(templatePath);
        		string source = template.Replace("%SubassemblyClassName_Proxy%", "ShoulderExtendAll");
        		source = source.Replace("%XamlFileName_Proxy%", "75ccd897b3784781af5fa957554eec3e");
        		source = source.Replace("%Version_Proxy%", "10.0.1111.0");
        		string[] references = new string[] {
        			"System.Windows.Forms.dll",
        			"Microsoft.CSharp.dll",
        			"System.dll"
        		};
        		if (File.Exists(proxyDllPath)) {
        			File.Delete(proxyDllPath);
        		}
        		CompileCodes(source, references, proxyDllPath);
        	}

        	InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
        	// Any exception is caught and ignored, including a missing type, since GetType is told
        	// to throw. Fields assigned before the failure keep their values and the rest stay
        	// null.
        	try {
        		Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
        		Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ShoulderExtendAll", true);
        		_DrawMethod = proxyType.GetMethod("Draw");
        		_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
        		_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
        		_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
        		_subassemblyProxy = Activator.CreateInstance(proxyType);
        	} catch (Exception) {
        	}
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
        	// The true argument asks for debug information, and GenerateExecutable false makes the
        	// output a class library.
        	CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
        	parameters.GenerateExecutable = false;
        	using (CSharpCodeProvider provider = new CSharpCodeProvider()) {
        		CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
        		if (results.Errors.HasErrors) {
        			// Every compiler error is joined into the message, one per line. Warnings
        			// alone do not throw.
        			throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
        		}
        	}
        }

        /// <summary>
        /// Invokes the proxy's parameterless Draw on the shared instance, and the result of the
        /// call is not returned.
        /// </summary>
        public void Draw()
        {
        	_DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Like Draw, this forwards to the proxy's method of the same name with no arguments.
        /// </summary>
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

        public ShoulderExtendAll()
        {
        }
    }
}
