// Stand-in for the TallComponents.PDF library (see Document.cs): form scripts, run through Jint.
// A script reaches the host (xfa.host) and the document (event.target) through the objects that
// the document's JavaScriptFactory creates.
using System;
using Jint;

namespace TallComponents.PDF.JavaScript.Scripting
{
    public enum AlertResult { Ok, Cancel, No, Yes }
    public enum AlertIcon { Error, Warning, Question, Status }
    public enum AlertButtons { Ok, OkCancel, YesNo, YesNoCancel }

    public abstract class JavaScriptFactory
    {
        private XFAHost host;

        protected abstract XFAHost CreateXFAHost();
        protected abstract Doc CreateDoc(Document document);

        /// <summary>
        /// Runs a script with xfa.host.messageBox, setFocus, pageUp and pageDown, and
        /// event.target.importDataObject and exportDataObject.
        /// </summary>
        internal void Run(Document document, string script)
        {
            host ??= CreateXFAHost();
            var doc = CreateDoc(document);
            var engine = new Engine();
            engine.SetValue("__messageBox", new Func<string, string, int, int, int>(
                (message, title, icon, buttons) => (int)host.ShowMessageBox(message, title, (AlertIcon)icon, (AlertButtons)buttons) + 1));
            engine.SetValue("__setFocus", new Action<string>(host.Focus));
            engine.SetValue("__pageUp", new Action(host.Up));
            engine.SetValue("__pageDown", new Action(host.Down));
            engine.SetValue("__import", new Func<string, string, bool>(doc.Import));
            engine.SetValue("__export", new Action<string, bool, int>(doc.Export));
            engine.Execute(
                "var xfa = { host: {"
                + " messageBox: function (m, t, i, b) { return __messageBox(String(m), t === undefined ? '' : String(t), i || 0, b || 0); },"
                + " setFocus: function (som) { __setFocus(String(som)); },"
                + " pageUp: function () { __pageUp(); }, pageDown: function () { __pageDown(); } } };"
                + "var event = { target: {"
                + " importDataObject: function (name, path) { return __import(String(name), path === undefined || path === null ? null : String(path)); },"
                + " exportDataObject: function (o) { __export(String(o.cName), !!o.bAllowAuth, o.nLaunch || 0); } } };");
            engine.Execute(script);
        }
    }

    public abstract class XFAHost
    {
        protected abstract void PageUp();
        protected abstract void PageDown();
        protected abstract void SetFocus(string somExpression);
        protected abstract AlertResult MessageBox(string message, string title, AlertIcon icon, AlertButtons buttons);

        internal void Up() => PageUp();
        internal void Down() => PageDown();
        internal void Focus(string somExpression) => SetFocus(somExpression);
        internal AlertResult ShowMessageBox(string message, string title, AlertIcon icon, AlertButtons buttons) => MessageBox(message, title, icon, buttons);
    }

    public class Doc
    {
        private readonly Document document;

        protected Doc(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// Embeds the file at the path under the name; a missing file throws.
        /// </summary>
        protected virtual bool ImportDataObject(string name, string path, string cryptFilter)
        {
            document.AddEmbeddedFile(name, path);
            return true;
        }

        /// <summary>
        /// Hands an embedded file to the user; here, to the override.
        /// </summary>
        protected virtual void ExportDataObject(EmbeddedFile embeddedFile, bool allowAuthorization, int launchType) { }

        internal bool Import(string name, string path) => ImportDataObject(name, path, null);

        internal void Export(string name, bool allowAuthorization, int launchType)
            => ExportDataObject(document.GetEmbeddedFile(name), allowAuthorization, launchType);
    }
}
