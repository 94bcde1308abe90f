/*
 * Drives XFA forms end to end through the SignalR hub: each test connects a Viewer to the shared
 * Service, opens a generated PDF, sends hub methods such as UpdateDocument, SaveDocument or
 * MessageBoxResult, and asserts on the messages that follow, in the order they arrive. Fields are
 * addressed by full paths built from Prefix, the field name and "[0]". Button scripts run on a
 * click event, and when a script needs the viewer, as with a message box or an attachment choice,
 * the test answers with the matching result call so the script can go on. Because Next checks the
 * name of the very next message, an unexpected extra message fails the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// XFA forms through the hub: field kinds, scripts, attachments, submission and the static form.
/// </summary>
[Collection("service")]
public class XfaTests
{
    /// <summary>
    /// Path of the page subform; Click and Update append the field name and "[0]".
    /// </summary>
    private const string Prefix = "form1[0].page1[0].";
    private readonly Service service;

    public XfaTests(Service service)
    {
        this.service = service;
    }

    private static Task Click(Viewer viewer, string button) => viewer.Send("UpdateDocument", Prefix + button + "[0]", "", false, "click");

    /// <summary>
    /// Waits for the update's ReceiveUpdated and returns the one widget it lists as updated; Single
    /// fails if the update touched more than one widget.
    /// </summary>
    private static async Task<JToken> Update(Viewer viewer, string field, string value)
    {
        await viewer.Send("UpdateDocument", Prefix + field + "[0]", value, false, "update");
        return viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"].Single();
    }

    [Fact]
    public async Task GetDocumentPages_ShowsEachXfaFieldKind_AndUpdateDocumentSetsEach()
    {
        await using var viewer = await Viewer.Connect(service);
        Assert.Equal("XfaForm", (string)(await viewer.Open(TestPdf.XfaForm()))["docType"]);
        // The range strips Prefix and the trailing "[0]": "form1[0].page1[0].name[0]" becomes
        // "name".
        var widgets = viewer.FirstPage["widgets"]["added"].ToDictionary(w => ((string)w["name"])[Prefix.Length..^3]);
        Assert.Equal(("text", "Ann", "off"), ((string)widgets["name"]["type"], (string)widgets["name"]["value"], (string)widgets["name"]["visuals"]["hScrollPolicy"]));
        Assert.Equal(("numeric", "password", "image", "pushButton"), ((string)widgets["amount"]["type"], (string)widgets["secret"]["type"], (string)widgets["photo"]["type"], (string)widgets["ask"]["type"]));
        Assert.Equal(("dateTime", "date{YYYY-MM-DD}", "date"), ((string)widgets["when"]["type"], (string)widgets["when"]["pattern"], (string)widgets["when"]["format"]));
        Assert.Equal(("barcode", "code128", "above"), ((string)widgets["code"]["type"], (string)widgets["code"]["barcodeType"], (string)widgets["code"]["textLocation"]));

        // No ReceiveUpdated is awaited here: the next Next must already belong to the 12.5 update,
        // so the refused text must not change the field's value.
        await viewer.Send("UpdateDocument", Prefix + "amount[0]", "not a number", false, "update");
        Assert.Equal("12.5", (string)(await Update(viewer, "amount", "12.5"))["value"]);
        Assert.Equal("2026-12-14", (string)(await Update(viewer, "when", "2026-12-14"))["value"]);
        Assert.Equal("ABC-1", (string)(await Update(viewer, "code", "ABC-1"))["value"]);
        var picture = "data:image/png;base64," + Convert.ToBase64String(TestPdf.Picture(3, 2, SkiaSharp.SKEncodedImageFormat.Png));
        string imageData = (string)(await Update(viewer, "photo", picture))["imageData"];
        Assert.StartsWith("data:image/png;base64,", imageData);
        // Substring(22) skips the 22 characters of "data:image/png;base64,"; the returned image
        // must decode back to the 3 by 2 picture with red at (1, 1).
        var image = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(imageData.Substring(22)));
        Assert.Equal((3, 2, (uint)SkiaSharp.SKColors.Red), (image.Width, image.Height, (uint)image.GetPixel(1, 1)));
    }

    [Fact]
    public async Task AClickScript_AsksTheViewer_AndGoesOnWithTheAnswer()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.XfaForm());
        // The script stops at its message box; only after the Yes answer does it go on and ask for
        // the page-down navigation.
        await Click(viewer, "ask");
        var question = viewer.Next("ReceiveMessageBoxShow");
        Assert.Equal(("Go on?", "Ask", "Question", "Yes,No"), ((string)question["description"], (string)question["title"], (string)question["type"], string.Join(",", question["buttons"])));
        await viewer.Send("MessageBoxResult", "Yes");
        Assert.Equal("pageDown", (string)viewer.Next("ReceiveNavigation")["navigationParameters"]["navigationType"]);
    }

    [Fact]
    public async Task AScriptsSetFocus_NavigatesToAnExistingField_AndNotToAMissingOne()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.XfaForm());
        await Click(viewer, "focus");
        var focus = viewer.Next("ReceiveNavigation")["navigationParameters"];
        Assert.Equal(("setFocus", Prefix + "name[0]", 0), ((string)focus["navigationType"], (string)focus["destination"], (int)focus["pageNumber"]));
        // Update reads the next message as ReceiveUpdated, so any second navigation queued by the
        // script would fail here.
        Assert.Equal("Bob", (string)(await Update(viewer, "name", "Bob"))["value"]);
    }

    [Fact]
    public async Task ImportDataObject_EmbedsTheChosenFile_AndExportDataObjectOpensACopy()
    {
        // A unique name keeps runs from clashing in the shared attachments folder, and the file is
        // deleted at the end.
        var path = "attachment-" + Guid.NewGuid() + ".txt";
        Directory.CreateDirectory("attachments");
        File.WriteAllText(Path.Combine("attachments", path), "attached bytes");
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.XfaForm());
        await Click(viewer, "attach");
        // The script first asks the viewer to choose a file; the answer below names it relative to
        // the working folder.
        viewer.Next("ReceiveAttachment");
        // The viewer may give a path with backslashes.
        await viewer.Send("AttachmentResult", "attachments\\" + path);

        await Click(viewer, "open");
        var open = viewer.Next("ReceiveOpenAttachment");
        // The exported copy lands in the temporary folder under the same file name, and must hold
        // the bytes that were attached.
        Assert.Equal((Path.Combine(Path.GetTempPath(), path), 2), ((string)open["filename"], (int)open["launchType"]));
        Assert.Equal("attached bytes", File.ReadAllText((string)open["filename"]));
        await viewer.Send("OpenAttachmentResult", true);
        File.Delete(Path.Combine("attachments", path));
    }

    [Fact]
    public async Task FieldValues_ComeFromTheDatasets_AndASaveWritesThemBack_KeepingUnboundNodes()
    {
        // Two fields share the name when, and the data has an extra node bound to no field, so the
        // save must keep it and write back each when by position.
        var template = "<template xmlns='http://www.xfa.org/schema/xfa-template/3.3/'><subform name='form1'><subform name='page1'><field name='pin'><ui><passwordEdit/></ui></field>"
            + "<field name='when'><ui><dateTimeEdit/></ui><value><date/></value></field><field name='when'><ui><dateTimeEdit/></ui><value><date/></value></field></subform></subform></template>";
        var datasets = "<xfa:datasets xmlns:xfa='http://www.xfa.org/schema/xfa-data/1.0/'><xfa:data><form1><page1><pin>secret</pin><when>2026-12-01</when><when>2026-12-02</when><extra>kept</extra></page1></form1></xfa:data></xfa:datasets>";
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Xfa(template, datasets, (Prefix + "pin[0]", "/Tx"), (Prefix + "when[0]", "/Tx"), (Prefix + "when[1]", "/Tx")));
        // Values arrive in field order, each taken from the matching data node.
        Assert.Equal(new[] { "secret", "2026-12-01", "2026-12-02" }, viewer.FirstPage["widgets"]["added"].Select(w => (string)w["value"]));

        await viewer.Send("UpdateDocument", Prefix + "when[1]", "2026-12-24", false, "update");
        viewer.Next("ReceiveUpdated");
        await viewer.Send("SaveDocument");
        // The XFA array holds name and stream pairs; the assertion expects element 3, the second
        // stream, to hold the data packet with the saved values.
        var xfa = HubTests.Pdf(viewer.Next("ReceiveFetched")).AcroForm.Elements.GetArray("/XFA");
        Assert.Contains("<page1><pin>secret</pin><when>2026-12-01</when><when>2026-12-24</when><extra>kept</extra></page1>",
            Encoding.UTF8.GetString(((PdfSharp.Pdf.PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)xfa.Elements[3]).Value).Stream.UnfilteredValue));
    }

    [Fact]
    public async Task ASubmitToAMailAddress_SendsTheDataInItsFormat_AndAnotherTargetIsAnError()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.XfaForm());
        // Reads the next submission, checks its address and format, checks the data URL's MIME
        // type, and decodes the base64 after the first comma.
        string Submitted(string format, string mime)
        {
            var submission = viewer.Next("ReceiveEmailSubmission");
            Assert.Equal(("a@example.org", format), ((string)submission["address"], (string)submission["format"]));
            var data = (string)submission["data"];
            Assert.StartsWith("data:" + mime + ";base64,", data);
            return Encoding.UTF8.GetString(Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1)));
        }
        await Click(viewer, "xml");
        Assert.Matches("^<\\?xml.*\\?>\\s*<form1>\\s*<page1>\\s*<name>Ann</name>", Submitted("xml", "application/xml"));
        await Click(viewer, "xdp");
        var xdp = Submitted("xdp", "application/vnd.adobe.xdp+xml");
        Assert.Contains("<name>Ann</name>", xdp);
        Assert.DoesNotContain("template", xdp);
        await Click(viewer, "pdf");
        Assert.StartsWith("%PDF", Submitted("pdf", "application/pdf"));
        await Click(viewer, "urlencoded");
        Assert.Contains("name=Ann", Submitted("urlEncoded", "application/x-www-form-urlencoded"));
        await Update(viewer, "name", "A&B=C+D");
        await Click(viewer, "urlencoded");
        // Each reserved character is escaped: & becomes %26, = becomes %3D and + becomes %2B.
        Assert.Contains("name=A%26B%3DC%2BD", Submitted("urlEncoded", "application/x-www-form-urlencoded"));

        // A target that is not a mail address gets an error box, which is dismissed so no script
        // is left waiting.
        await Click(viewer, "web");
        Assert.Equal("Submission Error", (string)viewer.Next("ReceiveMessageBoxShow")["title"]);
        await viewer.Send("MessageBoxResult", "Ok");
    }

    [Fact]
    public async Task SaveAsDocument_Flatten_GivesTheStaticForm()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.XfaForm());
        await Update(viewer, "amount", "7");
        // Flattening drops the XFA packet and keeps a static form whose AcroForm field holds the
        // updated value.
        await viewer.Send("SaveAsDocument", true);
        var form = HubTests.Pdf(viewer.Next("ReceiveFetched")).Internals.Catalog.Elements.GetDictionary("/AcroForm");
        Assert.False(form.Elements.ContainsKey("/XFA"));
        Assert.Contains(form.Elements.GetArray("/Fields").Elements, f => ((PdfSharp.Pdf.PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)f).Value).Elements.GetString("/V") == "7");
    }

    [Fact]
    public async Task OpenDocument_WithAnXfaPacketThatIsNotXml_WarnsTheViewer_AndOpensAsUnknown()
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Send("OpenDocument", "data:application/pdf;base64," + Convert.ToBase64String(TestPdf.XfaForm(brokenTemplate: true)));
        // The warning comes before ReceiveInfo: opening waits for the viewer's answer.
        Assert.Equal("Warning", (string)viewer.Next("ReceiveMessageBoxShow")["type"]);
        await viewer.Send("MessageBoxResult", "Ok");
        Assert.Equal("Unknown", (string)viewer.Next("ReceiveInfo")["docType"]);
        // A signing in any connection reloads every open document, and this one would ask again.
        await viewer.Send("CloseDocument");
        viewer.Next("ReceiveClosed");
    }
}

/// <summary>
/// How template fields are joined to AcroForm fields, through XfaDocument.
/// </summary>
public class XfaJoinTests
{
    /// <summary>
    /// The unnamed subform adds no step to the path, so its two fields become item[0] and item[1]
    /// of form1; the named subform item then counts as item[2] among those namesakes.
    /// form1[0].other[0] matches no template field and comes back as a TextWidget.
    /// </summary>
    [Fact]
    public void TemplateFields_AreJoinedBySomName_ThroughUnnamedSubforms_AndByIndexAmongNamesakes()
    {
        var template = "<template xmlns='http://www.xfa.org/schema/xfa-template/3.3/'><subform name='form1'><subform>"
            + "<field name='item'><ui><numericEdit/></ui></field><field name='item'><ui><passwordEdit/></ui></field></subform>"
            + "<subform name='item'><field name='item'><ui><dateTimeEdit/></ui></field></subform></subform></template>";
        var document = new XfaDocument();
        Assert.True(document.Open(TestPdf.Xfa(template, "<xfa:datasets xmlns:xfa='http://www.xfa.org/schema/xfa-data/1.0/'/>",
            ("form1[0].item[0]", "/Tx"), ("form1[0].item[1]", "/Tx"), ("form1[0].item[2].item[0]", "/Tx"), ("form1[0].other[0]", "/Tx"))));
        var widgets = document.GetContent().Pages[0].Widgets.Added.ToDictionary(w => w.Name);
        Assert.IsType<NumericWidget>(widgets["form1[0].item[0]"]);
        Assert.IsType<PasswordWidget>(widgets["form1[0].item[1]"]);
        Assert.IsType<DateTimeWidget>(widgets["form1[0].item[2].item[0]"]);
        Assert.IsType<TextWidget>(widgets["form1[0].other[0]"]);
    }
}
