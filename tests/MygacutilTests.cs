/*
 * Runs the built mygacutil.exe under mono as a child process and checks the files it leaves
 * behind. MONO_GAC_PREFIX and MONO_REGISTRY_PATH point at a folder under the temp path that each
 * test instance names afresh, and Dispose deletes it. xUnit makes one instance per test, so no
 * test sees another's GAC or registry. GacFolder rebuilds the path where gacutil puts a
 * strong-named assembly. ComClassValues follows the ProgId key to the CLSID key in Mono's
 * file-backed registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    // Runs the built mygacutil.exe under Mono as a user does, with the GAC and the registry in a
    // fresh folder of its own.
    public class MygacutilTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets its own root.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "mygacutil-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Used where a strong name is needed: gacutil installs only strong-named assemblies, and
        /// GacFolder needs its public key token.
        /// </summary>
        private readonly string m_strongNamed = typeof(Assert).Assembly.Location;
        /// <summary>
        /// The COM tests expect this class to be among the registered classes.
        /// </summary>
        private readonly string m_comAssembly = typeof(MygacutilTests).Assembly.Location;

        /// <summary>
        /// Directory.Delete throws on a missing folder, hence the Exists check.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        private void Run(params string[] args)
        {
            // The arguments are joined with single spaces and not quoted; mygacutil.exe must sit
            // beside the test binaries.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mygacutil.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            // With this set, gacutil gets "-gacdir <prefix>/lib", so the GAC lands under
            // m_root/gac/lib/mono/gac, the path GacFolder builds.
            start.EnvironmentVariables["MONO_GAC_PREFIX"] = Path.Combine(m_root, "gac");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_root, "registry");
            // No display: an error dialog fails at once instead of waiting for a click.
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // the child; the 60 s limit then fails the test instead of hanging it.
                string errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.True(process.ExitCode == 0, errors);
            }
        }

        private string GacFolder()
        {
            AssemblyName name = AssemblyName.GetAssemblyName(m_strongNamed);
            // The token bytes become dash-separated upper-case hex; for example, 0xAB, 0x01 gives
            // "AB-01", then "ab01".
            string token = BitConverter.ToString(name.GetPublicKeyToken()).Replace("-", "").ToLowerInvariant();
            // A culture-neutral assembly leaves the culture empty between the two underscores of
            // "<version>__<token>".
            return Path.Combine(m_root, "gac", "lib", "mono", "gac", name.Name, name.Version + "__" + token);
        }

        private string ComClassValues()
        {
            string classes = Path.Combine(m_root, "registry", "ClassesRoot");
            // Mono keeps each key as a lower-cased folder with a values.xml; the ProgId key is the
            // class's full name, because the class has no ProgIdAttribute.
            string progId = Path.Combine(classes, typeof(MygacutilTests).FullName.ToLowerInvariant(), "clsid", "values.xml");
            if (!File.Exists(progId))
                return null;
            // The key's default value holds the braced CLSID; it is lower-cased to match the
            // folder name.
            string clsid = System.Xml.Linq.XElement.Load(progId).Element("value").Value.ToLowerInvariant();
            return File.ReadAllText(Path.Combine(classes, "clsid", clsid, "inprocserver32", "values.xml"));
        }

        [Fact]
        public void GacInstallsTheAssembly()
        {
            Run("-gac", m_strongNamed);
            Assert.True(File.Exists(Path.Combine(GacFolder(), Path.GetFileName(m_strongNamed))));
        }

        [Fact]
        public void BarePathInstallsTheAssembly()
        {
            Run(m_strongNamed);
            Assert.True(File.Exists(Path.Combine(GacFolder(), Path.GetFileName(m_strongNamed))));
        }

        [Fact]
        public void RgacRemovesTheAssembly()
        {
            Run("-gac", m_strongNamed);
            Run("-rgac", m_strongNamed);
            // Removal takes out the version folder itself, not only the file.
            Assert.False(Directory.Exists(GacFolder()));
        }

        [Fact]
        public void RegasmRegistersThePublicClasses()
        {
            Run("-regasm", m_comAssembly);
            string values = ComClassValues();
            Assert.Contains(typeof(MygacutilTests).FullName, values);
            Assert.Contains(new Uri(m_comAssembly).AbsoluteUri, values);
        }

        [Fact]
        public void UnregasmRemovesTheKeys()
        {
            Run("-regasm", m_comAssembly);
            Run("-unregasm", m_comAssembly);
            Assert.Null(ComClassValues());
        }
    }
}
