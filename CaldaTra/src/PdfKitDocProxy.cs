/*
 * Wraps one TallComponents.PDF document opened from bytes with the password given at construction.
 * Each load builds a new Document with a fresh JavaScript factory and then raises DocumentLoaded.
 * Reload writes the current document to bytes and loads those bytes, so edits carry over and
 * listeners run again. DocumentType classifies the loaded document, while Fields, Pages, Flatten,
 * Write and Export pass through to it and so need a document loaded first; Clear drops the
 * document.
 */
using System;
using System.IO;
using TallComponents.PDF;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public enum DocumentType
    {
        Unknown,
        Pdf,
        AcroForm,
        XfaForm
    }

    /// <summary>
    /// Holds the loaded library document. Every load, reloads included, raises DocumentLoaded.
    /// </summary>
    public class PdfKitDocProxy
    {
        public class DocumentLoadedEventArgs : EventArgs { }

        private readonly JavaScriptFactoryProvider javaScriptFactoryProvider;
        private readonly string password;
        private Document document;

        public event EventHandler<DocumentLoadedEventArgs> DocumentLoaded;

        public PdfKitDocProxy(JavaScriptFactoryProvider javaScriptFactoryProvider, string password)
        {
            this.javaScriptFactoryProvider = javaScriptFactoryProvider;
            this.password = password;
        }

        /// <summary>
        /// The order of tests matters: XFA is checked first, so a document with malformed XFA is
        /// Unknown even when it has fields. A document without XFA and with, say, 3 fields is
        /// AcroForm; with 0 fields it is Pdf.
        /// </summary>
        public DocumentType DocumentType => document == null ? DocumentType.Unknown
            : document.IsXfa ? (document.XfaIsWellFormed ? DocumentType.XfaForm : DocumentType.Unknown)
            : document.Fields.Count > 0 ? DocumentType.AcroForm
            : DocumentType.Pdf;

        /// <summary>
        /// This dereferences the document directly and throws NullReferenceException while none is
        /// loaded, so check HasDocument first.
        /// </summary>
        public FieldCollection Fields => document.Fields;

        public PageCollection Pages => document.Pages;

        public bool HasDocument() => document != null;

        public void Clear()
        {
            document = null;
        }

        /// <summary>
        /// Throws when the data is not a document the library can read. The flag tells a reload
        /// from a first open.
        /// </summary>
        public bool LoadBinary(byte[] data, bool reload)
        {
            // The old document is replaced before listeners run, so DocumentLoaded handlers see
            // the new one. The event fires only if the Document constructor returns without
            // throwing; on a throw the previous document is kept.
            document = new Document(new MemoryStream(data), password) { JavaScriptFactory = javaScriptFactoryProvider.Create() };
            DocumentLoaded?.Invoke(this, new DocumentLoadedEventArgs());
            return true;
        }

        public void Reload()
        {
            // The current document, edits included, is written out and parsed again, so afterwards
            // the proxy holds a freshly read copy rather than the edited object.
            LoadBinary(GetBinary(), true);
        }

        public void Flatten()
        {
            document.Flatten();
        }

        public MemoryStream Write(bool keepOpen)
        {
            var stream = new MemoryStream();
            document.Write(stream);
            return stream;
        }

        public MemoryStream Write(WriteOptions options)
        {
            var stream = new MemoryStream();
            document.Write(stream, options);
            return stream;
        }

        /// <summary>
        /// ToArray copies every written byte regardless of the stream's position, so the position
        /// Write leaves on the stream does not matter here.
        /// </summary>
        public byte[] GetBinary() => Write(true).ToArray();

        public TallComponents.PDF.Forms.Data.FormData Export(TallComponents.PDF.Actions.SubmitFormat format, bool includeEmpty)
            => document.Export(format, includeEmpty);
    }
}
