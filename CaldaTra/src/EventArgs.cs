/*
 * Holds the data that document events carry. Each class derives from EventArgs. Some fix their
 * values in the constructor, while others expose setters for the raiser to fill. Several carry no
 * data at all, so the event itself is the whole message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CaldaTra
{
    /// <summary>
    /// These five classes carry nothing beyond the fact that the event happened.
    /// </summary>
    public class DocumentOpenedEventArgs : EventArgs { }

    public class DocumentFailedToOpenEventArgs : EventArgs { }

    public class DocumentClosedEventArgs : EventArgs { }

    public class AddAttachmentEventArgs : EventArgs { }

    public class DocumentSignedArgs : EventArgs { }

    public class DocumentUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// ContentChanged is fixed at construction and cannot be altered by handlers.
        /// </summary>
        public DocumentUpdatedEventArgs(bool contentChanged)
        {
            ContentChanged = contentChanged;
        }

        /// <summary>
        /// False when only the history or a pending edit moved.
        /// </summary>
        public bool ContentChanged { get; }
    }

    public class DocumentFetchedEventArgs : EventArgs
    {
        /// <summary>
        /// The name and the raw bytes are fixed at construction; FetchMessage pairs the same two
        /// values, with the data as text.
        /// </summary>
        public DocumentFetchedEventArgs(string eventName, byte[] data)
        {
            EventName = eventName;
            Data = data;
        }

        public string EventName { get; }
        public byte[] Data { get; }
    }

    public class DocumentPagesRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// The values are stored as given, with no check on negative or zero counts.
        /// </summary>
        public DocumentPagesRequestedEventArgs(int firstPage, int numPages)
        {
            FirstPage = firstPage;
            NumPages = numPages;
        }

        public int FirstPage { get; }
        public int NumPages { get; }
    }

    public class OpenAttachmentEventArgs : EventArgs
    {
        /// <summary>
        /// The three values are fixed at construction and line up with the fields of
        /// OpenAttachmentMessage.
        /// </summary>
        public OpenAttachmentEventArgs(string filename, bool allowAuthorization, int launchType)
        {
            this.filename = filename;
            this.allowAuthorization = allowAuthorization;
            this.launchType = launchType;
        }

        public string filename { get; }
        public bool allowAuthorization { get; }
        public int launchType { get; }
    }

    public class NavigationParameters
    {
        /// <summary>
        /// The explicit JSON names keep camel case whatever the serialiser's naming policy, so
        /// NavigationMessage sends them in this form.
        /// </summary>
        [JsonProperty("navigationType")]
        public NavigationType NavigationType { get; set; }

        [JsonProperty("destination")]
        public string Destination { get; set; }

        [JsonProperty("pageNumber")]
        public int PageNumber { get; set; }
    }

    public class DocumentNavigationEventArgs : EventArgs
    {
        public NavigationParameters NavigationParameters { get; set; }
    }

    public class MessageBoxEventArgs : EventArgs
    {
        public IList<string> ButtonLabels { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
    }

    public class SignaturesListArgs : EventArgs
    {
        public IList<SignatureDetails> Signatures { get; set; }
    }

    public class SubmissionByEmailEventArgs : EventArgs
    {
        public string Address { get; set; }
        public DocumentSubmission.DataFormat Format { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// The class is generic over the history's data type, so handlers get the State's id and data
    /// without a cast. Action says which history move led to this state.
    /// </summary>
    public class DocumentHistoryChangedEventArgs<T> : EventArgs
    {
        public DocumentHistoryChangedEventArgs(DocumentHistoryAction action, DocumentHistory<T>.State state)
        {
            Action = action;
            State = state;
        }

        public DocumentHistoryAction Action { get; }
        public DocumentHistory<T>.State State { get; }
    }

    public class PendingUpdateFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// Property is the finished edit; PendingUpdate.FinishUpdate clears IsPending before
        /// raising the event.
        /// </summary>
        public PendingUpdateFinishedEventArgs(XfaWidgetProperty property)
        {
            Property = property;
        }

        public XfaWidgetProperty Property { get; }
    }
}
