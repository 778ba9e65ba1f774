/*
 * Hooks the Save and Save As commands of Word, Excel or PowerPoint and adds a backstage button,
 * handing the save decision to a companion app over loopback HTTP. OnConnection keeps the host
 * application object and detects which host it is. GetCustomUI binds FileSave and FileSaveAs to
 * OnSaveCommand and adds the backstage button; both paths lead to RunGarmeviaSave. That method
 * asks the companion for an action, and on "saveas" it saves to a fresh temp folder, closes the
 * document, posts the temp path for upload and reopens the returned web URL, or the local temp
 * copy when no URL comes back. Both office-config.json and ipc.json are re-read on each use, so
 * edits apply without reloading the add-in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Microsoft.CSharp.RuntimeBinder;
using Extensibility;

namespace Garmevia.OfficeAddin
{
    /// <summary>
    /// AutoDispatch exposes the public methods through IDispatch, which is how the callback names
    /// written in the ribbon XML, such as OnSaveCommand, are resolved at run time.
    /// </summary>
    [ComVisible(true)]
    [Guid("F7A3C1E2-9B4D-4E6A-8C1F-2D3E4F5A6B7C")]
    [ProgId("Garmevia.OfficeAddin")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Untyped host Application object, reached only through dynamic calls; it is null before
        /// OnConnection and after OnDisconnection, and ActiveDoc then returns null.
        /// </summary>
        object _app;

        // Host Office detectado no OnConnection (Word/Excel/PowerPoint).
        enum OfficeHost { Unknown, Word, Excel, PowerPoint }
        /// <summary>
        /// Most switches send Unknown to their Word branch through default, but SaveAsHost only
        /// uses SaveAs2 when this is exactly Word, and CloseNoSave uses a bare Close() for Unknown.
        /// </summary>
        OfficeHost _host = OfficeHost.Unknown;

        // ---------------- IDTExtensibility2 ----------------

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                _app = application;
                // DetectHost catches its own probe failures, so an exception reaching the catch
                // below is only logged and leaves the previous host value in place.
                _host = DetectHost(application);
                Log("OnConnection: host=" + _host + " (repurpose FileSave/FileSaveAs via ribbon)");
            }
            catch (Exception e) { Log("OnConnection erro: " + e.Message); }
        }

        // Descobre o host pela propriedade disponível (COM late binding).
        static OfficeHost DetectHost(object application)
        {
            // Each probe reads one collection property; a host without that member throws, the
            // catch swallows it, and the next probe runs. The first probe that succeeds wins, so
            // the order matters: Excel fails on Presentations and returns at Workbooks.
            dynamic app = application;
            try { _ = app.Presentations; return OfficeHost.PowerPoint; } catch { }
            try { _ = app.Workbooks; return OfficeHost.Excel; } catch { }
            try { _ = app.Documents; return OfficeHost.Word; } catch { }
            return OfficeHost.Unknown;
        }
        /// <summary>
        /// Clearing both makes later callbacks find no document, so the save commands fall back to
        /// the native behaviour.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom) { _app = null; _host = OfficeHost.Unknown; }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        // ---------------- Ribbon (CustomUI) ----------------

        public string GetCustomUI(string RibbonID)
        {
            // The TabSave hiding is baked into the returned XML, so it reflects the config at the
            // moment this runs, while the button's visibility is asked again through the
            // getVisible callback.
            OfficeConfig cfg = ReadConfig();
            Log("GetCustomUI: " + RibbonID + " (lockdown=" + cfg.Lockdown + ")");
            // FileSave/FileSaveAs passam por OnSaveCommand; no Backstage entra o botão
            // "Salvar no Garmevia" logo após o Salvar (visível via OnGetGarmeviaButtonVisible).
            // Com lockdown, a aba TabSave do Backstage é ocultada.
            string saveTab = cfg.Lockdown ? "<tab idMso=\"TabSave\" visible=\"false\"/>" : "";
            // insertAfterMso places the button right after the built-in Save entry, and
            // isDefinitive closes the backstage view once it is clicked.
            string button = "<button id=\"GarmeviaSaveAs\" label=\"Salvar no Garmevia\" getImage=\"OnGetGarmeviaImage\" getVisible=\"OnGetGarmeviaButtonVisible\" insertAfterMso=\"FileSave\" onAction=\"OnGarmeviaSaveBackstage\" isDefinitive=\"true\"/>";
            // Repurposing the two built-in commands routes both to OnSaveCommand, whose
            // cancelDefault decides whether Office still runs its own save.
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><commands>" +
                   "<command idMso=\"FileSave\" onAction=\"OnSaveCommand\"/>" +
                   "<command idMso=\"FileSaveAs\" onAction=\"OnSaveCommand\"/>" +
                   "</commands><backstage>" + saveTab + button + "</backstage></customUI>";
        }

        // Botão "Salvar no Garmevia" no Backstage, logo abaixo do Salvar,
        // usando a logo da Garmevia.
        public void OnGarmeviaSaveBackstage(IRibbonControl control)
        {
            try
            {
                object doc = ActiveDoc();
                // With no active document the click does nothing. The return value is ignored
                // because there is no native command to cancel here.
                if (doc != null) RunGarmeviaSave(doc, true);
            }
            catch (Exception e) { Log("OnGarmeviaSaveBackstage erro: " + e.Message); }
        }

        stdole.IPictureDisp _logoPic;
        public stdole.IPictureDisp OnGetGarmeviaImage(IRibbonControl control)
        {
            try
            {
                // The picture is built once and cached; if the resource is missing the field stays
                // null, the lookup repeats on every call and the button shows no image.
                if (_logoPic == null)
                    using (Stream s = GetResourceStream("garmevia-logo.png"))
                        if (s != null) _logoPic = PictureConverter.ToPicture(System.Drawing.Image.FromStream(s));
                return _logoPic;
            }
            catch (Exception e) { Log("OnGetGarmeviaImage erro: " + e.Message); return null; }
        }

        static Stream GetResourceStream(string endsWith)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so a case-insensitive suffix match
            // finds the file wherever it sits; the first match wins and the caller disposes the
            // stream.
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith(endsWith, StringComparison.OrdinalIgnoreCase)) return asm.GetManifestResourceStream(n);
            return null;
        }

        // Ponte IPictureDisp (stdole) a partir de System.Drawing.Image, via AxHost.
        sealed class PictureConverter : AxHost
        {
            /// <summary>
            /// The constructor is private and never called; the class exists only to reach AxHost's
            /// protected static GetIPictureDispFromPicture, and the base constructor merely demands
            /// a class id.
            /// </summary>
            PictureConverter() : base("59EE46BA-677D-4d20-BF10-8D8067CB8B33") { }
            public static stdole.IPictureDisp ToPicture(System.Drawing.Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }

        // Intercepta Salvar (FileSave, com interceptSave ou lockdown) e Salvar como
        // (FileSaveAs, só com lockdown). Sem interceptação, o comando nativo segue
        // (cancelDefault=false). Com interceptação, consulta o app via IPC
        // (source="command"): "passthrough" mantém o comando nativo; caso contrário
        // o comando nativo é cancelado e o fluxo de salvamento do Garmevia assume.
        public void OnSaveCommand(IRibbonControl control, ref bool cancelDefault)
        {
            try
            {
                // A null control gives "", which matches neither command name, so nothing is
                // intercepted.
                string cmd = control != null ? control.Id : "";
                OfficeConfig cfg = ReadConfig();
                // Example: interceptSave true and lockdown false intercepts FileSave but lets
                // FileSaveAs run natively; lockdown true intercepts both.
                bool intercept = (cmd == "FileSave" && (cfg.InterceptSave || cfg.Lockdown)) ||
                                 (cmd == "FileSaveAs" && cfg.Lockdown);
                if (!intercept) { cancelDefault = false; Log("OnSaveCommand cmd=" + cmd + " -> nativo (config off)"); return; }
                object doc = ActiveDoc();
                if (doc == null) { cancelDefault = false; return; }
                // RunGarmeviaSave returns false only for "passthrough", which is also the default
                // when the companion cannot be reached, so the native save then runs; every other
                // outcome cancels it.
                cancelDefault = RunGarmeviaSave(doc, false);
                Log("OnSaveCommand cmd=" + cmd + " cancel=" + cancelDefault);
            }
            catch (Exception e) { Log("OnSaveCommand erro: " + e.Message); cancelDefault = false; }
        }

        // Leitura minima do office-config.json (3 booleanos) — evita dependencia
        // de JSON externo; tolerante a arquivo ausente/malformado.
        static OfficeConfig ReadConfig()
        {
            // All three flags default to false, and that is what comes back when the file is
            // missing, unreadable or lacks a key.
            var c = new OfficeConfig();
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Garmevia", "office-config.json");
                if (!File.Exists(p)) return c;
                string j = File.ReadAllText(p);
                c.AddButton = JsonBool(j, "addButton");
                c.InterceptSave = JsonBool(j, "interceptSave");
                c.Lockdown = JsonBool(j, "lockdown");
            }
            catch { }
            return c;
        }
        static bool JsonBool(string json, string key)
        {
            // Matches the first occurrence of the key anywhere in the text, ignoring case. A
            // quoted value such as "lockdown":"true" does not match and reads as false.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            return m.Success && m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        // Botão "Salvar no Garmevia" visível se config.addButton = true OU lockdown global.
        public bool OnGetGarmeviaButtonVisible(IRibbonControl control)
        {
            OfficeConfig cfg = ReadConfig();
            // Office calls this whenever it refreshes the button, so the file is read each time.
            return cfg.AddButton || cfg.Lockdown;
        }

        // Nome e caminho completo do documento (Word/Excel/PowerPoint). Null-safe.
        static string SafeDocName(object doc)
        {
            // Name and FullName exist on the document objects of all three hosts; any failure
            // yields a placeholder name or an empty full name, which are sent to the companion as
            // they are.
            try { return doc == null ? "(sem nome)" : (string)((dynamic)doc).Name; } catch { return "(sem nome)"; }
        }
        static string SafeFullName(object doc)
        {
            try { return doc == null ? "" : (string)((dynamic)doc).FullName; } catch { return ""; }
        }

        // COM late-bind (sem PIA). Cada host expõe o "documento" ativo com Save().
        object ActiveDoc()
        {
            if (_app == null) return null;
            dynamic app = _app;
            try
            {
                // When no document is open the property access throws, and the catch turns that
                // into null.
                switch (_host)
                {
                    case OfficeHost.Excel: return app.ActiveWorkbook;
                    case OfficeHost.PowerPoint: return app.ActivePresentation;
                    default: return app.ActiveDocument; // Word
                }
            }
            catch { return null; }
        }

        // Word usa SaveAs2; Excel/PowerPoint usam SaveAs.
        void SaveAsHost(object doc, string path)
        {
            dynamic d = doc;
            // Exceptions are not caught here; SaveAsWithRetry relies on them to decide whether to
            // try again.
            if (_host == OfficeHost.Word) d.SaveAs2(path); else d.SaveAs(path);
        }
        void CloseNoSave(object doc)
        {
            dynamic d = doc;
            switch (_host)
            {
                // Each branch uses the Close argument form that host's object model accepts; a
                // failure propagates to UploadAndReopen, which logs it.
                case OfficeHost.Word: d.Close(0); break;
                case OfficeHost.Excel: d.Close(false); break;
                default: d.Close(); break;
            }
        }
        void OpenLocal(string path)
        {
            dynamic app = _app;
            switch (_host)
            {
                case OfficeHost.Excel: app.Workbooks.Open(path); break;
                case OfficeHost.PowerPoint: app.Presentations.Open(path); break;
                default: app.Documents.Open(path); break;
            }
        }
        string ProtocolScheme()
        {
            // The scheme is prefixed to ":ofe|u|" and the web URL in UploadAndReopen, the Office
            // URI form for opening a URL for editing.
            switch (_host)
            {
                case OfficeHost.Excel: return "ms-excel";
                case OfficeHost.PowerPoint: return "ms-powerpoint";
                default: return "ms-word";
            }
        }
        string WindowClass()
        {
            // Main frame window class of each host, passed to FindWindow; with several host
            // windows open, whichever one FindWindow returns is raised.
            switch (_host)
            {
                case OfficeHost.Excel: return "XLMAIN";
                case OfficeHost.PowerPoint: return "PPTFrameClass";
                default: return "OpusApp";
            }
        }
        string DefaultExt()
        {
            // Used only when the companion supplies no file name, to name the temp file.
            switch (_host)
            {
                case OfficeHost.Excel: return ".xlsx";
                case OfficeHost.PowerPoint: return ".pptx";
                default: return ".docx";
            }
        }
        // appKey para o IPC do app principal (word|excel|powerpoint)
        string AppKey()
        {
            switch (_host)
            {
                case OfficeHost.Excel: return "excel";
                case OfficeHost.PowerPoint: return "powerpoint";
                default: return "word";
            }
        }

        // Mesmo fluxo para Word/Excel/PowerPoint.
        // fromButton: vem do botão do Backstage (source="button")
        static bool _saveInProgress;
        bool RunGarmeviaSave(object doc, bool fromButton)
        {
            // DoEvents below lets Office dispatch another save while this one waits; the static
            // flag makes such a re-entrant call return true at once, cancelling that native
            // command without doing anything. The finally block resets it even when an exception
            // escapes.
            if (_saveInProgress) return true;
            _saveInProgress = true;
            try
            {
                string fileName = SafeDocName(doc);
                string fullName = SafeFullName(doc);
                string appKey = AppKey();
                // The HTTP call runs on a pool thread while this thread pumps messages every 50
                // ms, keeping Office responsive for up to the 360 s request timeout.
                // CallSaveTarget catches its own errors, so reading Result afterwards does not
                // throw from them.
                Task<SaveTarget> saveTargetTask = Task.Run(() => CallSaveTarget(appKey, fileName, fullName, fromButton));
                while (!saveTargetTask.IsCompleted)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(50);
                }

                SaveTarget target = saveTargetTask.Result;
                Log("RunGarmeviaSave host=" + _host + " doc='" + fileName + "' -> action=" + target.Action);

                if (target.Action == "passthrough")
                    return false;

                // An action other than "passthrough" or "saveas" leaves the document untouched yet
                // still returns true.
                if (target.Action == "saveas")
                {
                    string tempPath = BuildTempPath(target.FileName);
                    // If both save attempts fail, the document stays open at its old location and
                    // the method still returns true.
                    if (SaveAsWithRetry(doc, tempPath))
                    {
                        UploadAndReopen(doc, tempPath, target.Slug, target.Folder, target.FileName);
                    }
                }

                return true;
            }
            finally { _saveInProgress = false; }
        }

        bool SaveAsWithRetry(object doc, string path)
        {
            // Two attempts with a 1.2 s pause between them: if the first throws and the second
            // succeeds, the log line ends in "(retry)".
            for (int i = 1; i <= 2; i++)
            {
                try { SaveAsHost(doc, path); Log("SaveAs OK: " + path + (i > 1 ? " (retry)" : "")); return true; }
                catch (Exception e) { Log("SaveAs erro (tentativa " + i + "): " + e.Message); if (i == 1) Thread.Sleep(1200); }
            }
            return false;
        }

        // Reabrir via ms-word:ofe pode deixar a janela do host atrás. Após o ofe,
        // trazemos o host pra frente: SW_MAXIMIZE+SetForeground aos 0.8/1.6/2.4s.
        // Melhor esforço, em background.
        void BringHostToFront()
        {
            string cls = WindowClass();
            // The window class is read on the calling thread before the task starts; the sleeps
            // then run off the UI thread, and any error is swallowed.
            Task.Run(delegate
            {
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Thread.Sleep(800);
                        IntPtr w = FindWindow(cls, null);
                        // A zero handle means no window of that class exists yet, so this round is
                        // skipped and the next one tries again.
                        if (w != IntPtr.Zero) { ShowWindow(w, 3); SetForegroundWindow(w); }
                    }
                } catch { }
            });
        }

        string BuildTempPath(string fileName)
        {
            // A new folder per save, named by a 32-hex-digit GUID, lets the temp file keep the
            // target name without colliding with an earlier save of the same name.
            string dir = Path.Combine(Path.GetTempPath(), "garmevia-office", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // An empty name gives, for example, "Documento.xlsx" under Excel.
            return Path.Combine(dir, string.IsNullOrEmpty(fileName) ? "Documento" + DefaultExt() : fileName);
        }

        void UploadAndReopen(object doc, string tempPath, string slug, string folder, string fileName)
        {
            // After SaveAs the document is open on the temp file, so it is closed without saving
            // before the companion app reads that file; a failed close is only logged and the
            // upload still proceeds.
            try { CloseNoSave(doc); } catch (Exception e) { Log("close temp erro: " + e.Message); }

            string webUrl = UploadTemp(tempPath, slug, folder, fileName);
            if (!string.IsNullOrEmpty(webUrl))
            {
                // The temp file is deleted after a successful upload even if launching the
                // protocol URI fails.
                try { Process.Start(ProtocolScheme() + ":ofe|u|" + webUrl); BringHostToFront(); Log("Upload OK + reaberto (ofe): " + webUrl); }
                catch (Exception e) { Log("ofe erro: " + e.Message); }
                try { File.Delete(tempPath); } catch { }
                return;
            }
            Log("Upload FALHOU — reabrindo o temp local: " + tempPath);
            // On any upload failure the temp file is kept and reopened, so the just-saved content
            // stays in front of the user.
            try { OpenLocal(tempPath); } catch (Exception e) { Log("reopen temp erro: " + e.Message); }
        }

        static string UploadTemp(string tempPath, string slug, string folder, string fileName)
        {
            try
            {
                Tuple<int, string> ipc = ReadIpc();
                // Without a usable ipc.json there is nothing to call, and the empty result
                // triggers the local reopen.
                if (ipc == null) return "";
                // The companion app listens only on loopback. Its port and token come from
                // ipc.json, and every request sends the token in X-Garmevia-Token.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ipc.Item1 + "/office-upload");
                req.Method = "POST"; req.ContentType = "application/json";
                // The body carries only the temp file's path, not its bytes, so the companion
                // reads the file from disk; this request waits at most 120 s.
                req.Headers["X-Garmevia-Token"] = ipc.Item2; req.Timeout = 120000;
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"tempPath\":" + JsonString(tempPath) +
                    ",\"slug\":" + JsonString(slug) +
                    ",\"folder\":" + JsonString(folder) +
                    ",\"fileName\":" + JsonString(fileName) + "}");
                using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    // Takes the first "webUrl" string value, allowing escaped characters inside
                    // it, and undoes only the \/ and \\ escapes, so "a\/b" becomes "a/b". An HTTP
                    // error status makes GetResponse throw, which ends in "".
                    Match m = Regex.Match(sr.ReadToEnd(), "\"webUrl\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    return m.Success ? m.Groups[1].Value.Replace("\\/", "/").Replace("\\\\", "\\") : "";
                }
            }
            catch (Exception e) { Log("UploadTemp erro: " + e.Message); return ""; }
        }

        static SaveTarget CallSaveTarget(string appKey, string fileName, string fullName, bool fromButton)
        {
            // The defaults mean passthrough, so a missing ipc.json, a timeout or any other
            // exception lets the native command run.
            SaveTarget result = new SaveTarget();
            try
            {
                Tuple<int, string> ipc = ReadIpc();
                if (ipc == null) return result;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ipc.Item1 + "/save-target");
                req.Method = "POST"; req.ContentType = "application/json";
                req.Headers["X-Garmevia-Token"] = ipc.Item2; req.Timeout = 360000;
                // Only this field tells the companion whether the request came from the backstage
                // button or from a repurposed command.
                string source = fromButton ? "button" : "command";
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"app\":" + JsonString(appKey) +
                    ",\"source\":\"" + source + "\"" +
                    ",\"fileName\":" + JsonString(fileName) +
                    ",\"fullName\":" + JsonString(fullName) + "}");
                using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    // Missing keys keep the fallbacks: "passthrough" for action and "" for the
                    // rest.
                    result.Action = JsonStr(json, "action", "passthrough");
                    result.Slug = JsonStr(json, "slug", "");
                    result.Folder = JsonStr(json, "folder", "");
                    result.FileName = JsonStr(json, "fileName", "");
                    return result;
                }
            }
            catch (Exception e) { Log("IPC erro: " + e.Message); return result; }
        }

        /// <summary>
        /// Field defaults match the passthrough outcome used whenever the companion gives no
        /// answer.
        /// </summary>
        class SaveTarget
        {
            public string Action = "passthrough";
            public string Slug = "";
            public string Folder = "";
            public string FileName = "";
        }

        static string JsonStr(string json, string key, string fallback)
        {
            // Same string pattern as for webUrl, plus unescaping \", so a value written as
            // a\"b.docx yields a"b.docx; other escapes such as \n stay as written.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return fallback;
            return m.Groups[1].Value.Replace("\\/", "/").Replace("\\\\", "\\").Replace("\\\"", "\"");
        }

        static Tuple<int, string> ReadIpc()
        {
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garmevia", "ipc.json");
                if (!File.Exists(p)) return null;
                string ipc = File.ReadAllText(p);
                // Both a numeric port and a non-empty quoted token are required, otherwise null. A
                // port too large for int makes int.Parse throw, and that also ends in null.
                Match m1 = Regex.Match(ipc, "\"port\"\\s*:\\s*(\\d+)");
                Match m2 = Regex.Match(ipc, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                if (!m1.Success || !m2.Success) return null;
                return Tuple.Create(int.Parse(m1.Groups[1].Value), m2.Groups[1].Value);
            }
            catch { return null; }
        }

        static string JsonString(string s)
        {
            if (s == null) return "\"\"";
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslashes just added. Example: C:\t\a"b becomes "C:\\t\\a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static void Log(string msg)
        {
            // Each call creates the folder if needed and appends one line with a sortable "s"
            // timestamp; failures are swallowed, so logging never breaks a callback.
            try { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garmevia"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "office-addin.log"), DateTime.Now.ToString("s") + " " + msg + Environment.NewLine); } catch { }
        }

        // ---- Win32 helpers ----
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ---- Config struct (mirrors office-config.json fields) ----
        struct OfficeConfig
        {
            /// <summary>
            /// AddButton only shows the backstage button; InterceptSave reroutes FileSave; Lockdown
            /// reroutes both commands, hides TabSave and also shows the button.
            /// </summary>
            public bool AddButton;
            public bool InterceptSave;
            public bool Lockdown;
        }
    }
}
