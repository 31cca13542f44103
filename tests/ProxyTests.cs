/*
 * Each subassembly name and layout id pair is run through the host in a child process, inside a
 * temporary directory that holds copies of the host, Subassembly.dll and the proxy template. The
 * tests then check the proxy dll named after the id: it is built on first use and its four
 * forwarded calls print name, method, id and version. It is reused while newer than the template
 * and rebuilt once the template is newer. It still loads with no template, and it is absent when
 * the template won't compile or is missing from the start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    public class ProxyTests : IDisposable
    {
        // Name and layout id.
        public static IEnumerable<object[]> Subassemblies = new[]
        {
            new object[] { "DaylightBasin2", "1876b0dc0ba54a8d811a74d98975c183" },
            new object[] { "Ditch", "f07e24942dfa460bbaeebcef78c8150d" },
            new object[] { "DaylightRockCut", "f6c2f9443e354fa0ae478134b2e9a6cd" },
            new object[] { "ShoulderExtendAll", "75ccd897b3784781af5fa957554eec3e" },
            new object[] { "DaylightBench", "1e4c364335334ef69a1d0a71f621bbf0" },
            new object[] { "ShoulderExtendSubbase", "bb6fd430194c4560888af0e3280c055f" },
            new object[] { "MedianRaisedWithCrown", "c53ac4a838344a92a1235d1eca3f1741" },
            new object[] { "ChannelParabolicBottom", "992269570f7646eaa34ee34e40a584e7" },
            new object[] { "UrbanCurbGutterGeneral", "0abb5fa5764c408ea41558ff0046d5bd" },
            new object[] { "DaylightMultipleSurface", "71261fd77e8b46508438a16bc9696277" },
            new object[] { "MedianConstantSlopeWithBarrier", "7354dd0dd44b4458a15151b22f72fccd" },
            new object[] { "MedianDepressedShoulderExt", "1657068061b7482ab9f75b5588009480" },
            new object[] { "DaylightInsideROW", "fe3e3e22a22a4efd8c2a6631941bcad1" },
            new object[] { "MedianFlushWithBarrier", "27a69f3b0a894816956980fa91eaf95c" },
            new object[] { "DaylightMinOffset", "2eb095d8073445f280207c595db8a0ad" },
        };

        /// <summary>
        /// A fresh GUID per instance keeps each test's proxies apart, since xUnit builds a new
        /// class instance for every test case.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private string Template => Path.Combine(_dir, "ProxyDllTemplate.tpl");

        /// <summary>
        /// For example, id "abc" gives "abc_Proxy.dll" inside the test directory.
        /// </summary>
        private string Proxy(string id) => Path.Combine(_dir, id + "_Proxy.dll");

        public ProxyTests()
        {
            Directory.CreateDirectory(_dir);
            // File.Copy throws if any of these is missing from the test output directory, failing
            // the test before the host runs.
            foreach (string file in new[] { "SubassemblyHost.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_dir, file));
        }

        /// <summary>
        /// The recursive delete also removes proxies the host wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private (int ExitCode, string Output, string Errors) Run(string name)
        {
            // The working directory is the copy directory, so the host exe, Subassembly.dll and
            // the template are all found there.
            var start = new ProcessStartInfo("mono", "SubassemblyHost.exe " + name)
            {
                WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (Process host = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a full pipe on
                // either stream cannot block the child.
                var errors = host.StandardError.ReadToEndAsync();
                string output = host.StandardOutput.ReadToEnd();
                // Both streams are drained first, so this wait only has to collect the exit code.
                host.WaitForExit();
                return (host.ExitCode, output, errors.Result);
            }
        }

        // Runs once, then rewrites the template's text and dates it an hour from the proxy's write time.
        private (string Output, DateTime ProxyTime) RunThenEditTemplate(string name, string id, int hours)
        {
            string first = Run(name).Output;
            DateTime proxyTime = File.GetLastWriteTime(Proxy(id));
            // This inserts " edited" before the closing quote of the version text; a rebuilt proxy
            // then prints "10.0.1111.0 edited".
            File.WriteAllText(Template, File.ReadAllText(Template).Replace("%Version_Proxy%\"", "%Version_Proxy% edited\""));
            // With -1 the template is an hour older than the proxy, and with +1 it is an hour
            // newer.
            File.SetLastWriteTime(Template, proxyTime.AddHours(hours));
            return (first, proxyTime);
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void FirstUseBuildsProxyAndForwardsTheFourCalls(string name, string id)
        {
            var run = Run(name);

            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Proxy(id)));
            // One line per host call, such as name + ".Draw " + id + " 10.0.1111.0", in the order
            // the host invokes them.
            string[] expected = Array.ConvertAll(new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" },
                method => name + "." + method + " " + id + " 10.0.1111.0");
            // Trim drops the final newline, so splitting on '\n' leaves exactly four lines.
            Assert.Equal(expected, run.Output.Trim().Split('\n'));
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void ProxyNewerThanTemplateIsReused(string name, string id)
        {
            var first = RunThenEditTemplate(name, id, -1);

            Assert.Equal(first.Output, Run(name).Output);
            // An unchanged write time together with unchanged output shows the proxy was not
            // rebuilt.
            Assert.Equal(first.ProxyTime, File.GetLastWriteTime(Proxy(id)));
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void TemplateNewerThanProxyRebuildsIt(string name, string id)
        {
            RunThenEditTemplate(name, id, 1);

            // Only the Draw line is checked, since its " edited" suffix can only come from a proxy
            // rebuilt from the edited template.
            Assert.Contains(name + ".Draw " + id + " 10.0.1111.0 edited", Run(name).Output);
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void ProxyWithoutTemplateIsLoaded(string name, string id)
        {
            string first = Run(name).Output;
            // The proxy from the first run stays; only its template is removed.
            File.Delete(Template);

            var run = Run(name);

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(first, run.Output);
            Assert.True(File.Exists(Proxy(id)));
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void TemplateThatDoesNotCompileLeavesNoProxy(string name, string id)
        {
            // The class-name placeholder is kept but the body is invalid, so compiling the proxy
            // must fail.
            File.WriteAllText(Template, "public class %SubassemblyClassName_Proxy% { not code }");

            var run = Run(name);

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Failed to compile assembly from source!", run.Errors);
            Assert.False(File.Exists(Proxy(id)));
        }

        [Theory, MemberData(nameof(Subassemblies))]
        public void NeitherProxyNorTemplateFails(string name, string id)
        {
            File.Delete(Template);

            var run = Run(name);

            Assert.NotEqual(0, run.ExitCode);
            // The error output is expected to name the template file that could not be found.
            Assert.Contains("ProxyDllTemplate.tpl", run.Errors);
            Assert.False(File.Exists(Proxy(id)));
        }
    }
}
