/*
 * Declares the jobs the hub hands on. Every method except HasOpenDocs takes the caller's
 * connection id first, so one service can keep separate state for each connection.
 */
using System.Diagnostics;
using CaldaTra;

/// <summary>
/// The jobs the hub hands on, each for the connection whose id comes first.
/// </summary>
public interface IDocumentService
{
    void NewDocument(string connectionId);
    void CloseDocument(string connectionId);
    void Disconnect(string connectionId);
    /// <summary>
    /// fileStream carries the whole document as text. The hub passes a stopwatch it has already
    /// started; other callers may leave it null.
    /// </summary>
    void OpenDocument(string connectionId, string fileStream, Stopwatch? perfTimer = null);
    void SaveAsDocument(string connectionId, bool flatten);
    void UpdateDocument(string connectionId, string name, string value, bool isPending, XfaWidgetEvent eventType);
    void EmailDocument(string connectionId);
    void SaveOnExitDocument(string connectionId);
    void SaveDocument(string connectionId);
    void UndoDocument(string connectionId);
    void RedoDocument(string connectionId);
    void ResetDocument(string connectionId);
    void MessageBoxResult(string connectionId, string result);
    void AttachmentResult(string connectionId, string result);
    void OpenAttachmentResult(string connectionId, bool isOpen);
    /// <summary>
    /// The page range is passed as given; nothing here checks that it is positive or within the
    /// document.
    /// </summary>
    void GetDocumentPages(string connectionId, int firstPage, int numPages);
    void DeleteAnnotation(string connectionId, int page, string id);
    void UpdateAnnotation(string connectionId, int page, BaseAnnotation annotation);
    void AddMarkup(string connectionId, int page, BaseAnnotation markup, BaseAnnotation popup);
    /// <summary>
    /// HasOpenDocs is the one member with no connection id, so it answers for the service as a
    /// whole.
    /// </summary>
    bool HasOpenDocs();
}
