using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Extensibility;
using OfficeHost;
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

        [Theory]
        [InlineData("word", "Word", "a.docx")]
        [InlineData("excel", "Excel", "a.xlsx")]
        [InlineData("powerpoint", "PowerPoint", "a.pptx")]
        public void LoadsIntoEachHostAndLetsGoOnDisconnection(string hostName, string host, string file)
        {
            Application app = Application.Create(hostName);
            string path = Path.Combine(Data, file);
            File.WriteAllText(path, "content");
            app.Open(path);
            Array custom = new object[0];
            Config("{\"interceptSave\": true}");
            bool cancelDefault = true;

            Addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            Addin.OnSaveCommand(new RibbonControl("FileSave"), ref cancelDefault);
            Assert.Contains("OnConnection: host=" + host + " ", Log());
            Assert.Contains("RunGarmeviaSave host=" + host + " doc='" + file + "' -> action=passthrough", Log());

            Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            File.Delete(Path.Combine(Data, "Garmevia", "office-addin.log"));
            Addin.OnSaveCommand(new RibbonControl("FileSave"), ref cancelDefault);
            Assert.False(cancelDefault);
            Assert.False(File.Exists(Path.Combine(Data, "Garmevia", "office-addin.log")));
        }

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
        public void SaveIsLeftToTheHost(string config, string command)
        {
            if (config != null) Config(config);
            bool cancelDefault = true;
            Addin.OnSaveCommand(new RibbonControl(command), ref cancelDefault);
            Assert.False(cancelDefault);
        }
    }
}
