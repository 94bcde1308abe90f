/*
 * Bridges per-connection XFA form documents to SignalR clients: each hub connection gets its own
 * document and state, client commands are forwarded to that document, and document events become
 * messages sent back to the same connection. NewDocument must run first for a connection, since it
 * creates the state entry and attaches a handler, bound to the connection id, to each document
 * event; the command methods look that entry up and throw for an unknown id. Commands run on the
 * thread pool, most of them holding the document's lock, and return at once. The per-connection
 * state keeps a content snapshot and the set of pages the client has asked for, which
 * OnDocumentUpdated uses to send just the changed, requested pages.
 */
using Microsoft.AspNetCore.SignalR;
using CaldaTra;
using Serilog.Context;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using static CaldaTra.ChangeCollections;
using Environment = System.Environment;

public class XfaDocumentService : IDocumentService
{
    /// <summary>
    /// Per-connection state, shared between the hub-called methods, the background tasks they start
    /// and the document's event handlers. LastContent is null until the document opens, and
    /// RequestedPages only grows. PerfTimer stays null unless OpenDocument is given a stopwatch,
    /// which is why every read of it falls back to 0.
    /// </summary>
    public class ConnectionState
    {
        public INativeXfaAPI Document;
        public DocumentContent LastContent;
        public HashSet<int> RequestedPages;
        public Stopwatch PerfTimer;
    }

    private readonly IHubContext<XfaHub> _xfaHubContext;
    /// <summary>
    /// Keyed by connection id and seen through IDictionary, so Add throws on a duplicate id and the
    /// indexer throws KeyNotFoundException for an unknown one. Entries are added only in
    /// NewDocument and removed only in Disconnect.
    /// </summary>
    private readonly IDictionary<string, ConnectionState> _connectionStates = new ConcurrentDictionary<string, ConnectionState>();

    public XfaDocumentService(IHubContext<XfaHub> xfaHubContext)
    {
        _xfaHubContext = xfaHubContext;
    }

