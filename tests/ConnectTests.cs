/*
 * Runs the add-in's Connect class against the OfficeHost application objects and a CompanionServer
 * in the same process. Each test points XDG_DATA_HOME at a fresh temporary folder, writes
 * office-config.json there when it needs a configuration, and reads back office-addin.log. Tests
 * that involve a save start the companion server first, so its ipc.json exists before the add-in
 * connects. A save is driven straight through OnSaveCommand, and the test then checks the
 * companion's output, the storage folder and the host's active document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CompanionApp;
using Extensibility;
using OfficeHost;
using Xunit;

// XDG_DATA_HOME moves LocalApplicationData for the whole process, and _saveInProgress is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevia.OfficeAddin.Tests
{
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, add-in and
        /// companion output.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "garmevia-test-" + Guid.NewGuid().ToString("N"));
        readonly Connect _addin = new Connect();
        readonly StringWriter _companion = new StringWriter();
        CompanionServer _server;

        public ConnectTests()
        {
            // This must be set before a CompanionServer is built, because the server writes
            // ipc.json under LocalApplicationData and that now resolves under _data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            Directory.CreateDirectory(Path.Combine(_data, "Garmevia"));
        }

        public void Dispose()
        {
            // Closing the listener ends the server's background thread. A failed folder delete is
            // ignored so that cleanup cannot fail the test.
            if (_server != null) _server.Dispose();
            try { Directory.Delete(_data, true); } catch { }
        }

        void Config(string json) { File.WriteAllText(Path.Combine(_data, "Garmevia", "office-config.json"), json); }
        string Log() { return File.ReadAllText(Path.Combine(_data, "Garmevia", "office-addin.log")); }
        /// <summary>
        /// Takes the rest of the first "SaveAs OK: " log line as the temporary copy's path, trimmed
        /// of any trailing line-end characters. With no such line it gives the empty string.
        /// </summary>
        string TempCopy() { return Regex.Match(Log(), "SaveAs OK: (.*)").Groups[1].Value.Trim(); }
        string Storage(params string[] path) { return Path.Combine(_data, "storage", Path.Combine(path)); }
        /// <summary>
        /// The companion answers /save-target with the given action, slug "clientes" and folder
        /// "2026", so an upload lands in storage/clientes/2026/&lt;fileName&gt;, where the
        /// assertions look for it.
        /// </summary>
        void StartCompanion(string action) { _server = new CompanionServer(Storage(), action, "clientes", "2026", _companion); }

        // The host has the file open and the add-in loaded, as OfficeHost does.
        Application Load(string hostName, string file)
        {
            Application app = Application.Create(hostName);
            // The non-ASCII content is compared later with the stored or reopened copy, which
            // shows the bytes arrive unchanged.
            File.WriteAllText(Path.Combine(_data, file), "conteúdo");
            app.Open(Path.Combine(_data, file));
            Array custom = new object[0];
            _addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return app;
        }

        bool Save(string command)
        {
            // Starting from true means a false result can only come from the add-in writing the
            // flag.
            bool cancelDefault = true;
            _addin.OnSaveCommand(new RibbonControl(command), ref cancelDefault);
            return cancelDefault;
        }

        [Theory]
        [InlineData("word", "Word", "a.docx")]
        [InlineData("excel", "Excel", "a.xlsx")]
        [InlineData("powerpoint", "PowerPoint", "a.pptx")]
        public void LoadsIntoEachHostAndLetsGoOnDisconnection(string hostName, string host, string file)
        {
            Config("{\"interceptSave\": true}");
            Load(hostName, file);
            Save("FileSave");
            Assert.Contains("OnConnection: host=" + host + " ", Log());
            Assert.Contains("RunGarmeviaSave host=" + host + " doc='" + file + "' -> action=passthrough", Log());

            Array custom = new object[0];
            _addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            // With the log deleted, its absence afterwards shows that OnSaveCommand neither takes
            // over nor logs once the add-in is disconnected.
            File.Delete(Path.Combine(_data, "Garmevia", "office-addin.log"));
            Assert.False(Save("FileSave"));
            Assert.False(File.Exists(Path.Combine(_data, "Garmevia", "office-addin.log")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RibbonRepurposesSaveAndHidesTabSaveOnlyUnderLockdown(bool lockdown)
        {
            Config("{\"lockdown\": " + (lockdown ? "true" : "false") + "}");
            XDocument ui = XDocument.Parse(_addin.GetCustomUI("Microsoft.Word.Document"));
            var all = ui.Descendants().ToList();
            // The UI holds exactly two command elements, and both are routed to OnSaveCommand.
            Assert.Equal(new[] { "OnSaveCommand", "OnSaveCommand" },
                all.Where(e => e.Name.LocalName == "command").Select(e => (string)e.Attribute("onAction")));
            Assert.Equal("OnGarmeviaSaveBackstage", (string)all.Single(e => (string)e.Attribute("id") == "GarmeviaSaveAs").Attribute("onAction"));
            Assert.Equal(lockdown, all.Any(e => (string)e.Attribute("idMso") == "TabSave" && (string)e.Attribute("visible") == "false"));
            // String concatenation formats the bool as "True" or "False", so the expected log text
            // reads, for example, "lockdown=True".
            Assert.Contains("GetCustomUI: Microsoft.Word.Document (lockdown=" + lockdown + ")", Log());
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("{\"addButton\": false, \"lockdown\": false}", false)]
        [InlineData("{\"addButton\": true}", true)]
        [InlineData("{\"lockdown\": TRUE}", true)]
        public void ButtonIsVisibleWithAddButtonOrLockdown(string config, bool visible)
        {
            // A null case writes no config file at all. The last case shows that the add-in
            // accepts the upper-case TRUE, which is not valid JSON, as lockdown.
            if (config != null) Config(config);
            // The add-in computes the result without reading the control, so the test passes null.
            Assert.Equal(visible, _addin.OnGetGarmeviaButtonVisible(null));
        }

        [Fact]
        public void LogoIsEmbeddedAndLoadsAsImage()
        {
            var asm = typeof(Connect).Assembly;
            string name = asm.GetManifestResourceNames().Single(n => n.EndsWith("garmevia-logo.png"));
            using (Stream s = asm.GetManifestResourceStream(name))
            using (Image logo = Image.FromStream(s))
                Assert.True(logo.Width > 0);
            // The callback finds the logo too; under Mono its AxHost conversion then fails and is logged.
            Assert.Null(_addin.OnGetGarmeviaImage(null));
            Assert.Contains("OnGetGarmeviaImage erro: COM/ActiveX support is not implemented", Log());
        }

        /// <summary>
        /// Takeover needs interceptSave or lockdown, and a companion that answers saveas.
        /// FileSaveAs is taken over only under lockdown. For example, interceptSave with FileSaveAs
        /// gives false, while lockdown with FileSaveAs gives true.
        /// </summary>
        [Theory]
        [InlineData(null, "FileSave", "saveas", false)]
        [InlineData("{\"interceptSave\": false, \"lockdown\": false}", "FileSave", "saveas", false)]
        [InlineData("{\"interceptSave\": true}", "FileSaveAs", "saveas", false)]
        [InlineData("{\"interceptSave\": true}", "FileSave", "saveas", true)]
        [InlineData("{\"lockdown\": true}", "FileSave", "saveas", true)]
        [InlineData("{\"lockdown\": true}", "FileSaveAs", "saveas", true)]
        [InlineData("{\"interceptSave\": true}", "FileSave", "passthrough", false)]
        [InlineData("{\"interceptSave\": true}", "FileSave", null, false)] // no companion app: no ipc.json
        public void SaveIsTakenOverOnlyWhenConfigAndCompanionAppSaySo(string config, string command, string action, bool takenOver)
        {
            if (config != null) Config(config);
            if (action != null) StartCompanion(action);
            Application app = Load("word", "a.docx");
            Assert.Equal(takenOver, Save(command));
            // A takeover both uploads the file into storage and closes the document, which leaves
            // no active document.
            Assert.Equal(takenOver, File.Exists(Storage("clientes", "2026", "a.docx")));
            Assert.Equal(takenOver, app.Active == null);
        }

        // The name has an accent, quotes and a backslash, which must reach the companion app unchanged.
        [Theory]
        [InlineData("word", "Relatório \"final\" \\ 1.docx")]
        [InlineData("excel", "Planilha \"março\" \\ 1.xlsx")]
        [InlineData("powerpoint", "Apresentação \"nova\" \\ 1.pptx")]
        public void SaveAsUploadsATempCopyInEachHost(string hostName, string file)
        {
            Config("{\"interceptSave\": true}");
            StartCompanion("saveas");
            Application app = Load(hostName, file);
            Assert.True(Save("FileSave"));
            // The trailing space pins the end of fileName, because the companion writes "
            // fullName=" right after it.
            Assert.Contains("save-target: app=" + hostName + " source=command fileName=" + file + " ", _companion.ToString());
            Assert.Equal("conteúdo", File.ReadAllText(Storage("clientes", "2026", file)));
            // The temporary copy keeps the document's own name. After a successful upload the copy
            // is gone.
            Assert.Equal(file, Path.GetFileName(TempCopy()));
            Assert.False(File.Exists(TempCopy()));
            Assert.Null(app.Active); // closed; under Mono the ofe link cannot reopen it
        }

        [Theory]
        [InlineData("word", "a.docx")]
        [InlineData("excel", "a.xlsx")]
        [InlineData("powerpoint", "a.pptx")]
        public void FailedUploadReopensTheTempCopyInEachHost(string hostName, string file)
        {
            Config("{\"interceptSave\": true}");
            // A plain file at the storage path makes the companion's directory creation fail, so
            // it answers 500 and logs the failure.
            File.WriteAllText(Path.Combine(_data, "storage"), "a file where the storage folder should be");
            StartCompanion("saveas");
            Application app = Load(hostName, file);
            Assert.True(Save("FileSave"));
            Assert.Contains("office-upload failed", _companion.ToString());
            // After the failed upload, the add-in reopens its temporary copy, so that copy becomes
            // the active document and keeps the original content.
            Assert.Equal(TempCopy(), app.Active.FullName);
            Assert.Equal("conteúdo", File.ReadAllText(app.Active.FullName));
        }

        [Fact]
        public void BackstageButtonAsksAsButtonAndSaveAsCommand()
        {
            Config("{\"interceptSave\": true}");
            StartCompanion("passthrough");
            Load("word", "a.docx");
            _addin.OnGarmeviaSaveBackstage(new RibbonControl("GarmeviaSaveAs"));
            Save("FileSave");
            // Each of the companion's save-target lines contains the source. Because "." does not
            // match a newline, this requires the button request's line to be followed by the
            // command request's line.
            Assert.Matches("source=button.*\n.*source=command", _companion.ToString());
        }
    }
}
