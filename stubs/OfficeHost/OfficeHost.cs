// Stand-in for the Office host (Word, Excel or PowerPoint), which these machines do not have.
// It builds the host's application object with the members that the add-in late-binds, loads the
// add-in as Office does and calls the ribbon callbacks that the add-in's XML names, by name.
// Usage: OfficeHost word|excel|powerpoint <document file> [save|saveas|button]...
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Extensibility;
using Garmevia.OfficeAddin;
using Microsoft.Office.Core;

namespace OfficeHost
{
    // An open document: its content is the bytes of the file it was opened from.
    public abstract class Document
    {
        /// <summary>
        /// Document.Save writes back the bytes read when the document was opened, so a file saved
        /// or saved elsewhere always holds the content it had at open. Real Office writes the
        /// document as it stands in the editor.
        /// </summary>
        readonly Application _app;
        readonly byte[] _content;
        protected Document(Application app, string path) { _app = app; _content = File.ReadAllBytes(path); FullName = Path.GetFullPath(path); }
        public string FullName { get; private set; }
        public string Name { get { return Path.GetFileName(FullName); } }
        public void Save() { File.WriteAllBytes(FullName, _content); }
        protected void SaveTo(string path) { FullName = Path.GetFullPath(path); Save(); }
        protected void CloseDocument() { if (_app.Active == this) _app.Active = null; }
    }
    public class WordDocument : Document
    {
        public WordDocument(Application app, string path) : base(app, path) { }
        public void SaveAs2(string path) { SaveTo(path); }
        /// <summary>
        /// The saveChanges argument is ignored and nothing is written. In Word, a value that asks
        /// to save changes saves the document before closing it.
        /// </summary>
        public void Close(int saveChanges) { CloseDocument(); }
    }
    public class Workbook : Document
    {
        public Workbook(Application app, string path) : base(app, path) { }
        public void SaveAs(string path) { SaveTo(path); }
        public void Close(bool saveChanges) { CloseDocument(); }
    }
    public class Presentation : Document
    {
        public Presentation(Application app, string path) : base(app, path) { }
        public void SaveAs(string path) { SaveTo(path); }
        public void Close() { CloseDocument(); }
    }

    // The application also serves as its own document collection (Documents, Workbooks or
    // Presentations), whose Open(path) makes that file the active document.
    public abstract class Application
    {
        public Document Active;
        public abstract string RibbonId { get; }
        protected abstract Document NewDocument(string path);
        public Document Open(string path) { return Active = NewDocument(path); }

        // The application of the host named word, excel or powerpoint; null for any other name.
        public static Application Create(string host)
        {
            return host == "word" ? new WordApplication() : host == "excel" ? new ExcelApplication() :
                host == "powerpoint" ? (Application)new PowerPointApplication() : null;
        }
    }
    public class WordApplication : Application
    {
        public override string RibbonId { get { return "Microsoft.Word.Document"; } }
        protected override Document NewDocument(string path) { return new WordDocument(this, path); }
        public Application Documents { get { return this; } }
        /// <summary>
        /// With no document open this gives null. Word's ActiveDocument raises an error instead.
        /// </summary>
        public Document ActiveDocument { get { return Active; } }
    }
    public class ExcelApplication : Application
    {
        public override string RibbonId { get { return "Microsoft.Excel.Workbook"; } }
        protected override Document NewDocument(string path) { return new Workbook(this, path); }
        public Application Workbooks { get { return this; } }
        public Document ActiveWorkbook { get { return Active; } }
    }
    public class PowerPointApplication : Application
    {
        public override string RibbonId { get { return "Microsoft.PowerPoint.Presentation"; } }
        protected override Document NewDocument(string path) { return new Presentation(this, path); }
        public Application Presentations { get { return this; } }
        public Document ActivePresentation { get { return Active; } }
    }

    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; private set; }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            Application app = args.Length < 2 ? null : Application.Create(args[0]);
            if (app == null) { Console.Error.WriteLine("usage: OfficeHost word|excel|powerpoint <document file> [save|saveas|button]..."); return 2; }
            app.Open(args[1]);

            Connect addin = new Connect();
            Array custom = new object[0];
            // The add-in instance argument is null here. Office passes the add-in's COMAddIn
            // object in that argument.
            addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addin.OnStartupComplete(ref custom);
            string xml = addin.GetCustomUI(app.RibbonId);
            Console.WriteLine(xml);
            XElement[] ui = XDocument.Parse(xml).Descendants().ToArray();

            foreach (string action in args.Skip(2))
            {
                if (action == "button")
                {
                    XElement button = ui.First(e => e.Name.LocalName == "button");
                    RibbonControl control = new RibbonControl((string)button.Attribute("id"));
                    if ((bool)Call(addin, button, "getVisible", control))
                    {
                        Console.WriteLine("button: getImage gave " + (Call(addin, button, "getImage", control) ?? "no picture"));
                        Call(addin, button, "onAction", control);
                    }
                    else Console.WriteLine("button: not shown");
                }
                else if (action == "save" || action == "saveas")
                {
                    string id = action == "save" ? "FileSave" : "FileSaveAs";
                    XElement command = ui.First(e => e.Name.LocalName == "command" && (string)e.Attribute("idMso") == id);
                    object[] callArgs = { new RibbonControl(id), false };
                    Call(addin, command, "onAction", callArgs);
                    if ((bool)callArgs[1]) Console.WriteLine(id + ": native command cancelled by the add-in");
                    else if (id == "FileSaveAs") Console.WriteLine(id + ": native, the Save As dialog would open");
                    else if (app.Active != null) { app.Active.Save(); Console.WriteLine(id + ": native, saved to " + app.Active.FullName); }
                }
                else { Console.Error.WriteLine("unknown action: " + action); return 2; }
                Console.WriteLine(app.Active == null ? "no document open" : "active document: " + app.Active.Name + " (" + app.Active.FullName + ")");
            }

            addin.OnBeginShutdown(ref custom);
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            return 0;
        }

        static object Call(Connect addin, XElement element, string callback, params object[] args)
        {
            return typeof(Connect).GetMethod((string)element.Attribute(callback)).Invoke(addin, args);
        }
    }
}
