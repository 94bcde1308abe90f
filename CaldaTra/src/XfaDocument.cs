/*
 * Wraps a PDF library document behind a proxy: it loads form bytes and turns each page into a
 * content model of widgets, shapes and annotations. The conversion uses registries of creator
 * objects keyed by type. Every edit from the host (widget events, annotation add, update and
 * delete) changes the live document and then goes through UpdateContentIfDifferent. That method
 * regenerates the model, compares it with the stored one, and only on a difference notifies the
 * history and raises DocumentStateChanged. Undo-style history actions reload stored bytes and
 * re-extract. Open must succeed before the history-dependent methods are used. ShowMessage and the
 * script host's MessageBox block until a reply arrives through OnMessageBoxResultReceived, which
 * must be called from another thread.
 */
using System;
using System.IO;
using TallComponents.PDF;
using TallComponents.PDF.Forms.Fields;
using TallComponents.PDF.Annotations;
using TallComponents.PDF.Shapes;
using TallComponents.PDF.Annotations.Widgets;
using System.Collections.Generic;
using TallComponents.PDF.Shapes.Annotations;
using System.Diagnostics;
using static CaldaTra.ChangeCollections;
using TallComponents.PDF.JavaScript.Scripting;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using TallComponents.PDF.Forms.Fields.Barcodes;

namespace CaldaTra
{
    public class XfaDocument : INativeXfaAPI, IDocumentWithHistory<ContentWithBinary>
    {
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentFailedToOpenEventArgs> DocumentFailedToOpen;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentUpdatedEventArgs> DocumentStateChanged;
        public event EventHandler<DocumentFetchedEventArgs> DocumentFetched;
        public event EventHandler<DocumentPagesRequestedEventArgs> DocumentPagesRequested;
        public event EventHandler<AddAttachmentEventArgs> AttachmentPathRequested;
        public event EventHandler<OpenAttachmentEventArgs> AttachmentOpenedRequested;
        public event EventHandler<DocumentNavigationEventArgs> NavigationRequested;
        /// <summary>
        /// Raised by ShowMessage and by the script host's MessageBox. Both then block, so a handler
        /// must eventually lead to a call of OnMessageBoxResultReceived.
        /// </summary>
        public event EventHandler<MessageBoxEventArgs> MessageBoxToBeOpened;
        public event EventHandler<SignaturesListArgs> SignaturesListed;
        public event EventHandler<SubmissionByEmailEventArgs> SubmittedByEmail;

        /// <summary>
        /// All access to the PDF document goes through this proxy. Its script factory provider
        /// receives this instance and the three synchronisation events below, so document scripts
        /// share them with the reply methods of this class.
        /// </summary>
        private PdfKitDocProxy docProxy;

        private ContentHandler contentHandler;
        /// <summary>
        /// Set for the duration of Open, so IsOpen reports false while a load is in progress even
        /// if the proxy already holds a document.
        /// </summary>
        private bool openInProgress = false;
        /// <summary>
        /// Null until the first successful Open and again after Close. Reset, Fetch, Flatten,
        /// UpdateContentIfDifferent and UpdateWidgets dereference it, so they assume an open
        /// document.
        /// </summary>
        private DocumentHistory<ContentWithBinary> history;

        // Store file path and name
        private string fileName = "";

        // Events to syncronise attachment path request
        AttachmentPathReceivedEvent attachmentPathReceivedEvent = new AttachmentPathReceivedEvent();
        /// <summary>
        /// Each of these events is a meeting point: a request goes out as a C# event, and the
        /// matching On...Received method delivers the host's answer into it.
        /// </summary>
        OpenAttachmentEvent openAttachmentEvent = new OpenAttachmentEvent();
        AlertResultReceivedEvent alertResultReceivedEvent = new AlertResultReceivedEvent();

        public XfaDocument()
        {
            // The field initialisers (the synchronisation events and annotationIDProvider) have
            // already run, so they can be handed to the script provider and the content handler
            // here.
            docProxy = new PdfKitDocProxy(new JavaScriptFactoryProvider(this, alertResultReceivedEvent, attachmentPathReceivedEvent, openAttachmentEvent), null);
            // Runs whenever the proxy reports a loaded document. It builds a submission helper and
            // hooks submission on that document's own field collection.
            docProxy.DocumentLoaded += (sender, args) =>
            {
                if (docProxy.DocumentType == DocumentType.Unknown)
                {
                    // ShowMessage blocks until the host replies, so the rest of this handler waits
                    // for the user's answer.
                    ShowMessage("The document has an unexpected type, which suggests the document has invalid content and can't be dispayed correctly.", "Unexpected document type", MessageType.Warning);
                }

                documentSubmission = new DocumentSubmission(docProxy);
                docProxy.Fields.XfaSubmit += SubmitDocument;
            };
            // The content handler shares the instance's ID provider, so IDs it stores match those
            // produced during extraction. The creators registered next subscribe ClearCaches to
            // DocumentStateChanged. InitializeAnnotations must run last, because the annotation
            // sources it builds rely on the registries.
            contentHandler = new ContentHandler(annotationIDProvider);
            RegisterShapeCreators();
            RegisterWidgetCreators();
            InitializeAnnotations();
        }

        /// <summary>
        /// Hands the host's chosen path to the shared event object and returns whatever that object
        /// reports about accepting it.
        /// </summary>
        public bool OnAttachmentPathReceived(string path)
        {
            return attachmentPathReceivedEvent.PathReceived(path);
        }

        /// <summary>
        /// Only raises the request; the answer comes back later through OnAttachmentPathReceived.
        /// </summary>
        public void RequestAttachmentPath()
        {
             AttachmentPathRequested?.Invoke(this, new AddAttachmentEventArgs());
        }

        public bool OnOpenAttachmentReceived(bool isOpen)
        {
            return openAttachmentEvent.AttachmentOpened(isOpen);
        }

        /// <summary>
        /// Passes the script's arguments to the host unchanged; the host answers through
        /// OnOpenAttachmentReceived.
        /// </summary>
        public void OpenAttachment(string filename, bool allowAuthorization, int launchType)
        {
            AttachmentOpenedRequested?.Invoke(this, new OpenAttachmentEventArgs(filename, allowAuthorization, launchType));
        }

        public bool OnMessageBoxResultReceived(string result)
        {
            return alertResultReceivedEvent.ResultReceived(result);
        }

        /// <summary>
        /// Always offers a single "Ok" button. Wait is called even when no handler is attached, and
        /// the reply it returns is discarded.
        /// </summary>
        public void ShowMessage(string message, string title, MessageType type)
        {
            MessageBoxToBeOpened?.Invoke(this, new MessageBoxEventArgs { ButtonLabels = new List<string> { "Ok" }, Description = message, Title = title, Type = type.ToString() });
            alertResultReceivedEvent.Wait();
        }

