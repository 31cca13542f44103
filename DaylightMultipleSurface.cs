namespace Subassembly
{
  using System;

  internal class DaylightMultipleSurface
  {
    private static object _subassemblyProxy = null;
    private static System.Reflection.MethodInfo _DrawMethod = null;
    private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
    private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
    private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

    /// <summary>
    /// The static constructor to compile and initialize the proxy class.
    /// </summary>
    static DaylightMultipleSurface()
    {
      //generate the proxy *_Proxy.dll on the fly if need to
      string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      string proxyDLLFile = System.IO.Path.Combine(dir, "71261fd77e8b46508438a16bc9696277_Proxy.dll");
      
      //template file next to the executable
      string executablePath = System.Windows.Forms.Application.ExecutablePath;
      // The template is looked up next to the host executable, while the library sits next to this
      // assembly, and these can be different folders.
      string executableDir = System.IO.Path.GetDirectoryName(executablePath);
      string templateFile = System.IO.Path.Combine(executableDir, "ProxyDllTemplate.tpl");

      bool needsCompile = false;

      if (System.IO.File.Exists(proxyDLLFile))
      {
        if (System.IO.File.Exists(templateFile))
        {
          DateTime proxyDLLTimestamp = System.IO.File.GetLastWriteTime(proxyDLLFile);
          DateTime templateTimestamp = System.IO.File.GetLastWriteTime(templateFile);
          // Rebuilds only when the template is strictly newer than the library, so equal
          // timestamps keep the existing library.
          if (proxyDLLTimestamp < templateTimestamp)
          {
            needsCompile = true;
          }
        }
        else
        {
          // With a library present but no template, the existing library is loaded as it is.
          InitializeMethods(proxyDLLFile);
          return;
        }
      }
      else
      {
        // A missing library always triggers a build, and ReadAllText then throws if the template
        // is also absent; from a static constructor that surfaces as a
        // TypeInitializationException.
        needsCompile = true;
      }

      if (needsCompile)
      {
        //edit and compile proxy DLL codes
        string sourceCodes = System.IO.File.ReadAllText(templateFile);
        sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "DaylightMultipleSurface");
        sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "71261fd77e8b46508438a16bc9696277");
        sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.0.1111.0");
        
        //get ref list
        string[] refAssemblies = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
        
        // The old library is removed before compiling so the compiler writes a fresh file at the
        // same path.
        if (System.IO.File.Exists(proxyDLLFile)) System.IO.File.Delete(proxyDLLFile);
        
        //compile proxy DLL
        CompileCodes(sourceCodes, refAssemblies, proxyDLLFile);
      }

      InitializeMethods(proxyDLLFile);
    }

    private static void InitializeMethods(string dllFile)
    {
      try
      {
        System.Reflection.Assembly dll = System.Reflection.Assembly.LoadFrom(dllFile);
        Type scriptClass = dll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DaylightMultipleSurface", true);
        _DrawMethod = scriptClass.GetMethod("Draw");
        _GetLogicalNamesMethod = scriptClass.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = scriptClass.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = scriptClass.GetMethod("GetOutputParameters");
        // The instance is created last, so it is non-null only if the type and all four method
        // lookups ran without throwing.
        _subassemblyProxy = System.Activator.CreateInstance(scriptClass);

      }
      catch (Exception)
      {

        // Load or lookup failures are swallowed, leaving whatever fields were set before the
        // failure and a null proxy instance.
        return;
      }
    }

    /// <summary>
    /// Compiles the source codes into a DLL
    /// </summary>
    /// <param name="sourceCodes"></param>
    /// <param name="assembliesReferenced"></param>
    /// <param name="outputDLLPath"></param>
    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      // The third argument asks the compiler to include debug information.
      System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
      cp.GenerateExecutable = false;
      using (Microsoft.CSharp.CSharpCodeProvider codeProvider = new Microsoft.CSharp.CSharpCodeProvider())
      {
        System.CodeDom.Compiler.CompilerResults cr = codeProvider.CompileAssemblyFromSource(cp, new string[] { sourceCodes });
        if (cr.Errors.HasErrors)
        {
          // Compile errors are rethrown with the error list appended, which aborts the static
          // constructor.
          throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(cr.Errors)));
        }
      }
    }

    
    /// <summary>
    /// Calls the proxy's Draw method.
    /// </summary>
    public void Draw()
    {
      // The proxy methods are invoked with no arguments on the single shared instance.
      _DrawMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Calls the proxy's GetLogicalNames method.
    /// </summary>
    public void GetLogicalNames()
    {
      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Calls the proxy's GetOutputParameters method.
    /// </summary>
    public void GetOutputParameters()
    {
      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// Calls the proxy's GetInputParameters method.
    /// </summary>
    public void GetInputParameters()
    {
      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
    }
  }
}
