/*
 * Checks that loading the library builds a proxy assembly from the template in the host's folder,
 * and that the output names each host call. Each case copies the built host, template and library
 * into two new temporary folders. Run starts the host under mono and returns its exit code and
 * combined output. The cases cover where the proxy is written, when it is reused or rebuilt by the
 * template's write time, and what a failed compile leaves behind.
 */
namespace Subassembly.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    // Each case runs the stand-in host as its own mono process, with the host and its template
    // in one folder and the library in another, since the bridge sets up once per process.
    public class BridgeParapetTests
    {
        /// <summary>
        /// Climbs four folders up from the test binaries to reach the built host, template and
        /// library, so changing either project's output path breaks every case.
        /// </summary>
        private static readonly string Built = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "bin", "Debug", "net48");

        /// <summary>
        /// xUnit makes a new instance per test, so each case starts with empty folders of its own.
        /// </summary>
        private readonly string _hostFolder = Directory.CreateTempSubdirectory().FullName;

        private readonly string _libraryFolder = Directory.CreateTempSubdirectory().FullName;

        private string Template => Path.Combine(_hostFolder, "ProxyDllTemplate.tpl");

        private string Proxy => Path.Combine(_libraryFolder, "f91858fd5ada469198ad23adc27c4f0f_Proxy.dll");

        public BridgeParapetTests()
        {
            File.Copy(Path.Combine(Built, "Host.exe"), Path.Combine(_hostFolder, "Host.exe"));
            File.Copy(Path.Combine(Built, "ProxyDllTemplate.tpl"), Template);
            File.Copy(Path.Combine(Built, "BridgeParapet.dll"), Path.Combine(_libraryFolder, "BridgeParapet.dll"));
        }

        private (int ExitCode, string Output) Run()
        {
            // Both paths are quoted so folders with spaces reach the host as single arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", $"\"{Path.Combine(_hostFolder, "Host.exe")}\" \"{Path.Combine(_libraryFolder, "BridgeParapet.dll")}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Reading stderr asynchronously while stdout is drained keeps either full pipe
                // from blocking the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void FirstLoadCompilesProxyBesideLibraryAndForwardsEachCall()
        {
            (int exitCode, string output) = Run();

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Proxy));
            // The proxy must appear beside the library and never beside the host and its template.
            Assert.False(File.Exists(Path.Combine(_hostFolder, Path.GetFileName(Proxy))));
            foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                Assert.Contains(call + " f91858fd5ada469198ad23adc27c4f0f 13.4.1358.0", output);
        }

        [Fact]
        public void LaterLoadReusesProxyUntilTemplateIsNewer()
        {
            Run();
            DateTime built = File.GetLastWriteTimeUtc(Proxy);
            // A rebuilt proxy would print "Redraw" instead of "Draw", which makes a rebuild
            // visible in the output.
            File.WriteAllText(Template, File.ReadAllText(Template).Replace("\"Draw ", "\"Redraw "));
            File.SetLastWriteTimeUtc(Template, built.AddMinutes(-1));

            // The leading newline keeps this from matching inside "Redraw".
            Assert.Contains("\nDraw f91858fd5ada469198ad23adc27c4f0f", Run().Output);
            Assert.Equal(built, File.GetLastWriteTimeUtc(Proxy));

            File.SetLastWriteTimeUtc(Template, built.AddMinutes(1));
            Assert.Contains("Redraw f91858fd5ada469198ad23adc27c4f0f", Run().Output);

            // With the template gone, the existing proxy is still loaded.
            File.Delete(Template);
            Assert.Contains("Redraw f91858fd5ada469198ad23adc27c4f0f", Run().Output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsLoadAndRemovesOldProxy()
        {
            Run();
            File.WriteAllText(Template, "not C#");
            // The broken template is made newer than the proxy, so a rebuild is attempted.
            File.SetLastWriteTimeUtc(Template, File.GetLastWriteTimeUtc(Proxy).AddMinutes(1));

            (int exitCode, string output) = Run();

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Failed to compile assembly from source!", output);
            Assert.False(File.Exists(Proxy));
        }
    }
}