        /// <summary>
        /// Builds a full content snapshot. With useExtractedData false, shapes are re-extracted
        /// first and annotations second, because annotations embedded in shapes are found through
        /// the fresh shape list. Both callers in this class pass false.
        /// </summary>
        private ContentWithExtractedData GenerateContent(bool useExtractedData)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            ContentWithExtractedData content = new ContentWithExtractedData();
            content.ExtractedShapes = useExtractedData ? contentHandler.ExtractedShapes : ExtractShapes();
            content.ExtractedAnnotations = useExtractedData ? contentHandler.ExtractedAnnotations : ExtractAnnotations(content.ExtractedShapes);
         
            // One context object is reused for all pages; only PageHeight is rewritten per page
            // before shapes are converted.
            var context = new SpatialContext
            {
                PageHeight = 0, RootShape = null, Rectangle = null
            };
            // The bound is GetNumPages, which is 0 without a document, so a closed document yields
            // empty content.
            for (int i = 0; i < GetNumPages(); ++i)
            {
                TallComponents.PDF.Page page = docProxy.Pages[i];
                context.PageHeight = (float)page.Height;
                
                // Widgets are read live from the page, while shapes and annotations come from the
                // extraction lists at the same page index. Dimensions are truncated to int, so a
                // width of 612.7 becomes 612.
                content.Content.Pages.Add(new ContentPage {
                    PageIndex = i,
                    Width = (int)GetPageDimensions(i).Width,
                    Height = (int)GetPageDimensions(i).Height,
                    Widgets = new GenericAdditions<BaseWidget> { Added = GetWidgets(page) },
                    Shapes = new GenericAdditions<BaseShape> { Added = GetShapes(context, content.ExtractedShapes[i]) },
                    Annotations = new GenericAdditions<BaseAnnotation> { Added = GetAnnotations(page, content.ExtractedAnnotations[i]) },
                });
            }

            stopwatch.Stop();
            Log.Information("Content calculation took {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
            return content;
        }

        /// <summary>
        /// Returns the last stored model without regenerating it; call UpdateContentIfDifferent
        /// first if the document may have changed.
        /// </summary>
        public DocumentContent GetContent()
        {
            return contentHandler.NativeContent;
        }

        /// <summary>
        /// The common end of every mutating path. A full regeneration is compared against the
        /// stored model. Only when it differs is the history told and DocumentStateChanged(true)
        /// raised, and that event also clears the shape creators' caches.
        /// </summary>
        public void UpdateContentIfDifferent()
        {
            ContentWithExtractedData newContent = GenerateContent(false);
            if (contentHandler.UpdateIfDifferent(newContent))
            {
                Log.Information("Document changed after widget update");
                history.OnDocumentChanged();
                DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(true));
            }
        }

        /// <summary>
        /// Reports the difference recorded by the content handler at its last update.
        /// </summary>
        public DocumentDifference LastChange()
        {
            return contentHandler.Difference;
        }

        /// <summary>
        /// Does nothing when no document is loaded. The fresh content handler reuses the same ID
        /// provider, so ID mappings made by Flatten survive a close.
        /// </summary>
        public void Close()
        {
            if (docProxy.HasDocument())
            {
                docProxy.Clear();
                contentHandler = new ContentHandler(annotationIDProvider);
                history = null;
                DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
                // Pairs with the subscription made in Open; the signing event is static and would
                // otherwise keep calling into this instance.
                SignatureWidgetCreator.DocumentSigned -= this.OnDocumentSigned;
            }
        }

        /// <summary>
        /// Returns 0 rather than throwing when no document is loaded; loops in this class rely on
        /// that.
        /// </summary>
        public int GetNumPages()
        {
            if (docProxy.HasDocument())
            {
                return docProxy.Pages.Count;
            }
            return 0;
        }

        /// <summary>
        /// Unlike the page queries, this one does not check HasDocument first.
        /// </summary>
        public int GetNumFields()
        {
            return docProxy.Fields.Count;
        }

        public string GetFileName()
        {
            return fileName;
        }

        /// <summary>
        /// Returns 0 by 0 when no document is loaded; page sizes come from the library as double
        /// and are narrowed to float.
        /// </summary>
        public Dimensions GetPageDimensions(int pageIndex)
        {
            if (docProxy.HasDocument())
            {
                Page page = docProxy.Pages[pageIndex];
                return new Dimensions((float)page.Width, (float)page.Height);
            }
            return new Dimensions(0, 0);
        }

        /// <summary>
        /// Raised by the signature widget creator after a signature is applied; the proxy reloads
        /// so the signed state becomes the live document.
        /// </summary>
        private void OnDocumentSigned(object o, DocumentSignedArgs args)
        {
            docProxy.Reload();
        }

