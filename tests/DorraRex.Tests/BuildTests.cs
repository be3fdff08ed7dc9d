/*
 * Loads the built DorraRex.exe from the test output folder and checks it without starting WPF: one
 * test lists the names in its compiled resource bundle, the other searches its raw bytes for the
 * administrator manifest level.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace DorraRex.Tests
{
    /// <summary>
    /// 检查生成的 DorraRex.exe 带有窗口所加载的一切（WPF 本身不在此运行）
    /// </summary>
    public class BuildTests
    {
        private readonly string exeFile = Path.Combine(AppContext.BaseDirectory, "DorraRex.exe");

        [Fact]
        public void ExeCarriesWindowAndImages()
        {
            Assembly assembly = Assembly.LoadFile(this.exeFile);
            using (Stream stream = assembly.GetManifestResourceStream("DorraRex.g.resources"))
            {
                Assert.NotNull(stream);
                // Only the entry keys are read; each is a resource name, and resource contents are
                // never opened.
                string[] names = new ResourceReader(stream).Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToArray();
                Assert.Contains("windowinstaller.baml", names);
                Assert.Contains("close.png", names);
                Assert.Contains("min.png", names);
                Assert.Contains("uninstall.ico", names);
            }
        }

        [Fact]
        public void ExeRequiresAdministrator()
        {
            // Decoding the whole binary as UTF-8 leaves the embedded manifest's ASCII text intact,
            // so a plain substring search finds it.
            string exe = Encoding.UTF8.GetString(File.ReadAllBytes(this.exeFile));
            Assert.Contains("level=\"requireAdministrator\"", exe);
        }
    }
}
