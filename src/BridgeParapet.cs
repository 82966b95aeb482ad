/*
 * Builds a proxy assembly at run time from a text template beside the host executable, loads it by
 * reflection, and forwards four parameterless calls to one shared instance of the proxy type. The
 * static constructor runs once before first use. It recompiles the DLL when the DLL is missing or
 * older than the template, then looks up the methods and creates the instance. All state is
 * static, so every BridgeParapet object delegates to the same proxy.
 */
#pragma warning disable 1591
                        
namespace Subassembly
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Microsoft.CSharp;
    using System.CodeDom.Compiler;
    using System.Windows.Forms;

    internal class BridgeParapet
    {
        private static object _subassemblyProxy = null;
        
        private static System.Reflection.MethodInfo _DrawMethod = null;

        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;

        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;

        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        static BridgeParapet()
        {
            string cmdDllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllFile = Path.Combine(cmdDllFolder, @"f91858fd5ada469198ad23adc27c4f0f_Proxy.dll");

            string exeFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string codeTemplateFile = Path.Combine(exeFolder, @"ProxyDllTemplate.tpl");

            // Example: if the DLL exists and the template was written after it, dllTime <
            // codeFileTime and the DLL is rebuilt. If there is no template file, an existing DLL
            // is kept as it is.
            bool recompileDll = false;
            if (!File.Exists(proxyDllFile))
                recompileDll = true;
            else if (File.Exists(codeTemplateFile))
            {
                DateTime dllTime = File.GetLastWriteTime(proxyDllFile);
                DateTime codeFileTime = File.GetLastWriteTime(codeTemplateFile);
                if (dllTime < codeFileTime)
                    recompileDll = true;
            }

            if (recompileDll)
            {
                string codeTemplate = File.ReadAllText(codeTemplateFile);
                // Placeholders are filled by plain text substitution, so a token spelled
                // differently in the template stays unchanged in the compiled source.
                string sourceCodes = codeTemplate.Replace("%SubassemblyClassName_Proxy%", "BridgeParapet");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "f91858fd5ada469198ad23adc27c4f0f");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.4.1358.0");

                string[] assembliesReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                if (File.Exists(proxyDllFile))
                    File.Delete(proxyDllFile);

                // An exception from reading, deleting or compiling escapes the static constructor.
                // The runtime then reports it as a TypeInitializationException on first use of the
                // class.
                CompileCodes(sourceCodes, assembliesReferenced, proxyDllFile);
            }

            InitializeMethods(proxyDllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any exception from loading, type lookup, method lookup or construction is caught, so
            // the static constructor completes. Fields assigned before the failure keep their
            // values and the rest stay null.
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, and that exception
                // lands in the catch below.
                Type type = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.BridgeParapet", true);

                // GetMethod with only a name finds public methods and throws if the name is
                // overloaded.
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The "true" argument asks the compiler for debug information.
            CompilerParameters options = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            options.GenerateExecutable = false;

            using (CSharpCodeProvider codeProvider = new CSharpCodeProvider())
            {
                CompilerResults cr = codeProvider.CompileAssemblyFromSource(options, sourceCodes);

                if (cr.Errors.HasErrors)
                {
                    // The message holds a fixed header followed by every compiler error, one per
                    // line.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Each forwarding method invokes with no arguments, so the proxy's methods must take no
        /// parameters. Any return value is discarded.
        /// </summary>
        public void Draw()
        {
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
#pragma warning restore 1591
