/*
 * Declares shared data types and contracts. Plain structs carry extracted PDF shapes and
 * annotations, an interface defines the XFA document API with its undo history and events, and two
 * factory interfaces build markup and popup implementations on a page. Enums cover message kinds,
 * navigation, history actions, widget events and blend modes. None of these types holds logic.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CaldaTra
{
    public struct Rectangle
    {
        public Position Position;
        public Dimensions Dimensions;
    }

    public struct ExtractedAnnotationData
    {
        public TallComponents.PDF.Annotations.Annotation Annotation;
        public AnnotationSource AnnotationSource;
    }

    /// <summary>
    /// Field names are lowercase, unlike the other structs. The shape creators read shape and cast
    /// it to the concrete type they expect, while parent is the shape that contains it.
    /// </summary>
    public struct ExtractedShapeData
    {
        public TallComponents.PDF.Shapes.Shape shape;
        public TallComponents.PDF.Shapes.Shape parent;
        public string id;
        public int pageIdx;
    }

    /// <summary>
    /// Undo and redo history of a document; Undo and Redo return a bool that the service does
    /// not use.
    /// </summary>
    public interface INativeXfaHistory
    {
        void Clear();
        bool Undo();
        bool Redo();
        bool CanUndo();
        bool CanRedo();
        int GetStateId();
        bool HasPendingUpdate();
    }

    /// <summary>
    /// Members group into document lifetime (Open, Fetch, Close, IsOpen), per-page queries indexed
    /// by pageIndex, edits to widgets and annotations, and events. Page counts come from
    /// GetNumPages.
    /// </summary>
    public interface INativeXfaAPI
    {
        public bool Open(byte[] data, string fileName = "");
        public byte[] Fetch(string eventName, bool flatten = false);
        public void Close();
        public bool IsOpen();
        public string GetDocumentType();
        public bool OnAttachmentPathReceived(string path);
        public void RequestAttachmentPath();
        public bool OnOpenAttachmentReceived(bool isOpen);
        public void OpenAttachment(string filename, bool allowAuthorization, int launchType);
        public bool OnMessageBoxResultReceived(string result);
        public void ShowMessage(string message, string title, MessageType type);
        public INativeXfaHistory GetHistory();
        public int GetNumPages();
        public int GetNumFields();
        public Dimensions GetPageDimensions(int pageIndex);
        public void RequestPages(int firstPage, int numPages);
        public IList<BaseWidget> GetWidgets(int pageIndex);
        public IList<BaseShape> GetShapes(int pageIndex);
        public IList<BaseAnnotation> GetAnnotations(int pageIndex);
        public void UpdateWidgets(XfaWidgetProperty widgetProperty);
        public void UpdateAnnotation(int pageIndex, BaseAnnotation annotation);
        public void DeleteAnnotation(int pageIndex, string id);
        public void AddMarkup(int pageIndex, MarkupAnnotation markup, PopupAnnotation popup);
        public string GetFileName();
        /// <summary>
        /// The lock comes back as an IDisposable, so a caller can hold it in a using block, which
        /// disposes it on exit even when an exception is thrown.
        /// </summary>
        public IDisposable GetLock();
        public DocumentContent GetContent();
        /// <summary>
        /// The returned DocumentDifference can be tested with IsEmpty, which reports whether any
        /// page carries added, removed or updated items.
        /// </summary>
        public ChangeCollections.DocumentDifference LastChange();
        public void Reset();

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentFailedToOpenEventArgs> DocumentFailedToOpen;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentUpdatedEventArgs> DocumentStateChanged;
        public event EventHandler<DocumentFetchedEventArgs> DocumentFetched;
        public event EventHandler<DocumentPagesRequestedEventArgs> DocumentPagesRequested;
        public event EventHandler<AddAttachmentEventArgs> AttachmentPathRequested;
        public event EventHandler<OpenAttachmentEventArgs> AttachmentOpenedRequested;
        public event EventHandler<DocumentNavigationEventArgs> NavigationRequested;
        public event EventHandler<MessageBoxEventArgs> MessageBoxToBeOpened;
        public event EventHandler<SignaturesListArgs> SignaturesListed;
        public event EventHandler<SubmissionByEmailEventArgs> SubmittedByEmail;
    }

    public interface MarkupImplementationCreator
    {
        TallComponents.PDF.Annotations.Markups.Markup CreateMarkupImplementation(TallComponents.PDF.Page page, MarkupAnnotation markup);
    }

    public interface PopupImplementationCreator
    {
        TallComponents.PDF.Annotations.Markups.Popup CreatePopupImplementation(TallComponents.PDF.Page page, PopupAnnotation popup);
    }

    /// <summary>
    /// The explicit int base keeps declaration-order values: Error is 0, Warning 1, Question 2 and
    /// Status 3. Reordering the members changes these numbers.
    /// </summary>
    public enum MessageType: int
    {
        Error,
        Warning,
        Question,
        Status
    }

    public enum NavigationType: int
    {
        PageUp,
        PageDown,
        SetFocus,
        GotoPage,
        Launch,
        Uri
    }

    /// <summary>
    /// Values follow declaration order: Undo 0, Redo 1, Reset 2, Update 3.
    /// </summary>
    public enum DocumentHistoryAction : int
    {
        Undo,
        Redo,
        Reset,
        Update
    }

    /// <summary>
    /// DocumentDataSpecific is a generic type parameter, not a type, so each implementer chooses
    /// what GetData returns.
    /// </summary>
    public interface IDocumentWithHistory<DocumentDataSpecific>
    {
        public DocumentDataSpecific GetData();
    }

    /// <summary>
    /// Member names are already lowercase, so a converter that lowercases the first letter writes
    /// them unchanged, e.g. "mouseEnter".
    /// </summary>
    public enum XfaWidgetEvent
    {
        update,
        click,
        mouseEnter,
        mouseExit,
        mouseUp,
        mouseDown
    }

    /// <summary>
    /// UpdateWidgets takes this struct by value, as a copy. Name and Value are strings, and Event
    /// says which widget event the update belongs to.
    /// </summary>
    public struct XfaWidgetProperty
    {
        public string Name;
        public string Value;
        public XfaWidgetEvent Event;
        public bool IsPending;
    }

    /// <summary>
    /// The EnumMember values replace the member names when the enum is written by DataContract
    /// serialization or by Newtonsoft's StringEnumConverter, e.g. Multiply becomes "multiply".
    /// Values start at 0 with Inherit.
    /// </summary>
    public enum BlendMode
    {
        [EnumMember(Value = "inherit")]
        Inherit,
        [EnumMember(Value = "normal")]
        Normal,
        [EnumMember(Value = "multiply")]
        Multiply,
        [EnumMember(Value = "screen")]
        Screen,
        [EnumMember(Value = "difference")]
        Difference,
        [EnumMember(Value = "exclusion")]
        Exclusion,
        [EnumMember(Value = "unknown")]
        Unknown
    }

    /// <summary>
    /// Maps one integer annotation id to another.
    /// </summary>
    public interface AnnotationIDMap
    {
        void MapID(int id, int mappedID);
    }

    /// <summary>
    /// Gives an integer id for a PDF annotation object.
    /// </summary>
    public interface AnnotationIDProvider
    {
        int GetID(TallComponents.PDF.Annotations.Annotation annotation);
    }
}
