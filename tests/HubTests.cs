/*
 * Tests the hub's form jobs: opening, listing widgets, failed opens, updates with undo, redo and
 * reset, pending updates, the save variants with flattening, and closing. Each test connects its
 * own Viewer to the shared service, sends hub methods by name and reads the replies by message
 * name. Pdf decodes the data URL of a ReceiveFetched message into a PdfSharp document. Fields maps
 * the AcroForm's fields by /T, so saves are checked on the written PDF itself. AnnotationTests
 * reuses Pdf for its saved annotations.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// The viewer's jobs, driven through the running service's hub.
/// </summary>
[Collection("service")]
public class HubTests
{
    private readonly Service service;

    public HubTests(Service service)
    {
        this.service = service;
    }

    /// <summary>
    /// Widgets can share a name, as the two radio buttons do, so index picks among them in list
    /// order.
    /// </summary>
    private static JToken Widget(JToken widgets, string name, int index = 0)
        => widgets.Where(w => (string)w["name"] == name).ElementAt(index);

    [Fact]
    public async Task OpenDocument_SendsInfo_AndGetDocumentPages_SendsEveryKindOfWidget()
    {
        await using var viewer = await Viewer.Connect(service);
        // The PDF is sent as a base64 data URL, the same form in which saved PDFs come back.
        await viewer.Send("OpenDocument", "data:application/pdf;base64," + Convert.ToBase64String(TestPdf.Form()));
        var info = viewer.Next("ReceiveInfo");
        Assert.Equal(1, (int)info["totalPages"]);
        Assert.Equal(8, (int)info["totalFields"]);
        Assert.Equal("AcroForm", (string)info["docType"]);

        await viewer.Send("GetDocumentPages", 0, 1);
        var page = viewer.Next("ReceivePagesRequested")["pages"][0];
        // Sizes are in PDF points, and 595 by 842 is an A4 page.
        Assert.Equal((595, 842), ((int)page["width"], (int)page["height"]));
        var widgets = page["widgets"]["added"];
        var text = Widget(widgets, "text");
        Assert.Equal(("text", "hello", "A text", 20), ((string)text["type"], (string)text["value"], (string)text["tooltip"], (int)text["maxCharacters"]));
        Assert.Equal((72f, 82f, 200f, 20f), ((float)text["position"]["x"], (float)text["position"]["y"], (float)text["dimensions"]["width"], (float)text["dimensions"]["height"]));
        Assert.Equal(("center", 10.0, "Helvetica"), ((string)text["visuals"]["textAlignment"], (double)text["visuals"]["fontSize"], (string)text["visuals"]["fontFamily"]));
        Assert.Equal("password", (string)Widget(widgets, "password")["type"]);
        Assert.Equal(("checkbox", false, "cross"), ((string)Widget(widgets, "check")["type"], (bool)Widget(widgets, "check")["checked"], (string)Widget(widgets, "check")["visuals"]["checkStyle"]));
        // Both radio widgets belong to the field "radio". Only the one whose value is "a" is
        // checked.
        Assert.Equal(("a", true, "b", false), ((string)Widget(widgets, "radio")["value"], (bool)Widget(widgets, "radio")["checked"], (string)Widget(widgets, "radio", 1)["value"], (bool)Widget(widgets, "radio", 1)["checked"]));
        var combo = Widget(widgets, "combo");
        // The choices hold the shown labels, while value and uniqueNames use the export names.
        Assert.Equal(("dropDown", "a", "Alpha,Beta", "a,b"), ((string)combo["type"], (string)combo["value"], string.Join(",", combo["choices"]), string.Join(",", combo["uniqueNames"])));
        var list = Widget(widgets, "list");
        // A list box can hold several selections, so its value is an array.
        Assert.Equal(("listBox", "x,y,z", "x,z"), ((string)list["type"], string.Join(",", list["choices"]), string.Join(",", list["value"])));
        Assert.Equal(("pushButton", "Go"), ((string)Widget(widgets, "button")["type"], (string)Widget(widgets, "button")["value"]));
        Assert.False((bool)Widget(widgets, "signature")["signatureData"]["signed"]);
    }

    [Fact]
    public async Task OpenDocument_OfBytesThatAreNoPdf_OrOfNoBase64_ShowsAMessage_ThenFails()
    {
        await using var viewer = await Viewer.Connect(service);
        // Two inputs take the same failure path: valid base64 of three bytes that are no PDF, and
        // text that is no base64 at all.
        foreach (var data in new[] { Convert.ToBase64String(new byte[] { 1, 2, 3 }), "not base64" })
        {
            await viewer.Send("OpenDocument", "data:application/pdf;base64," + data);
            var message = viewer.Next("ReceiveMessageBoxShow");
            Assert.Equal(("The file cannot be opened.", "Error", "Ok"), ((string)message["description"], (string)message["type"], string.Join(",", message["buttons"])));
            // The message box is answered first, and ReceiveFailedToOpen is expected to follow
            // that answer.
            await viewer.Send("MessageBoxResult", "Ok");
            viewer.Next("ReceiveFailedToOpen");
        }
    }

    [Fact]
    public async Task UpdateDocument_SendsTheUpdatedWidget_AndUndoRedoResetSendItsValues()
    {
        await using var viewer = await Viewer.Connect(service);
        var stateId = (int)(await viewer.Open(TestPdf.Form()))["stateId"];

        await viewer.Send("UpdateDocument", "combo", "b", false, "update");
        var updated = viewer.Next("ReceiveUpdated");
        Assert.Equal("b", (string)updated["pages"][0]["widgets"]["updated"].Single()["value"]);
        Assert.True((bool)updated["hasUndo"]);
        // Each edit gives the document a new stateId.
        Assert.NotEqual(stateId, (int)updated["stateId"]);

        await viewer.Send("UndoDocument");
        updated = viewer.Next("ReceiveUpdated");
        // After undo the value is "a" again, there is nothing left to undo, and redo becomes
        // possible.
        Assert.Equal(("a", false, true), ((string)updated["pages"][0]["widgets"]["updated"].Single()["value"], (bool)updated["hasUndo"], (bool)updated["hasRedo"]));

        await viewer.Send("RedoDocument");
        Assert.Equal("b", (string)viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"].Single()["value"]);

        await viewer.Send("ResetDocument");
        updated = viewer.Next("ReceiveUpdated");
        // Reset restores "a" but can itself be undone, and it clears redo.
        Assert.Equal(("a", true, false), ((string)updated["pages"][0]["widgets"]["updated"].Single()["value"], (bool)updated["hasUndo"], (bool)updated["hasRedo"]));
    }

    [Fact]
    public async Task UpdateDocument_Pending_IsHeld_UntilTheNextEdit()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());

        // A pending edit is held: the reply marks it as pending and lists no pages.
        await viewer.Send("UpdateDocument", "text", "typing", true, "update");
        var updated = viewer.Next("ReceiveUpdated");
        Assert.True((bool)updated["hasPendingUpdate"]);
        Assert.Empty(updated["pages"]);

        // The next edit that is not pending first sends the held text change as its own
        // ReceiveUpdated, then the check change.
        await viewer.Send("UpdateDocument", "check", "true", false, "update");
        var text = viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"].Single();
        Assert.Equal(("text", "typing"), ((string)text["name"], (string)text["value"]));
        var check = viewer.Next("ReceiveUpdated");
        Assert.True((bool)check["pages"][0]["widgets"]["updated"].Single()["checked"]);
        Assert.False((bool)check["hasPendingUpdate"]);
    }

    [Theory]
    [InlineData("SaveDocument", "save")]
    [InlineData("SaveOnExitDocument", "saveonexit")]
    [InlineData("EmailDocument", "email")]
    public async Task Saving_FetchesAPdfWhoseFieldsHoldTheEditedValues(string method, string eventName)
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        await viewer.Send("UpdateDocument", "text", "saved", false, "update");
        viewer.Next("ReceiveUpdated");
        await viewer.Send("UpdateDocument", "radio", "b", false, "update");
        viewer.Next("ReceiveUpdated");
        await viewer.Send("UpdateDocument", "check", "true", false, "update");
        viewer.Next("ReceiveUpdated");

        await viewer.Send(method);
        var fetched = viewer.Next("ReceiveFetched");
        Assert.Equal(eventName, (string)fetched["event"]);
        var fields = Fields(fetched);
        Assert.Equal("saved", fields["text"].Elements.GetString("/V"));
        // The radio value is written as the name /b. The check box gets /Yes both as its value and
        // as its appearance state.
        Assert.Equal("/b", fields["radio"].Elements.GetName("/V"));
        Assert.Equal(("/Yes", "/Yes"), (fields["check"].Elements.GetName("/V"), fields["check"].Elements.GetName("/AS")));
        // NeedAppearances asks the reader to redraw the edited fields from their values.
        Assert.True(Pdf(fetched).AcroForm.Elements.GetBoolean("/NeedAppearances"));
    }

    [Fact]
    public async Task SaveAsDocument_Flatten_DrawsTheValues_AndLeavesNoFields_ThenEditingGoesOn()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        await viewer.Send("UpdateDocument", "text", "edited", false, "update");
        viewer.Next("ReceiveUpdated");
        await viewer.Send("SaveAsDocument", false);
        var saved = viewer.Next("ReceiveFetched");
        // Without flattening, all 8 fields stay in the saved file.
        Assert.Equal(("saveas", 8), ((string)saved["event"], Fields(saved).Count));

        // Flattening leaves no AcroForm and an empty /Annots. The values are drawn into the page
        // content as text operators, which are read back by decoding each unfiltered stream as
        // Latin1.
        await viewer.Send("SaveAsDocument", true);
        var flattened = viewer.Next("ReceiveFetched");
        Assert.Equal("flatten", (string)flattened["event"]);
        var page = Pdf(flattened).Pages[0];
        Assert.Null(Pdf(flattened).Internals.Catalog.Elements["/AcroForm"]);
        Assert.Empty(page.Elements.GetArray("/Annots").Elements);
        string content = string.Concat(page.Contents.Elements.Select(c => System.Text.Encoding.Latin1.GetString(((PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)c).Value).Stream.UnfilteredValue)));
        Assert.Contains("(edited) Tj", content);
        Assert.Contains("(Alpha) Tj", content);
        Assert.Contains("(Go) Tj", content);
        Assert.Contains("(X) Tj", content);

        // Editing still works after the flattened save, so the session keeps a document with live
        // fields.
        await viewer.Send("UpdateDocument", "text", "after", false, "update");
        Assert.Equal("after", (string)viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"].Single()["value"]);
    }

    [Fact]
    public async Task CloseDocument_SendsClosed()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        await viewer.Send("CloseDocument");
        viewer.Next("ReceiveClosed");
    }

    /// <summary>
    /// The PDF a ReceiveFetched message carries.
    /// </summary>
    internal static PdfDocument Pdf(JToken fetched)
    {
        string data = (string)fetched["data"];
        Assert.StartsWith("data:application/pdf;base64,", data);
        // 28 is the length of "data:application/pdf;base64,". Import mode opens the document for
        // reading its objects.
        return PdfReader.Open(new MemoryStream(Convert.FromBase64String(data.Substring(28))), PdfDocumentOpenMode.Import);
    }

    /// <summary>
    /// Keys are the /T names, so each name must belong to a single field dictionary, or
    /// ToDictionary throws.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, PdfDictionary> Fields(JToken fetched)
        => Pdf(fetched).AcroForm.Elements.GetArray("/Fields").Elements.Select(f => (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)f).Value)
            .ToDictionary(f => f.Elements.GetString("/T"));
}