        /// <summary>
        /// Any action other than Update loads the stored bytes of the target state into the proxy.
        /// Library objects are then re-extracted from that reload, while the model itself is taken
        /// from the stored state rather than regenerated. The state-changed event is raised whether
        /// or not the handler saw a difference.
        /// </summary>
        private void OnHistoryChanged(object o, DocumentHistoryChangedEventArgs<ContentWithBinary> args)
        {
            if (args.Action != DocumentHistoryAction.Update)
            {
                docProxy.LoadBinary(args.State.DataSpecific.BinaryState, true);
                IList<IList<ExtractedShapeData>> extractedShapes = ExtractShapes();
                IList<IDictionary<int, ExtractedAnnotationData>> extractedAnnotations = ExtractAnnotations(extractedShapes);

                ContentWithExtractedData content = new ContentWithExtractedData { Content = args.State.DataSpecific.Content, ExtractedShapes = extractedShapes, ExtractedAnnotations = extractedAnnotations };
                contentHandler.UpdateIfDifferent(content);
                DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(true));
            }
        }

        /// <summary>
        /// Returns false both when the proxy rejects the bytes (no open or failure event is raised
        /// then) and when an exception occurs (DocumentFailedToOpen is raised). fileName is stored
        /// in either case.
        /// </summary>
        public bool Open(byte[] data, string fileName = "")
        {
            openInProgress = true;
            try
            {
                this.fileName = fileName;
                bool success = docProxy.LoadBinary(data, false);
                if (success)
                {
                    // The initial model must be stored before the history is created, because the
                    // history's first state takes contentHandler.NativeContent.
                    contentHandler.UpdateIfDifferent(GenerateContent(false));

                    // Subscribed once on every successful open and unsubscribed in Close, or when the
                    // open fails after this.
                    SignatureWidgetCreator.DocumentSigned -= this.OnDocumentSigned;
                    SignatureWidgetCreator.DocumentSigned += this.OnDocumentSigned;

                    // The first history state keeps the caller's original bytes, not a
                    // re-serialisation of the loaded document.
                    history = new DocumentHistory<ContentWithBinary>(this, new ContentWithBinary { BinaryState = data, Content = contentHandler.NativeContent });
                    // Undo-style actions from this history reach OnHistoryChanged, which reloads
                    // the proxy from the stored bytes.
                    history.DocumentHistoryChanged += OnHistoryChanged;
                    DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs());
                    // A widget update held as pending is applied when the pending update finishes,
                    // through the same UpdateWidgets path as a direct update. A fresh history, and
                    // so a fresh subscription, is made on every successful open.
                    history.PendingUpdate().PendingUpdateFinished += (o, args) => { UpdateWidgets(args.Property); };
                }
                return success;
            }
            catch (Exception e)
            {
                // Clearing the proxy makes HasDocument false, so IsOpen and the page queries
                // report a closed document after a failed open.
                docProxy.Clear();
                SignatureWidgetCreator.DocumentSigned -= this.OnDocumentSigned;
                Log.Error(e, "Error opening document");
                DocumentFailedToOpen?.Invoke(this, new DocumentFailedToOpenEventArgs());
            }
            finally
            {
                openInProgress = false;
            }

            // Only reached after the catch block, because every successful or unsuccessful load
            // returns inside the try.
            return false;
        }

        public bool IsOpen()
        {
            // For example, it is false while Open is still generating content, even though the
            // proxy already holds the loaded document.
            return (docProxy.HasDocument() && !openInProgress);
        }

        public string GetDocumentType()
        {
            // Concatenating with "" produces the enum member's name, for example "XfaForm"; an
            // empty string means no document.
            return docProxy.HasDocument() ? "" + docProxy.DocumentType : string.Empty;
        }

        /// <summary>
        /// Delegates to the history, which throws if no document was opened.
        /// </summary>
        public void Reset()
        {
            history.Reset();
        }

        /// <summary>
        /// Returns null when nothing is loaded. Otherwise any pending widget update is finished
        /// first, so the returned bytes include it. The same buffer goes to DocumentFetched
        /// listeners and to the caller.
        /// </summary>
        public byte[] Fetch(string eventName, bool flatten)
        {
            if (!docProxy.HasDocument())
            {
                return null;
            }
            history.PendingUpdate().FinishUpdate();
            // The unflattened result is the current history state's bytes, not a fresh write of
            // the proxy.
            byte[] buf = flatten ? Flatten() : history.CurrentState.DataSpecific.BinaryState;
            DocumentFetched?.Invoke(this, new DocumentFetchedEventArgs(eventName, buf));

            return buf;
        }

        /// <summary>
        /// Produces flattened bytes without leaving the live document flattened. XFA forms are
        /// written as static XFA, and other documents are flattened in place and then written.
        /// Afterwards the saved unflattened bytes are reloaded and the annotation IDs are
        /// re-pointed to the reloaded objects.
        /// </summary>
        private byte[] Flatten()
        {
            if (docProxy.HasDocument())
            {
                MemoryStream s = null;
                // Taken before any change, because the non-XFA branch flattens the live document
                // and only this buffer can restore it.
                byte[] savedContent = history.CurrentState.DataSpecific.BinaryState;
                if (docProxy.DocumentType == DocumentType.XfaForm)
                {
                    WriteOptions writeOptions = new WriteOptions();
                    writeOptions.KeepOpen = false;
                    writeOptions.Xfa.XfaWriteOptions = new XfaWriteOptions { DocumentMode = XfaDocumentMode.Static };

                    s = docProxy.Write(writeOptions);
                }
                else
                {
                    docProxy.Flatten();
                    s = docProxy.Write(false);
                }

                // Restore the document from the saved buffer after writing. The reloaded
                // document's annotations keep the ids of the ones they stand for, found at the
                // same place of the extraction, and its objects replace the extracted references
                // of the flattened copy.
                docProxy.LoadBinary(savedContent, true);
                IList<IList<ExtractedShapeData>> extractedShapes = ExtractShapes();
                IList<IDictionary<int, ExtractedAnnotationData>> reloadedAnnotations = ExtractAnnotations(extractedShapes);
                // Pairs the old page dictionary's keys with the new one's entries by enumeration
                // position, and Zip stops at the shorter of the two. With old keys 101 and 205 and
                // new IDs 9 and 17, MapID(9, 101) and MapID(17, 205) are made, and the page
                // dictionary becomes {101, 205} holding the reloaded objects.
                for (int i = 0; i < reloadedAnnotations.Count; ++i)
                {
                    var keptIDs = new Dictionary<int, ExtractedAnnotationData>();
                    foreach (var (id, reloaded) in contentHandler.ExtractedAnnotations[i].Keys.Zip(reloadedAnnotations[i]))
                    {
                        // reloaded.Key is what GetID gave the new object, which is its hash code
                        // unless it was already mapped; afterwards GetID on that object returns
                        // the old ID.
                        annotationIDProvider.MapID(reloaded.Key, id);
                        keptIDs[id] = reloaded.Value;
                    }
                    reloadedAnnotations[i] = keptIDs;
                }
                contentHandler.ExtractedShapes = extractedShapes;
                contentHandler.ExtractedAnnotations = reloadedAnnotations;

                // The stream was written before the reload above, so these bytes are still the
                // flattened output.
                return s.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Null before the first successful open and after Close.
        /// </summary>
        public INativeXfaHistory GetHistory()
        {
            return history;
        }

        /// <summary>
        /// Only forwards the range to listeners; no page data is produced here.
        /// </summary>
        public void RequestPages(int firstPage, int numPages)
        {
            DocumentPagesRequested?.Invoke(this, new DocumentPagesRequestedEventArgs(firstPage, numPages));
        }

        /// <summary>
        /// Nothing in this class takes this lock itself. Callers that need exclusive use of the
        /// document hold the returned object and release it by disposing it.
        /// </summary>
        private FIFOLock fifoLock = new FIFOLock();
        public IDisposable GetLock()
        {
            return fifoLock.GetLock();
        }

        /// <summary>
        /// Rebuilt on each document load by the handler set up in the constructor, and null until
        /// the first load.
        /// </summary>
        private DocumentSubmission documentSubmission;

        /// <summary>
        /// Only e-mail targets produce an event carrying address, format and data; other target
        /// types are ignored. Any exception, including one from extracting the submit data, is
        /// shown to the user through the blocking ShowMessage.
        /// </summary>
        private void SubmitDocument(FieldCollection fields, XfaSubmitEventArgs args)
        {
            try
            {
                var result = documentSubmission.ExtractSubmitData(args);
                switch(result.TargetType)
                {
                    case DocumentSubmission.TargetType.Email:
                        SubmittedByEmail?.Invoke(this, new SubmissionByEmailEventArgs { Address = result.Target, Format = result.Format, Data = result.Data });
                        break;
                    default:
                        // no need to handle
                        break;
                }
            }
            catch (Exception e)
            {
                ShowMessage(e.Message, "Submission Error", MessageType.Error);
            }
        }

        public ContentWithBinary GetData()
        {
            // Unlike Fetch, this serialises the proxy's current state and pairs it with the last
            // stored model.
            return new ContentWithBinary { BinaryState = docProxy.GetBinary(), Content = contentHandler.NativeContent };
        }

        /// <summary>
        /// Static but rebuilt by every constructor, so all instances share whichever dictionary the
        /// most recent constructor built, with that instance's ID provider in its creators.
        /// </summary>
        static Dictionary<Type, AnnotationCreator> annotationCreators;
        /// <summary>
        /// The single source of annotation IDs for this instance; extraction, the content handler,
        /// the creators and Flatten's remapping must all use this object so IDs agree.
        /// </summary>
        private AnnotationHashCodeIDProvider annotationIDProvider = new AnnotationHashCodeIDProvider();

        /// <summary>
        /// Registers one creator under both the library type and the model type. Extraction looks
        /// up by library type and updates look up by model type. Lookups use exact runtime types,
        /// so an annotation of an unregistered subclass finds no creator.
        /// </summary>
        private void RegisterCreator<ImplementationType, NativeType, CreatorType>() 
            where ImplementationType : Annotation
            where NativeType : BaseAnnotation
            where CreatorType : AnnotationCreator<ImplementationType, NativeType>, new()
        {
            var creator = new CreatorType { IDProvider = annotationIDProvider };
            annotationCreators[typeof(ImplementationType)] = creator;
            annotationCreators[typeof(NativeType)] = creator;
        }

        /// <summary>
        /// The annotation sources are created after the registry, because extraction needs both.
        /// </summary>
        private void InitializeAnnotations()
        {
            annotationCreators = new Dictionary<Type, AnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Popup, PopupAnnotation, PopupAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Note, TextAnnotation, TextAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Line, LineAnnotation, LineAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Polyline, PolylineAnnotation, PolylineAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Polygon, PolygonAnnotation, PolygonAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Square, SquareAnnotation, SquareAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Circle, CircleAnnotation, CircleAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.TextMarkup, TextMarkupAnnotation, TextMarkupAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.FreeText, FreeTextAnnotation, FreeTextAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.Stamp, StampAnnotation, StampAnnotationCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Markups.UnknownMarkup, UnknownMarkup, UnknownMarkupCreator>();
            RegisterCreator<TallComponents.PDF.Annotations.Link, LinkAnnotation, LinkAnnotationCreator>();
            markupAnnotationSource = new MarkupAnnotationSource(this);
            linkAnnotationSource = new LinkAnnotationSource(this);
        }

        /// <summary>
        /// Uses the cached extraction from the last content update, not a fresh scan of the page.
        /// </summary>
        public IList<BaseAnnotation> GetAnnotations(int pageIndex)
        {
            return GetAnnotations(pageIndex, contentHandler.ExtractedAnnotations[pageIndex]);
        }

        /// <summary>
        /// Only the upper bound of pageIndex is checked here; a closed document or an index at or
        /// past the page count throws.
        /// </summary>
        private IList<BaseAnnotation> GetAnnotations(int pageIndex, IDictionary<int, ExtractedAnnotationData> tcAnnotations)
        {
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            return GetAnnotations(docProxy.Pages[pageIndex], tcAnnotations);
        }

        /// <summary>
        /// Annotations with no registered creator, or whose creator returns null, are dropped. The
        /// order follows the dictionary's enumeration.
        /// </summary>
        private static IList<BaseAnnotation> GetAnnotations(Page page, IDictionary<int, ExtractedAnnotationData> tcAnnotations)
        {
            List<BaseAnnotation> baseAnnotations = new List<BaseAnnotation>();
            foreach (ExtractedAnnotationData annotationData in tcAnnotations.Values)
            {
                if (annotationCreators.TryGetValue(annotationData.Annotation.GetType(), out AnnotationCreator creator))
                {
                    BaseAnnotation baseAnnotation = creator.Create(page, annotationData.Annotation);
                    if (baseAnnotation != null)
                    {
                        baseAnnotations.Add(baseAnnotation);
                    }
                }
            }
            return baseAnnotations;
        }

        private MarkupAnnotationSource markupAnnotationSource;
        private LinkAnnotationSource linkAnnotationSource;

        /// <summary>
        /// Produces one dictionary per page, in page order. extractedShapes must hold an entry for
        /// every page, because it is indexed by the same loop.
        /// </summary>
        private IList<IDictionary<int, ExtractedAnnotationData>> ExtractAnnotations(IList<IList<ExtractedShapeData>> extractedShapes)
        {
            List<IDictionary<int, ExtractedAnnotationData>> extractedAnnotations = new List<IDictionary<int, ExtractedAnnotationData>>();
            for (int i = 0; i < GetNumPages(); ++i)
            {
                TallComponents.PDF.Page page = docProxy.Pages[i];
                extractedAnnotations.Add(ExtractAnnotations(page, extractedShapes[i]));
            }
            return extractedAnnotations;
        }

        /// <summary>
        /// Sources are scanned in a fixed order: markups, then links, then annotations held by
        /// shapes. Because an ID is taken only once, an annotation reachable through two sources is
        /// recorded under the first one that finds it.
        /// </summary>
        private IDictionary<int, ExtractedAnnotationData> ExtractAnnotations(TallComponents.PDF.Page page, IList<ExtractedShapeData> extractedShapes)
        {
            IDictionary<int, ExtractedAnnotationData> extractedAnnotations = new Dictionary<int, ExtractedAnnotationData>();
            ExtractAnnotations(markupAnnotationSource);
            ExtractAnnotations(linkAnnotationSource);
            var shapeSource = new ShapeAnnotationSource(this, extractedShapes);
            ExtractAnnotations(shapeSource);
            return extractedAnnotations;

            // A recursive local function. Each round records new annotations, then follows the
            // annotations they reference, still under the same source. For example, if a note
            // yields one referenced annotation, round one records the note and round two records
            // the reference. Rounds stop when one adds no new reference, and already-recorded IDs
            // are neither re-added nor followed, which ends cycles.
            void ExtractAnnotations(AnnotationSource annotationSource, IEnumerable<TallComponents.PDF.Annotations.Annotation> annotations = null)
            {
                var newAnnotations = new List<TallComponents.PDF.Annotations.Annotation>();
                if (annotations == null)
                {
                    annotations = annotationSource.GetAnnotations(page.Index);
                }
                foreach (var annotation in annotations)
                {
                    // The shape source yields null for shapes that do not hold an annotation on
                    // this page.
                    if (annotation == null) continue;
                    int annotationID = annotationIDProvider.GetID(annotation);
                    // An annotation of an unregistered type is skipped entirely, and its
                    // references are not followed.
                    if (!extractedAnnotations.ContainsKey(annotationID) && annotationCreators.TryGetValue(annotation.GetType(), out AnnotationCreator creator))
                    {
                        // The source is kept so that DeleteAnnotation later removes the object
                        // from the same collection it was found in.
                        extractedAnnotations[annotationID] = new ExtractedAnnotationData { Annotation = annotation, AnnotationSource = annotationSource };
                        IList<TallComponents.PDF.Annotations.Annotation> newRefAnnotations = creator.ExtractReferences(annotation);
                        newAnnotations.AddRange(newRefAnnotations);
                    }
                }

                if (newAnnotations.Count > 0)
                {
                    ExtractAnnotations(annotationSource, newAnnotations);
                }
            }
        }

        /// <summary>
        /// Exposes a page's markup list for extraction, and deletion removes from that list.
        /// </summary>
        private class MarkupAnnotationSource : AnnotationSource
        {
            public MarkupAnnotationSource(XfaDocument document)
            {
                this.document = document;
            }

            public override IEnumerable<TallComponents.PDF.Annotations.Annotation> GetAnnotations(int pageIdx)
            {
                return document.docProxy.Pages[pageIdx].Markups;
            }

            protected override void DeleteAnnotationSpecific(int pageIdx, TallComponents.PDF.Annotations.Annotation annotation)
            {
                // The as cast yields null for an annotation that is not a markup.
                var markup = annotation as TallComponents.PDF.Annotations.Markups.Markup;
                document.docProxy.Pages[pageIdx].Markups.Remove(markup);
            }
        }

        /// <summary>
        /// Exposes a page's link list for extraction, and deletion removes from that list.
        /// </summary>
        private class LinkAnnotationSource : AnnotationSource
        {
            public LinkAnnotationSource(XfaDocument document)
            {
                this.document = document;
            }

            public override IEnumerable<TallComponents.PDF.Annotations.Annotation> GetAnnotations(int pageIdx)
            {
                return document.docProxy.Pages[pageIdx].Links;
            }

            protected override void DeleteAnnotationSpecific(int pageIdx, TallComponents.PDF.Annotations.Annotation annotation)
            {
                var link = annotation as TallComponents.PDF.Annotations.Link;
                document.docProxy.Pages[pageIdx].Links.Remove(link);
            }
        }

        /// <summary>
        /// Made per page over that page's extracted shapes. It finds annotations that live inside
        /// AnnotationShape entries rather than in the page's markup or link lists.
        /// </summary>
        private class ShapeAnnotationSource : AnnotationSource
        {
            IList<ExtractedShapeData> extractedShapes;
            public ShapeAnnotationSource(XfaDocument document, IList<ExtractedShapeData> extractedShapes)
            {
                this.document = document;
                this.extractedShapes = extractedShapes;
            }

            public override IEnumerable<TallComponents.PDF.Annotations.Annotation> GetAnnotations(int pageIdx)
            {
                // The Select is lazy and yields one element per shape, null where the shape does
                // not hold an annotation or belongs to another page; the extraction loop skips
                // those nulls.
                return extractedShapes.Select(shapeData => 
                {
                    if (!(shapeData.shape is AnnotationShape annoShape) || shapeData.pageIdx != pageIdx)
                    {
                        return null;
                    }
                    return annoShape.Annotation;
                });
            }

            /// <summary>
            /// Removes from its parent collection every extracted shape that wraps this exact
            /// annotation object; the extracted list itself is left unchanged.
            /// </summary>
            protected override void DeleteAnnotationSpecific(int pageIdx, TallComponents.PDF.Annotations.Annotation annotation)
            {
                foreach (var shapeData in extractedShapes)
                {
                    if (shapeData.shape is AnnotationShape annoShape && annoShape.Annotation == annotation)
                    {
                        shapeData.shape.Parent.Remove(shapeData.shape);
                    }
                }
            }
        }

        /// <summary>
        /// Connects form scripts to the host application. Navigation becomes NavigationRequested
        /// events, and message boxes become MessageBoxToBeOpened events answered through the shared
        /// alert event. The constructor subscribes to the document's state changes so that deferred
        /// focus requests can be retried.
        /// </summary>
        public class CaldaTraHost : XFAHost
        {
            private readonly XfaDocument doc;
            private readonly AlertResultReceivedEvent alertResultReceivedEvent;
            /// <summary>
            /// Holds a focus target whose field did not exist when requested. It is retried once on
            /// the next document state change.
            /// </summary>
            private string deferredNavigationDestination;

            public CaldaTraHost(XfaDocument doc, AlertResultReceivedEvent alertResultReceivedEvent)
            {
                this.doc = doc;
                this.alertResultReceivedEvent = alertResultReceivedEvent;
                doc.DocumentStateChanged += this.OnDocumentStateChanged;
            }

            /// <summary>
            /// The destination is cleared after a single attempt, whether or not it succeeds. For
            /// example, focus on a field added later by a script is delivered if that field exists
            /// after the next state change; otherwise a warning is logged and the request is
            /// dropped.
            /// </summary>
            private void OnDocumentStateChanged(object sender, DocumentUpdatedEventArgs eventArgs)
            {
                if (deferredNavigationDestination != null)
                {
                    if (!RaiseNavigationEvent(deferredNavigationDestination))
                    {
                        Log.Warning("Navigation destination does not exist: " + deferredNavigationDestination);
                    }
                }
                deferredNavigationDestination = null;
            }

            protected override void PageUp()
            {
                // This event is raised with the host as sender, while MessageBox below raises its
                // event with the document as sender.
                doc.NavigationRequested?.Invoke(this, new DocumentNavigationEventArgs { NavigationParameters = new NavigationParameters { NavigationType = NavigationType.PageUp } });
            }

            protected override void PageDown()
            {
                doc.NavigationRequested?.Invoke(this, new DocumentNavigationEventArgs { NavigationParameters = new NavigationParameters { NavigationType = NavigationType.PageDown } });
            }

            /// <summary>
            /// The SOM expression is used directly as the field key. The page number is taken from
            /// the field's first widget, and false is returned without raising anything when no
            /// such field exists.
            /// </summary>
            private bool RaiseNavigationEvent(string somExpression)
            {
                var pages = doc.docProxy.Pages;
                var fields = doc.docProxy.Fields;
                bool exists = fields.Contains(somExpression);

                if (exists)
                {
                    doc.NavigationRequested?.Invoke(this, new DocumentNavigationEventArgs { NavigationParameters = new NavigationParameters { NavigationType = NavigationType.SetFocus, Destination = somExpression, PageNumber = fields[somExpression].Widgets[0].Page.Index } });
                }
                return exists;
            }

            /// <summary>
            /// A missing field is remembered instead of failing, so it can be retried after the
            /// document next changes.
            /// </summary>
            protected override void SetFocus(string somExpression)
            {
                if (!RaiseNavigationEvent(somExpression))
                {
                    deferredNavigationDestination = somExpression;
                }
            }

            protected override AlertResult MessageBox(string message, string title, AlertIcon icon, AlertButtons buttons)
            {
                MessageBoxEventArgs msgBoxEventArgs = new MessageBoxEventArgs();
                msgBoxEventArgs.Title = title;
                msgBoxEventArgs.Description = message;
                msgBoxEventArgs.Type = icon.ToString();
                // Splits the buttons enum name before every capital letter except the first, so a
                // name like OkCancel becomes "Ok" and "Cancel".
                msgBoxEventArgs.ButtonLabels = Regex.Split(buttons.ToString(), "(?<!^)(?=[A-Z])");
                doc.MessageBoxToBeOpened?.Invoke(doc, msgBoxEventArgs);
                // Blocks the script until the host answers through OnMessageBoxResultReceived,
                // then returns that answer to the script.
                return alertResultReceivedEvent.Wait();
            }
        }

        /// <summary>
        /// Both are keyed by the short type name, without namespace, and both are static and
        /// rebuilt by every constructor.
        /// </summary>
        static Dictionary<string, WidgetCreator> widgetCreators;
        static Dictionary<string, ShapeCreator> shapeCreators;

        /// <summary>
        /// Uncertain means an action may have altered the document. Callers treat anything other
        /// than Unchanged as a reason to regenerate and compare the content.
        /// </summary>
        private enum ChangeState
        {
            Changed,
            Unchanged,
            Uncertain,
        }

        /// <summary>
        /// Carries the change verdict, plus any signatures to offer to the user when a signature
        /// field was activated without a value.
        /// </summary>
        private class UpdateResult
        {

            public UpdateResult(ChangeState changeState, IList<SignatureDetails> signatureDetailsList)
            {
                this.changeState = changeState;
                this.signatureDetailsList = signatureDetailsList;
            }

            public ChangeState changeState { get; private set; }
            public IList<SignatureDetails> signatureDetailsList { get; private set; }
        }

        private void RegisterWidgetCreators()
        {
            // Keyed by short type name, so GetCreator must produce the same form of name when
            // looking up a field.
            widgetCreators = new Dictionary<string, WidgetCreator>
            {
                { typeof(TextField).Name, new TextWidgetCreator() },
                { typeof(BarcodeField).Name, new BarcodeWidgetCreator() },
                { typeof(NumericField).Name, new NumericWidgetCreator() },
                { typeof(PasswordField).Name, new PasswordWidgetCreator() },
                { typeof(RadioButtonField).Name, new RadioButtonWidgetCreator() },
                { typeof(CheckBoxField).Name, new CheckBoxWidgetCreator() },
                { typeof(DropDownListField).Name, new DropDownWidgetCreator() },
                { typeof(ListBoxField).Name, new ListBoxWidgetCreator() },
                { typeof(DateTimeField).Name, new DateTimeWidgetCreator() },
                { typeof(PushButtonField).Name, new PushButtonWidgetCreator() },
                { typeof(ImageField).Name, new ImageWidgetCreator() },
                { typeof(SignatureField).Name, new SignatureWidgetCreator() },
            };
        }

        /// <summary>
        /// Any barcode subtype is looked up under the BarcodeField name; every other field is
        /// looked up by its exact runtime type name. Unsupported types log a warning and return
        /// null, and callers must allow for that.
        /// </summary>
        private static WidgetCreator GetCreator(Field field)
        {
            string name = null;
            if (field is BarcodeField) name = typeof(BarcodeField).Name;
            else name = field.GetType().Name;

            if (!widgetCreators.ContainsKey(name))
            {
                Log.Warning(name + " is not currently supported!");
                return null;
            }
            return widgetCreators[name];
        }

        /// <summary>
        /// Reads widgets live from the page rather than from cached content; the index checks match
        /// those of GetAnnotations and GetShapes.
        /// </summary>
        public IList<BaseWidget> GetWidgets(int pageIndex)
        {
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            return GetWidgets(docProxy.Pages[pageIndex]);
        }

        public static IList<BaseWidget> GetWidgets(Page page)
        {
            List<BaseWidget> baseWidgets = new List<BaseWidget>();

            foreach (Widget widget in page.Widgets)
            {
                WidgetCreator creator = GetCreator(widget.Field);
                // Fields without a creator give a null creator, and their widgets are skipped.
                BaseWidget baseWidget = creator?.Create(page, widget);
      
                if (baseWidget != null)
                {
                    baseWidgets.Add(baseWidget);
                }
            }
            return baseWidgets;
        }

        /// <summary>
        /// A missing field is reported as Unchanged. An update event writes the value through the
        /// field's creator. Other events run the field's matching script actions, if any exist.
        /// </summary>
        private UpdateResult UpdateWidget(XfaWidgetProperty property)
        {
            Field field = docProxy.Fields[property.Name];

            if (field == null)
            {
                return new UpdateResult(ChangeState.Unchanged, null);
            }

            WidgetCreator creator = GetCreator(field);
            // Stays Uncertain in the lazy-signing case, because nothing is written then, so the
            // caller still regenerates and compares the content.
            ChangeState changeState = ChangeState.Uncertain;
            IList<SignatureDetails> signatureDetailsList = null;
            if (property.Event == XfaWidgetEvent.update)
            {
                bool didUpdate = true;
                // If widget is a signature
                if (field is SignatureField && SignatureWidgetCreator.CanBeSigned(field)
                    && string.IsNullOrEmpty(property.Value))
                {
                    // Dont sign normally using doc.Fields[property.name].Sign if the signature is "lazy"
                    // Instead list the signatures available from the signing profiles
                    signatureDetailsList = SignatureWidgetCreator.GetListOfSignaturesFromProSigProfiles();
                    didUpdate = false;
                }

                if (didUpdate)
                {
                    changeState = creator.Update(field, property) ? ChangeState.Changed : ChangeState.Unchanged;
                }
            }
            else
            {
                // Normally events cause "change", but it's actually uncertain. For example if a button causes no action the document will not change.
                // So we leave it up to evaluation in a wider scope to determine if the document has changed or not.
                changeState = ChangeState.Unchanged;
                // The lambda writes the captured changeState, so any event that actually has
                // actions turns the verdict into Uncertain; events without actions, or not in the
                // switch, stay Unchanged.
                Action<XfaActionCollection, string> eventAction = (actions, actionName) => 
                {
                    if (actions != null)
                    {
                        Log.Information(actionName + " Action Executed");
                        actions.Execute();
                        changeState = ChangeState.Uncertain;
                    }
                };

                switch (property.Event)
                {
                    case XfaWidgetEvent.click:
                        // XfaInfo may be null, and the null-conditional then passes null, which
                        // the lambda treats as no actions.
                        eventAction(field.XfaInfo?.ClickActions, "Click");
                        break;
                    case XfaWidgetEvent.mouseEnter:
                        eventAction(field.XfaInfo?.MouseEnterActions, "Mouse Enter");
                        break;
                    case XfaWidgetEvent.mouseExit:
                        eventAction(field.XfaInfo?.MouseExitActions, "Mouse Exit");
                        break;
                    case XfaWidgetEvent.mouseUp:
                        eventAction(field.XfaInfo?.MouseUpActions, "Mouse Up");
                        break;
                    case XfaWidgetEvent.mouseDown:
                        eventAction(field.XfaInfo?.MouseDownActions, "Mouse Down");
                        break;
                    default:
                        break;
                }
            }
            return new UpdateResult(changeState, signatureDetailsList);
        }

        // Only call this function if the document is open.
        public void UpdateWidgets(XfaWidgetProperty widgetProperty)
        {
            try
            {
                // Returns quietly when no document is loaded; history is assumed non-null past
                // this point.
                if (!docProxy.HasDocument())
                {
                    return;
                }

                // We need to handle pending events to optimize excessive updates to the document.
                history.PendingUpdate().OnNewUpdate(widgetProperty);
                // A pending update still raises DocumentStateChanged(false), which also clears
                // shape caches, but the widget is left unchanged until the pending update finishes
                // and the handler set up in Open calls back in.
                if (widgetProperty.IsPending)
                {
                    DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(false));
                    return; //Cant update widget after pending event.
                }
                
                UpdateResult updateResult = UpdateWidget(widgetProperty);
                // Only an Unchanged verdict skips regeneration; Changed and Uncertain both lead to
                // a full compare.
                if (updateResult.changeState != ChangeState.Unchanged)
                {
                    UpdateContentIfDifferent();
                }
                // The listed signatures are raised after any content update, for the host to offer
                // to the user.
                if (updateResult.signatureDetailsList != null)
                {
                    SignaturesListed?.Invoke(this, new SignaturesListArgs { Signatures = updateResult.signatureDetailsList });
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        void RegisterShapeCreators()
        {
            // Rectangle, line and Bezier shapes each get their own instance of the freehand
            // creator, so ClearCaches clears every instance.
            shapeCreators = new Dictionary<string, ShapeCreator>
            {
                { typeof(TextShape).Name, new TextShapeCreator() },
                { typeof(FreeHandShape).Name, new FreeHandShapeCreator() },
                { typeof(RectangleShape).Name, new FreeHandShapeCreator() },
                { typeof(LineShape).Name, new FreeHandShapeCreator() },
                { typeof(BezierShape).Name, new FreeHandShapeCreator() },
                { typeof(ImageShape).Name, new ImageShapeCreator() },
                { typeof(ArcShape).Name, new ArcShapeCreator() },
                { typeof(AnnotationShape).Name, new AnnotationShapeCreator() },
            };

            // Subscribing to the instance's own event means every state change, including the
            // pending one, drops the creators' cached geometry.
            DocumentStateChanged += ClearCaches;
        }

        // Clear all the cached geometry etc after each update
        private void ClearCaches(object sender, DocumentUpdatedEventArgs e)
        {
            foreach (KeyValuePair<string, ShapeCreator> entry in shapeCreators)
            {
                entry.Value.ClearCache();
            }
        }

        /// <summary>
        /// Drops lowercase a–z from the type name and appends the position, so a RectangleShape at
        /// index 3 gives "RS3" and a TextShape at index 0 gives "TS0".
        /// </summary>
        private static string GenerateShapeID(Shape shape, int index)
        {
            return Regex.Replace(shape.GetType().Name, "[a-z]", "") + index;
        }

        /// <summary>
        /// Flattens a shape tree depth-first into leaf entries; containers are descended into but
        /// not listed themselves. Each ID is the path of positional codes joined with "_". For
        /// example, a TextShape first inside a container whose root ID is "X" gets "X_TS0".
        /// </summary>
        public static void ExtractShapes(IEnumerable<Shape> shapeTree, List<ExtractedShapeData> shapeList, string rootId, int pageIdx)
        {
            int index = 0;
            foreach (Shape shape in shapeTree)
            {
                // The index counts every shape at this level, containers included, so a leaf's ID
                // changes if an earlier sibling is added or removed.
                string id = rootId + (string.IsNullOrEmpty(rootId) ? "" : "_") + GenerateShapeID(shape, index);
                if (shape is IEnumerable<Shape>)
                {
                    ExtractShapes(shape as IEnumerable<Shape>, shapeList, id, pageIdx);
                } else
                {
                    // The parent is the enumerable cast to ShapeCollection, and it is null for a
                    // tree that is not one; deletion through the shape source goes through this
                    // parent.
                    ExtractedShapeData data = new ExtractedShapeData { shape = shape, id = id, parent = shapeTree as ShapeCollection, pageIdx = pageIdx };
                    shapeList.Add(data);
                }
                ++index;
            }
        }

        /// <summary>
        /// Signature widgets come first: their normal appearance is turned into shapes and listed
        /// under the field's name. The page's own shapes follow: for XFA forms only the overlay,
        /// for other documents all content generated by the library.
        /// </summary>
        private IList<ExtractedShapeData> ExtractShapes(int pageIndex)
        {
            Page page = docProxy.Pages[pageIndex];
            List<ExtractedShapeData> extractedShapeDatas = new List<ExtractedShapeData>();

            foreach (Widget widget in page.Widgets)
            {
                if (widget is TallComponents.PDF.Annotations.Widgets.SignatureWidget)
                {
                    ShapeCollection appearancePreview = widget.CreateShapes(UserState.Normal);
                    if (appearancePreview != null)
                    {
                        // The matrix (1, 0, 0, 1, left, bottom) is a pure translation that moves
                        // the appearance from widget space to the widget's place on the page.
                        TallComponents.PDF.Transforms.Transform widgetOffset = new TallComponents.PDF.Transforms.MatrixTransform(1, 0, 0, 1, widget.Left, widget.Bottom);
                        appearancePreview.Transform = widgetOffset;
                        // The root ends in "_" and ExtractShapes adds another, so for a field
                        // named sig the first text shape gets "sig__TS0".
                        ExtractShapes(appearancePreview, extractedShapeDatas, widget.Field.FullName+"_", pageIndex);
                    }
                }
            }

            IEnumerable<Shape> pageShapes;
            if (docProxy.DocumentType == DocumentType.XfaForm)
            {
                pageShapes = page.Overlay;
            }
            else
            {
                pageShapes = page.CreateShapes();
            }

            ExtractShapes(pageShapes, extractedShapeDatas, "", pageIndex);
            return extractedShapeDatas;
        }

        /// <summary>
        /// One list per page, at the page's index, which is the layout ExtractAnnotations and
        /// GenerateContent expect.
        /// </summary>
        private IList<IList<ExtractedShapeData>> ExtractShapes()
        {
            List<IList<ExtractedShapeData>> extractedShapes = new List<IList<ExtractedShapeData>>();
            for (int i = 0; i < GetNumPages(); ++i)
            {
                extractedShapes.Add(ExtractShapes(i));
            }
            return extractedShapes;
        }

        /// <summary>
        /// Converts the cached extraction rather than re-extracting; the page height in the context
        /// is what the shape creators receive.
        /// </summary>
        public IList<BaseShape> GetShapes(int pageIndex)
        {
            if (!docProxy.HasDocument() || docProxy.Pages.Count <= pageIndex)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            var context = new SpatialContext { PageHeight = (float)docProxy.Pages[pageIndex].Height, RootShape = null, Rectangle = null };
            return GetShapes(context, contentHandler.ExtractedShapes[pageIndex]);
        }

        /// <summary>
        /// Shapes whose type name has no creator, or whose creator returns null, are dropped. The
        /// output keeps extraction order.
        /// </summary>
        public static IList<BaseShape> GetShapes(SpatialContext spatialContext, IList<ExtractedShapeData> extractedShapes)
        {
            List<BaseShape> baseShapes = new List<BaseShape>();
            foreach (ExtractedShapeData extractedShape in extractedShapes)
            {
                string shapeName = extractedShape.shape.GetType().Name;
                if (shapeCreators.ContainsKey(shapeName))
                {
                    BaseShape baseShape = shapeCreators[shapeName]?.Create(spatialContext, extractedShape);
                    if (baseShape != null)
                    {
                        baseShapes.Add(baseShape);
                    }
                }
            }
            return baseShapes;
        }

        /// <summary>
        /// IDs arrive as decimal strings of the integer IDs from the ID provider. The object is
        /// removed through the source it was found in, and the content is then regenerated, which
        /// also refreshes the cache used here.
        /// </summary>
        public void DeleteAnnotation(int pageIndex, string id)
        {
            if (!int.TryParse(id, out int intID))
            {
                Log.Error("Cannot delete annotation - ID cannot be parsed [" + id + "]");
                return;
            }
            // Only the cached extraction for this page is searched, so an annotation on another
            // page or one added since the last content update is not found.
            if (contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(intID, out ExtractedAnnotationData annotationData))
            {
                annotationData.AnnotationSource.DeleteAnnotation(pageIndex, annotationData.Annotation);
                UpdateContentIfDifferent();
            }
            else
            {
                Log.Error("Cannot delete annotation - ID not found [" + id + "]");
            }
        }

        /// <summary>
        /// The creator is looked up by the model type, and it writes the model's values into the
        /// matching library object. An ID missing from this page's cache makes the method return
        /// without logging.
        /// </summary>
        public void UpdateAnnotation(int pageIndex, BaseAnnotation annotation)
        {
            Page page = docProxy.Pages[pageIndex];
            if (!annotationCreators.TryGetValue(annotation.GetType(), out AnnotationCreator creator))
            {
                Log.Error("Could not find annotation creator to update an annotation.");
                return;
            }
            
            if (!int.TryParse(annotation.UID, out int intID))
            {
                Log.Error("Cannot update annotation - ID cannot be parsed [" + annotation.UID + "]");
                return;
            }

            if (contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(intID, out ExtractedAnnotationData annotationData))
            {
                creator.UpdateImplementation(page, annotation, annotationData.Annotation);
                UpdateContentIfDifferent();
            }
        }

        /// <summary>
        /// Builds the library objects for a new markup and its optional popup and adds the markup
        /// to the page. If InReplyToID names a cached markup on the same page, the new one is also
        /// added to that markup's replies. A given popup with no creator aborts before the markup
        /// is built.
        /// </summary>
        public void AddMarkup(int pageIndex, MarkupAnnotation markup, PopupAnnotation popup)
        {
            Page page = docProxy.Pages[pageIndex];
            TallComponents.PDF.Annotations.Markups.Popup popupImpl = null;
            if (popup != null)
            {
                if (annotationCreators.TryGetValue(popup.GetType(), out AnnotationCreator creator)
                    && creator is PopupImplementationCreator popupCreator)
                {
                    popupImpl = popupCreator.CreatePopupImplementation(page, popup);
                }
                else
                {
                    Log.Error("Could not find popup creator.");
                    return;
                }
            }
            if (markup != null)
            {
                // Try all creators.
                if (annotationCreators.TryGetValue(markup.GetType(), out AnnotationCreator creator)
                    && creator is MarkupImplementationCreator markupCreator)
                {
                    var markupImpl = markupCreator.CreateMarkupImplementation(page, markup);
                    if (markupImpl != null)
                    {
                        if (popupImpl != null)
                        {
                            markupImpl.Popup = popupImpl;
                        }
                        // Reply-linking failures are only logged; the markup is still added to the
                        // page afterwards.
                        if (!string.IsNullOrEmpty(markup.InReplyToID))
                        {
                            if (!int.TryParse(markup.InReplyToID, out int inReplyToID))
                            {
                                Log.Error("Cannot delete annotation - ID cannot be parsed [" + markup.InReplyToID + "]");
                            }
                            else
                            {
                                if (contentHandler.ExtractedAnnotations[pageIndex].TryGetValue(inReplyToID, out ExtractedAnnotationData markupData))
                                {
                                    if (!(markupData.Annotation is TallComponents.PDF.Annotations.Markups.Markup m))
                                    {
                                        Log.Error($"In reply to annotation [{inReplyToID}] is not a markup.");
                                    }
                                    else
                                    {
                                        m.Replies.Add(markupImpl);
                                    }
                                }
                                else
                                {
                                    Log.Error($"Cannot find in reply to ID [{inReplyToID}].");
                                }
                            }
                        }
                        // Added even when it was also attached as a reply;
                        // UpdateContentIfDifferent then refreshes the cached extraction so the new
                        // ID can be used.
                        page.Markups.Add(markupImpl);
                        UpdateContentIfDifferent();
                    }
                }
                else
                {
                    Log.Error("Unknown markup type.");
                }
            }
            else
            {
                Log.Error("Markup was null");
            }
        }

        /// <summary>
        /// Uses each library object's hash code as its ID, unless a mapping redirects it. Flatten
        /// maps reloaded objects onto the IDs of the objects they replace, so the IDs the host
        /// holds keep working.
        /// </summary>
        private class AnnotationHashCodeIDProvider : AnnotationIDProvider, AnnotationIDMap
        {
            private IDictionary<int, int> idMap = new Dictionary<int, int>();
            private IDictionary<int, int> reverseIDMap = new Dictionary<int, int>();

            /// <summary>
            /// Applies at most one redirect: the mapped ID is returned as is, without a second
            /// lookup.
            /// </summary>
            public int GetID(TallComponents.PDF.Annotations.Annotation annotation)
            {
                int id = annotation.GetHashCode();
                if (idMap.TryGetValue(id, out int mappedID))
                {
                    return mappedID;
                }
                return id;
            }

            /// <summary>
            /// Each target ID has at most one source. After MapID(9, 101), a call of MapID(12, 101)
            /// removes the redirect for 9, so GetID goes back to returning that object's own hash
            /// code.
            /// </summary>
            public void MapID(int id, int mappedID)
            {
                if (reverseIDMap.TryGetValue(mappedID, out int lostID))
                {
                    // Drop the earlier mapping to the same target ID
                    idMap.Remove(lostID);
                }
                idMap[id] = mappedID;
                reverseIDMap[mappedID] = id;
            }
        }
    }
}
