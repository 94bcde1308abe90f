/*
 * These are the plain data objects the service sends to the viewer. Each holds only settable
 * properties, and most of them mirror the fields of an event-args class in CaldaTra.
 * DifferenceMessage wraps page differences with the history's undo, redo and state-id flags, so
 * the viewer can update its controls from a single message.
 */
using System.Collections.Generic;
using CaldaTra;
using static CaldaTra.ChangeCollections;

// What the service sends to the viewer; the hub protocol writes the names in camel case.

public class DocumentInfoMessage
{
    public string Title { get; set; }
    public int TotalPages { get; set; }
    public int TotalFields { get; set; }
    public int StateId { get; set; }
    /// <summary>
    /// docType is already in lower case, so camel casing leaves its wire name as it is.
    /// </summary>
    public string docType { get; set; }
}

public class DifferenceMessage
{
    /// <summary>
    /// Only pages with some change are listed, because ChangeDetection leaves out unchanged pages.
    /// </summary>
    public IList<DifferencePage> Pages { get; set; }
    public bool HasUndo { get; set; }
    public bool HasRedo { get; set; }
    public bool HasPendingUpdate { get; set; }
    public int StateId { get; set; }
    public int TotalPages { get; set; }
}

public class FetchMessage
{
    public string Event { get; set; }
    /// <summary>
    /// Data is text here, while the fetch event carries raw bytes.
    /// </summary>
    public string Data { get; set; }
}

public class MessageBoxMessage
{
    public string Type { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public IList<string> Buttons { get; set; }
}

public class ContentMessage
{
    public List<ContentPage> Pages { get; set; }
}

public class SignatureListMessage
{
    public IList<SignatureDetails> Signatures { get; set; }
}

public class EmailSubmissionMessage
{
    public string Address { get; set; }
    public DocumentSubmission.DataFormat Format { get; set; }
    /// <summary>
    /// Data is text here, while SubmissionByEmailEventArgs holds it as bytes.
    /// </summary>
    public string Data { get; set; }
}

public class NavigationMessage
{
    public NavigationParameters NavigationParameters { get; set; }
}

public class AttachmentMessage
{
    public string Filename { get; set; }
}

public class OpenAttachmentMessage
{
    public string Filename { get; set; }
    public bool AllowAuthorization { get; set; }
    /// <summary>
    /// LaunchType stays a bare int, as it is in OpenAttachmentEventArgs.
    /// </summary>
    public int LaunchType { get; set; }
}