    /// <summary>
    /// Must be called once per connection before any other method that takes the same id. A second
    /// call with the same id throws from Add before any handler is attached, and the first entry
    /// stays in place.
    /// </summary>
    public void NewDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Creating a new document for connection");
        var state = new ConnectionState
        {
            Document = new XfaDocument(),
            LastContent = null,
            RequestedPages = new(),
        };
        _connectionStates.Add(connectionId, state);
        // Each handler captures the connection id and the state object, so events from this
        // document go to this connection. Passing ref state.LastContent lets OnDocumentOpened and
        // OnDocumentUpdated overwrite the field on the shared state rather than a copy.
        state.Document.DocumentOpened += (s, d) =>
            OnDocumentOpened(connectionId, state.Document, ref state.LastContent);
        state.Document.DocumentFailedToOpen += (s, d) =>
            OnDocumentFailedToOpen(connectionId, state.Document);
        state.Document.DocumentPagesRequested += (s, d) =>
            OnPagesRequested(connectionId, state.Document, state.RequestedPages, d);
        state.Document.DocumentClosed += (s, d) =>
            OnDocumentClosed(connectionId);
        state.Document.DocumentStateChanged += (s, d) =>
            OnDocumentUpdated(connectionId, state.Document, ref state.LastContent, state.RequestedPages, d);
        state.Document.DocumentFetched += (s, d) =>
            OnDocumentFetched(connectionId, state.Document, d);
        state.Document.MessageBoxToBeOpened += (s, d) =>
            OnMessageBoxShow(connectionId, state.Document, d);
        state.Document.SignaturesListed += (s, d) =>
            OnSignaturesListed(connectionId, state.Document, d);
        state.Document.SubmittedByEmail += (s, d) =>
            OnEmailSubmissionRequested(connectionId, state.Document, d);
        state.Document.NavigationRequested += (s,d) =>
            OnNavigationRequested(connectionId,state.Document, d);
        state.Document.AttachmentPathRequested += (s,d) =>
            OnAttachmentPathRequested(connectionId,state.Document,d);
        state.Document.AttachmentOpenedRequested+=(s,d) =>
            OnOpenAttachmentRequested(connectionId,state.Document,d);
    }

    /// <summary>
    /// Runs when the document reports it opened. It stores the first content snapshot, which
    /// OnDocumentUpdated later compares changes against. It then sends the client the title, page
    /// and field counts, history state id and document type.
    /// </summary>
    public void OnDocumentOpened(string connectionId, INativeXfaAPI api, ref DocumentContent lastContent)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Document opened");
        // The state is gone when the connection ended during the open; then, as with no timer,
        // every timing logs as 0.
        _connectionStates.TryGetValue(connectionId, out var state);
        long elapsedTime = state?.PerfTimer?.ElapsedMilliseconds ?? 0;
        Serilog.Log.Information("api.GetContent: {ElapsedMilliseconds} ms", elapsedTime);
        lastContent = api.GetContent();
        // Time spent in GetContent alone: a timer at 400 ms before the call and 650 ms after it
        // gives 250 ms.
        long getContentTime = (state?.PerfTimer?.ElapsedMilliseconds ?? 0) - elapsedTime;
        Serilog.Log.Information("api.GetContent: {ElapsedMilliseconds} ms", getContentTime);

        var message = new DocumentInfoMessage()
        {
            Title = api.GetFileName(),
            TotalPages = api.GetNumPages(),
            TotalFields = api.GetNumFields(),
            StateId = api.GetHistory().GetStateId(),
            docType = api.GetDocumentType()
        };
        // The send is started and not awaited, so the handler returns before the client gets the
        // message; every handler here sends the same way.
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveInfo", message);
        Serilog.Log.Information("Sent document to client: {ElapsedMilliseconds} ms", state?.PerfTimer?.ElapsedMilliseconds ?? 0);
    }

    /// <summary>
    /// Reached from the document's failure event and also directly from OpenDocument when the
    /// uploaded text is not valid Base64. It asks the document to show an error message and also
    /// tells the client the open failed.
    /// </summary>
    public void OnDocumentFailedToOpen(string connectionId, INativeXfaAPI api)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Error("Document failed to open");
        api.ShowMessage("The file cannot be opened.", "Error", MessageType.Error);
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveFailedToOpen");
    }

    /// <summary>
    /// Needs only the connection id, not the state entry, so it still sends after Disconnect has
    /// removed the entry.
    /// </summary>
    public void OnDocumentClosed(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Document closed");
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveClosed");
    }

    /// <summary>
    /// Turns a document change into a difference message holding only pages the client has already
    /// requested. Other pages are left out, since the client gets their full content when it asks
    /// for them through OnPagesRequested.
    /// </summary>
    public void OnDocumentUpdated(string connectionId, INativeXfaAPI api, ref DocumentContent lastContent, HashSet<int> requestedPages, DocumentUpdatedEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Document updated");
        // When the content did not change, a default change object stands in, so the message still
        // carries the current undo, redo, pending and state id values.
        var lastChange = args.ContentChanged ? api.LastChange() : new();
        var pages = new List<ChangeCollections.DifferencePage>();
        // The current content is read before the loop because it supplies the replacement shape
        // lists and becomes the new snapshot.
        var content = api.GetContent();
        foreach (var page in lastChange.Pages)
        {
            // Example: with pages 0 to 2 requested and a change touching pages 1 and 5, only page
            // 1 is sent.
            if (requestedPages.Contains(page.PageIndex))
            {
                pages.Add(page);
                // When shapes were added and the old snapshot has the page, the diff is widened to
                // a full swap. Removed becomes every shape the old snapshot had on the page, and
                // Added every shape the page has now. With 3 shapes before and 4 after, the client
                // drops 3 and draws 4. If the old snapshot lacks the page, the change is sent as
                // reported.
                if (0 < page.Shapes.Added.Count && lastContent.Pages.Count > page.PageIndex)
                {
                    page.Shapes.Removed = lastContent.Pages[page.PageIndex].Shapes.Added;
                    page.Shapes.Added = content.Pages[page.PageIndex].Shapes.Added;
                }
            }
        }
        var message = new DifferenceMessage()
        {
            Pages = pages,
            HasUndo = api.GetHistory().CanUndo(),
            HasRedo = api.GetHistory().CanRedo(),
            HasPendingUpdate = api.GetHistory().HasPendingUpdate(),
            StateId = api.GetHistory().GetStateId(),
            TotalPages = api.GetNumPages(),
        };
        // Assigned only after the loop, because the loop still reads the previous snapshot.
        // Through the ref, this updates the state that later events read.
        lastContent = content;
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveUpdated", message);
    }

    /// <summary>
    /// Sends fetched document bytes as a data URL, labelled as PDF whatever the event name; the
    /// event name is passed along unchanged beside it.
    /// </summary>
    public void OnDocumentFetched(string connectionId, INativeXfaAPI api, DocumentFetchedEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Document fetched");

        var base64Doc = System.Convert.ToBase64String(args.Data);
        var message = new FetchMessage()
        {
            Event = args.EventName,
            Data = "data:application/pdf;base64," + base64Doc
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveFetched", message);
    }

    /// <summary>
    /// Forwards the box's type, title, description and button labels. The client's choice is handed
    /// back to the document by MessageBoxResult.
    /// </summary>
    public void OnMessageBoxShow(string connectionId, INativeXfaAPI api, MessageBoxEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Message box shown");
        var message = new MessageBoxMessage()
        {
            Type = args.Type,
            Title = args.Title,
            Description = args.Description,
            Buttons = args.ButtonLabels
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveMessageBoxShow", message);
    }

    /// <summary>
    /// Records the requested range and sends its content. The range is inclusive: first page 3 with
    /// 4 pages marks pages 3 to 6. The message is built before the range is recorded. The indices
    /// are recorded even when they run past the last page or the message is null, so later updates
    /// to those pages are still forwarded.
    /// </summary>
    public void OnPagesRequested(string connectionId, INativeXfaAPI api, HashSet<int> requestedPages, DocumentPagesRequestedEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var lastPage = args.FirstPage + args.NumPages - 1;
        var message = GenerateContentMessage(api, args.FirstPage, args.NumPages);

        for (int i = args.FirstPage; i <= lastPage; ++i)
        {
            requestedPages.Add(i);
        }

        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceivePagesRequested", message);
        // The lookup only feeds the timing; a missing entry or timer logs 0.
        Serilog.Log.Information("Pages {FirstPage}-{LastPage} requested. {ElapsedMilliseconds} ms", args.FirstPage, lastPage, _connectionStates.TryGetValue(connectionId, out var state) ? state.PerfTimer?.ElapsedMilliseconds ?? 0 : 0);
    }

    public void OnSignaturesListed(string connectionId, INativeXfaAPI api, SignaturesListArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("{Count} signatures listed", args.Signatures.Count);

        var message = new SignatureListMessage()
        {
            Signatures = args.Signatures
        };

        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSignaturesListed", message);
    }

    /// <summary>
    /// Wraps submitted data as a data URL whose media type follows the format. For example, Xdp
    /// gives data:application/vnd.adobe.xdp+xml;base64, followed by the encoded bytes. Any format
    /// not listed falls back to text/plain. The address and format are sent alongside.
    /// </summary>
    public void OnEmailSubmissionRequested(string connectionId, INativeXfaAPI api, SubmissionByEmailEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Email submission requested");
        var base64Doc = System.Convert.ToBase64String(args.Data);
        var dataProt = args.Format switch
        {
            DocumentSubmission.DataFormat.Xml => "data:application/xml;base64,",
            DocumentSubmission.DataFormat.Xdp => "data:application/vnd.adobe.xdp+xml;base64,",
            DocumentSubmission.DataFormat.Pdf => "data:application/pdf;base64,",
            DocumentSubmission.DataFormat.UrlEncoded => "data:application/x-www-form-urlencoded;base64,",
            _ => "data:text/plain;base64,"
        };
        var message = new EmailSubmissionMessage()
        {
            Address = args.Address,
            Format = args.Format,
            Data = dataProt + base64Doc
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveEmailSubmission", message);
    }

    public void OnNavigationRequested(string connectionId, INativeXfaAPI api, DocumentNavigationEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Navigation requested");
        var message = new NavigationMessage()
        {   NavigationParameters = args.NavigationParameters
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveNavigation", message);
    }
    
     /// <summary>
     /// Asks the client for an attachment path and always sends an empty file name. The client's
     /// answer is handed to the document by AttachmentResult.
     /// </summary>
     public void OnAttachmentPathRequested(string connectionId, INativeXfaAPI api, AddAttachmentEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Add Attachment requested");
        var message = new AttachmentMessage()
        {   Filename = ""
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveAttachment", message);
    }
    
    /// <summary>
    /// Forwards the document's request to open an attachment, with its authorization flag and
    /// launch type. The client's yes or no is handed back by OpenAttachmentResult.
    /// </summary>
    public void OnOpenAttachmentRequested(string connectionId, INativeXfaAPI api, OpenAttachmentEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Serilog.Log.Information("Open Attachment requested");
        var message = new OpenAttachmentMessage()
        {   Filename = args.filename,
            AllowAuthorization = args.allowAuthorization,
            LaunchType = args.launchType
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveOpenAttachment", message);
    }

    /// <summary>
    /// The lookup runs on the caller's thread and throws there for an unknown id. The close itself
    /// runs later on the thread pool under the document lock, so it waits for any command currently
    /// holding the lock.
    /// </summary>
    public void CloseDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.Close();
            }
        });
    }
    public void Disconnect(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        // The document is closed as CloseDocument closes it, before the state entry is dropped.
        CloseDocument(connectionId);
        // Removal does not wait for the queued close. That task keeps its own reference to the
        // state, so the close still happens. After this, timing lookups in handlers find nothing
        // and log 0, and HasOpenDocs stops counting the connection.
        _connectionStates.Remove(connectionId);
    }

    /// <summary>
    /// Opens uploaded file text for the connection in the background. The stopwatch is stored on
    /// the state before the task starts, so the timing logs here, in OnDocumentOpened and in
    /// OnPagesRequested read the same timer.
    /// </summary>
    public void OpenDocument(string connectionId, string fileStream, Stopwatch? perfTimer = null)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        state.PerfTimer = perfTimer;
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                // Only the exact PDF data URL prefix is removed. Any other prefix is left in and
                // reaches the Base64 decoder, and what it refuses fails to open.
                byte[] fileBytes;
                try
                {
                    // Replace removes the prefix wherever it occurs in the string, not only at its
                    // start.
                    fileBytes = System.Convert.FromBase64String(fileStream.Replace("data:application/pdf;base64,", ""));
                }
                catch (FormatException)
                {
                    // The failure is reported the same way as the document's own open failure, and
                    // the using block still releases the lock on this early return.
                    OnDocumentFailedToOpen(connectionId, state.Document);
                    return;
                }
                long elapsedTime = state.PerfTimer?.ElapsedMilliseconds ?? 0;
                state.Document.Open(fileBytes);
                // Open time alone: 120 ms on the timer before and 900 ms after gives 780 ms. The
                // next log gives the timer's total.
                long openTime = (state.PerfTimer?.ElapsedMilliseconds ?? 0) - elapsedTime;
                Serilog.Log.Information("Document.Open: {ElapsedMilliseconds} ms", openTime);
                Serilog.Log.Information("Document.Open total time: {ElapsedMilliseconds} ms", state.PerfTimer?.ElapsedMilliseconds ?? 0);
            }
        });
    }

    /// <summary>
    /// Asks the document for its data under the lock. A flattened copy is fetched under the event
    /// name flatten, a plain one under saveas.
    /// </summary>
    public void SaveAsDocument(string connectionId, bool flatten)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                string eventName = flatten ? "flatten" : "saveas";
                state.Document.Fetch(eventName, flatten);
            }
        });
    }

    /// <summary>
    /// The widget property is built on the caller's thread and captured by the task, which applies
    /// it under the document lock.
    /// </summary>
    public void UpdateDocument(string connectionId, string name, string value, bool isPending, XfaWidgetEvent eventType)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var prop = new XfaWidgetProperty()
        {
            Name = name,
            Value = value,
            Event = eventType,
            IsPending = isPending
        };
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.UpdateWidgets(prop);
            }
        });
    }

    /// <summary>
    /// Fetches unflattened data under the event name email.
    /// </summary>
    public void EmailDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.Fetch("email", false);
            }
        });
    }

    /// <summary>
    /// Fetches unflattened data under the event name saveonexit.
    /// </summary>
    public void SaveOnExitDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.Fetch("saveonexit", false);
            }
        });
    }

    public void SaveDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.Fetch("save", false);
            }
        });
    }

    /// <summary>
    /// Undo runs on the document history under the lock. The resulting CanUndo and CanRedo values
    /// reach the client in OnDocumentUpdated's message.
    /// </summary>
    public void UndoDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.GetHistory().Undo();
            }
        });
    }

    public void RedoDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.GetHistory().Redo();
            }
        });
    }

    public void ResetDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.Reset();
            }
        });
    }

    /// <summary>
    /// Hands the client's button choice back to the document. Unlike most commands, this method and
    /// the two result methods below call the document without taking its lock.
    /// </summary>
    public void MessageBoxResult(string connectionId, string result)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            state.Document.OnMessageBoxResultReceived(result);
        });
    }
    
    public void AttachmentResult(string connectionId, string result)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            state.Document.OnAttachmentPathReceived(result);
        });
    }
    
    public void OpenAttachmentResult(string connectionId, bool isOpen)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            state.Document.OnOpenAttachmentReceived(isOpen);
        });
    }

    /// <summary>
    /// Passes the range to the document under its lock. The content and the record of requested
    /// pages are handled in OnPagesRequested, not here.
    /// </summary>
    public void GetDocumentPages(string connectionId, int firstPage, int numPages)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.RequestPages(firstPage, numPages);
            }
        });
    }

    /// <summary>
    /// True while any connection has a state entry, from NewDocument until Disconnect, whether or
    /// not its document opened.
    /// </summary>
    public bool HasOpenDocs()
    {
        return 0 < _connectionStates.Count;
    }

    /// <summary>
    /// Collects the content of pages from firstPage up to, but not including, firstPage + numPages,
    /// cut off at the document's page count. For example, first page 3, 4 pages and 5 pages in
    /// total give pages 3 and 4. numPages is also the list's initial capacity, so a negative count
    /// throws.
    /// </summary>
    private static ContentMessage? GenerateContentMessage(INativeXfaAPI api, int firstPage, int numPages)
    {
        var message = new ContentMessage() { Pages = new(numPages) };
        var content = api.GetContent();
        var lastPage = Math.Min(firstPage + numPages, api.GetNumPages());
        for (int i = firstPage; i < lastPage; ++i)
        {
            // The content list must hold page i at position i with a matching PageIndex. Any gap
            // or mismatch drops the whole message and returns null instead of a partial one.
            if (content.Pages.Count <= i || content.Pages[i].PageIndex != i)
            {
                Serilog.Log.Error("Page {PageIndex} not found in content.", i);
                return null;
            }
            message.Pages.Add(content.Pages[i]);
        }
        return message;
    }

    /// <summary>
    /// The lookup throws here for an unknown connection; the deletion by page and id runs later
    /// under the document lock.
    /// </summary>
    public void DeleteAnnotation(string connectionId, int page, string id)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.DeleteAnnotation(page, id);
            }
        });
    }

    /// <summary>
    /// Looks up the state and queues the update under the document lock like the other annotation
    /// commands, but pushes no log context properties.
    /// </summary>
    public void UpdateAnnotation(string connectionId, int page, BaseAnnotation annotation)
    {
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.UpdateAnnotation(page, annotation);
            }
        });
    }

    /// <summary>
    /// Checks the annotation types before touching the connection state, so a wrong type returns
    /// after logging, without queuing anything or telling the client. The markup must be a
    /// MarkupAnnotation. The popup may be null, and then null is passed on, but if given it must be
    /// a PopupAnnotation.
    /// </summary>
    public void AddMarkup(string connectionId, int page, BaseAnnotation markup, BaseAnnotation popup)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var proc = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var asMarkup = markup as MarkupAnnotation;
        if (asMarkup == null)
        {
            Serilog.Log.Error("The provided annotation is not a markup.");
            return;
        }
        var asPopup = popup as PopupAnnotation;
        // Testing popup rather than asPopup lets a null popup through while still rejecting one of
        // another type.
        if (popup != null && asPopup == null)
        {
            Serilog.Log.Error("The provided annotation is not a popup.");
            return;
        }
        ConnectionState state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            using (var _ = state.Document.GetLock())
            {
                state.Document.AddMarkup(page, asMarkup, asPopup);
            }
        });
    }
}
