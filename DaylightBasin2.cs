/*
 * Loads a proxy assembly stored beside this assembly, generating it when needed, and forwards four
 * instance calls to one shared proxy object through reflection. The static constructor compiles
 * the proxy when the DLL is missing, or when the template next to the application executable is
 * newer than the DLL. Before compiling, it fills the template's placeholders with fixed values. It
 * then caches the proxy type's methods and one instance in static fields shared by every
 * DaylightBasin2 object. Each public method invokes its cached method without arguments and
 * discards the result.
 */
namespace Subassembly {
	using System;
	using System.CodeDom.Compiler;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using Microsoft.CSharp;
	
	internal class DaylightBasin2 {
		
		/// <summary>
		/// One proxy instance shared by all DaylightBasin2 objects; it stays null if loading fails
		/// before CreateInstance.
		/// </summary>
		private static object _subassemblyProxy;

		private static MethodInfo _DrawMethod;

		private static MethodInfo _GetLogicalNamesMethod;

		private static MethodInfo _GetInputParametersMethod;

		private static MethodInfo _GetOutputParametersMethod;
		
		static DaylightBasin2() {
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string proxyDllPath = Path.Combine(assemblyDirectory, "1876b0dc0ba54a8d811a74d98975c183_Proxy.dll");
			string applicationDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			string templatePath = Path.Combine(applicationDirectory, "ProxyDllTemplate.tpl");
			bool rebuild = false;
			if (!File.Exists(proxyDllPath)) {
				rebuild = true;
			} else {
				// With a proxy present but no template, the existing proxy is loaded as it is.
				if (!File.Exists(templatePath)) {
					InitializeMethods(proxyDllPath);
					return;
				}
				DateTime proxyWriteTime = File.GetLastWriteTime(proxyDllPath);
				DateTime templateWriteTime = File.GetLastWriteTime(templatePath);
				// A template written after the proxy forces a rebuild; equal times keep the
				// existing DLL.
				if (proxyWriteTime < templateWriteTime) {
					rebuild = true;
				}
			}
			if (rebuild) {
				string template = File.ReadAllText(templatePath);
				string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "DaylightBasin2");
				sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "1876b0dc0ba54a8d811a74d98975c183");
				sourceCode = sourceCode.Replace("%Version_Proxy%", "10.0.1111.0");
				string[] references = new string[] {
					"System.Windows.Forms.dll",
					"Microsoft.CSharp.dll",
					"System.dll"
				};
				// The existing DLL is removed before compiling, so the output path is written
				// fresh.
				if (File.Exists(proxyDllPath)) {
					File.Delete(proxyDllPath);
				}
				CompileCodes(sourceCode, references, proxyDllPath);
			}
			InitializeMethods(proxyDllPath);
		}
		
		/// <summary>
		/// Any exception is caught and ignored, leaving only the fields assigned before the
		/// failure; for example, if GetType throws, all five stay null.
		/// </summary>
		private static void InitializeMethods(string dllFile) {
			try {
				Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
				Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DaylightBasin2", true);
				_DrawMethod = proxyType.GetMethod("Draw");
				_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(proxyType);
			} catch (Exception) {
			}
		}
		
		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath) {
			// The third argument asks for debug information, and GenerateExecutable false makes
			// the output a library.
			CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			parameters.GenerateExecutable = false;
			using (CSharpCodeProvider provider = new CSharpCodeProvider()) {
				CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
				// Every compiler message goes into the exception text; the exception leaves the
				// static constructor, so InitializeMethods is not reached.
				if (results.Errors.HasErrors) {
					StringBuilder errors = new StringBuilder();
					foreach (CompilerError error in results.Errors) {
						errors.AppendLine(error.ToString());
					}
					throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
				}
			}
		}
		
		/// <summary>
		/// The call uses the shared static proxy instance, so every DaylightBasin2 object reaches
		/// the same proxy.
		/// </summary>
		public void Draw() {
			_DrawMethod.Invoke(_subassemblyProxy, null);
		}
		
		public void GetLogicalNames() {
			_GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
		}
		
		public void GetOutputParameters() {
			_GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
		}
		
		public void GetInputParameters() {
			_GetInputParametersMethod.Invoke(_subassemblyProxy, null);
		}
		
		public DaylightBasin2() {
			 
		}
	}
}
#pragma warning restore 1591
