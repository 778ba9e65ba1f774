using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Xunit;

// XDG_DATA_HOME moves LocalApplicationData for the whole process, and _saveInProgress is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevia.OfficeAddin.Tests
{
    public class ConnectTests : IDisposable
    {
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "garmevia-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Connect Addin = new Connect();

        public ConnectTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Directory.CreateDirectory(Path.Combine(Data, "Garmevia"));
        }

        public void Dispose() { try { Directory.Delete(Data, true); } catch { } }

        protected void Config(string json) { File.WriteAllText(Path.Combine(Data, "Garmevia", "office-config.json"), json); }
        protected string Log() { return File.ReadAllText(Path.Combine(Data, "Garmevia", "office-addin.log")); }

        class Control : IRibbonControl { public string Id { get; set; } }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RibbonRepurposesSaveAndHidesTabSaveOnlyUnderLockdown(bool lockdown)
        {
            Config("{\"lockdown\": " + (lockdown ? "true" : "false") + "}");
            XDocument ui = XDocument.Parse(Addin.GetCustomUI("Microsoft.Word.Document"));
            var all = ui.Descendants().ToList();
            Assert.Equal(new[] { "OnSaveCommand", "OnSaveCommand" },
                all.Where(e => e.Name.LocalName == "command").Select(e => (string)e.Attribute("onAction")));
            Assert.Equal("OnGarmeviaSaveBackstage", (string)all.Single(e => (string)e.Attribute("id") == "GarmeviaSaveAs").Attribute("onAction"));
            Assert.Equal(lockdown, all.Any(e => (string)e.Attribute("idMso") == "TabSave" && (string)e.Attribute("visible") == "false"));
            Assert.Contains("GetCustomUI: Microsoft.Word.Document (lockdown=" + lockdown + ")", Log());
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("{\"addButton\": false, \"lockdown\": false}", false)]
        [InlineData("{\"addButton\": true}", true)]
        [InlineData("{\"lockdown\": TRUE}", true)]
        public void ButtonIsVisibleWithAddButtonOrLockdown(string config, bool visible)
        {
            if (config != null) Config(config);
            Assert.Equal(visible, Addin.OnGetGarmeviaButtonVisible(null));
        }

        [Fact]
        public void LogoIsEmbeddedAndLoadsAsImage()
        {
            var asm = typeof(Connect).Assembly;
            string name = asm.GetManifestResourceNames().Single(n => n.EndsWith("garmevia-logo.png"));
            using (Stream s = asm.GetManifestResourceStream(name))
            using (Image logo = Image.FromStream(s))
                Assert.True(logo.Width > 0);
            // Under Mono the AxHost conversion is not implemented: the callback logs and returns null.
            Addin.OnGetGarmeviaImage(null);
        }

        [Theory]
        [InlineData(null, "FileSave")]
        [InlineData("{\"interceptSave\": false, \"lockdown\": false}", "FileSave")]
        [InlineData("{\"interceptSave\": true}", "FileSaveAs")]
        [InlineData("{\"interceptSave\": true}", "FileSave")] // intercepted, but no active document
        public void SaveIsLeftToTheHost(string config, string command)
        {
            if (config != null) Config(config);
            bool cancelDefault = true;
            Addin.OnSaveCommand(new Control { Id = command }, ref cancelDefault);
            Assert.False(cancelDefault);
        }
    }
}
