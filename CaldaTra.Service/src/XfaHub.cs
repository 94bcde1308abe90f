/*
 * Takes calls from the viewer over SignalR and forwards each one to the document service together
 * with the caller's connection id. Connecting calls NewDocument and disconnecting calls Disconnect
 * for that id, so the service's per-connection state spans the life of the connection. The hub
 * itself keeps no state between calls.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CaldaTra;
using Microsoft.AspNetCore.SignalR;

/// <summary>
/// The viewer's connection: each connection gets its own document, and every method hands its job
/// to the document service for this connection.
/// </summary>
public class XfaHub : Hub
{
    /// <summary>
    /// SignalR creates a new hub instance for each call, so any state that must outlive a call has
    /// to live in this shared singleton.
    /// </summary>
    private readonly IDocumentService documentService;

    public XfaHub(IDocumentService documentService)
    {
        this.documentService = documentService;
    }

    /// <summary>
    /// NewDocument runs before the connect handler finishes, so the service knows the id before any
    /// hub method for it arrives.
    /// </summary>
    public override Task OnConnectedAsync()
    {
        documentService.NewDocument(Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    /// <summary>
    /// exception is null on a clean close; Disconnect is called either way.
    /// </summary>
    public override Task OnDisconnectedAsync(Exception exception)
    {
        documentService.Disconnect(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// The stopwatch starts as the call arrives, so the time the service measures includes decoding
    /// the payload.
    /// </summary>
    public void OpenDocument(string fileStream) => documentService.OpenDocument(Context.ConnectionId, fileStream, Stopwatch.StartNew());
    public void CloseDocument() => documentService.CloseDocument(Context.ConnectionId);
    public void SaveAsDocument(bool flatten) => documentService.SaveAsDocument(Context.ConnectionId, flatten);
    public void UpdateDocument(string name, string value, bool isPending, XfaWidgetEvent eventType) => documentService.UpdateDocument(Context.ConnectionId, name, value, isPending, eventType);
    public void EmailDocument() => documentService.EmailDocument(Context.ConnectionId);
    public void SaveOnExitDocument() => documentService.SaveOnExitDocument(Context.ConnectionId);
    public void SaveDocument() => documentService.SaveDocument(Context.ConnectionId);
    public void UndoDocument() => documentService.UndoDocument(Context.ConnectionId);
    public void RedoDocument() => documentService.RedoDocument(Context.ConnectionId);
    public void ResetDocument() => documentService.ResetDocument(Context.ConnectionId);
    public void MessageBoxResult(string result) => documentService.MessageBoxResult(Context.ConnectionId, result);
    public void AttachmentResult(string result) => documentService.AttachmentResult(Context.ConnectionId, result);
    public void OpenAttachmentResult(bool isOpen) => documentService.OpenAttachmentResult(Context.ConnectionId, isOpen);
    /// <summary>
    /// The arguments are passed on unchanged; the service decides what an out-of-range request
    /// means.
    /// </summary>
    public void GetDocumentPages(int firstPage, int numPages) => documentService.GetDocumentPages(Context.ConnectionId, firstPage, numPages);
    public void DeleteAnnotation(int page, string id) => documentService.DeleteAnnotation(Context.ConnectionId, page, id);
    public void UpdateAnnotation(int page, BaseAnnotation annotation) => documentService.UpdateAnnotation(Context.ConnectionId, page, annotation);
    public void AddMarkup(int page, BaseAnnotation markup, BaseAnnotation popup) => documentService.AddMarkup(Context.ConnectionId, page, markup, popup);
}
