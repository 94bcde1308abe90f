/*
 * Tests annotation handling from end to end. Most tests connect a Viewer to the shared service and
 * open the annotated test PDF. They read the first page's annotations as JSON and send AddMarkup,
 * UpdateAnnotation, DeleteAnnotation, SaveDocument or SaveAsDocument by name. Each then checks the
 * next ReceiveUpdated or ReceiveFetched message. Saved PDFs are parsed back with PdfSharp through
 * HubTests.Pdf, so the checks run against the written dictionaries. The last two tests drive
 * XfaDocument directly, without the hub, to check how added annotations and uids survive later
 * writes and an undo.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// Markups and links: shown, added, changed, deleted and saved, through the hub.
/// </summary>
[Collection("service")]
public class AnnotationTests
{
    /// <summary>
    /// The shared fixture of the "service" collection, which xUnit passes to the constructor. Each
    /// test still opens its own Viewer connection on it.
    /// </summary>
    private readonly Service service;

    public AnnotationTests(Service service)
    {
        this.service = service;
    }

    /// <summary>
    /// Opens the annotated test PDF and returns the first page's "added" list, which is where these
    /// tests read the opened annotations from.
    /// </summary>
    private static async Task<JArray> Open(Viewer viewer)
    {
        await viewer.Open(TestPdf.Annotations());
        return (JArray)viewer.FirstPage["annotations"]["added"];
    }

    /// <summary>
    /// Gives the index-th annotation of a type, in the order the list holds them. ElementAt throws
    /// when there are fewer, so a missing kind fails the test at once.
    /// </summary>
    private static JToken Of(JToken annotations, string type, int index = 0) => annotations.Where(a => (string)a["type"] == type).ElementAt(index);

    /// <summary>
    /// Compares uids as strings. Single throws on no match and on several, so every lookup also
    /// checks that the uid is unique.
    /// </summary>
    private static JToken ById(JToken annotations, JToken id) => annotations.Single(a => (string)a["uid"] == (string)id);

    [Fact]
    public async Task GetDocumentPages_ListsEachKind_WithPopupsAndRepliesJoined()
    {
        await using var viewer = await Viewer.Connect(service);
        var annotations = await Open(viewer);

        // Every other markup the tests look up by kind is expected to appear exactly once in the
        // list.
        var note = Of(annotations, "text");
        Assert.Equal(("Ann", "A note", "Review", "comment", "accepted", "review"), ((string)note["author"], (string)note["contents"], (string)note["subject"], (string)note["icon"], (string)note["reviewState"], (string)note["stateModel"]));
        Assert.Equal(("#FFFF00FF", 0.5, 50f, 42f, 60f, 40f), ((string)note["borderColor"], (double)note["opacity"], (float)note["position"]["x"], (float)note["position"]["y"], (float)note["dimensions"]["width"], (float)note["dimensions"]["height"]));
        // The note points to its popup by uid, and the popup points back through markupID.
        var popup = ById(annotations, note["popupID"]);
        Assert.Equal(("popup", true, (string)note["uid"]), ((string)popup["type"], (bool)popup["open"], (string)popup["markupID"]));
        // The reply is a separate annotation, joined to the note through replyIDs on the parent
        // and inReplyToID on the child.
        var reply = ById(annotations, note["replyIDs"].Single());
        Assert.Equal(("Agreed", (string)note["uid"]), ((string)reply["contents"], (string)reply["inReplyToID"]));

        var freeText = Of(annotations, "freeText");
        Assert.Equal((14.0, "#FF0000FF", "#0000FFFF"), ((double)freeText["fontSize"], (string)freeText["textColor"], (string)freeText["interiorColor"]));
        var line = Of(annotations, "line");
        Assert.Equal((50f, 242f, 110f, 262f, "openArrow", "circle"), ((float)line["start"]["x"], (float)line["start"]["y"], (float)line["end"]["x"], (float)line["end"]["y"], (string)line["startStyle"], (string)line["endStyle"]));
        var square = Of(annotations, "square");
        Assert.Equal(("#FF0000FF", "cloudy", 1.0), ((string)square["interiorColor"], (string)square["borderEffect"], (double)square["borderEffectIntensity"]));
        // The vertices are flattened to x,y pairs, so this string describes a triangle with three
        // points.
        Assert.Equal("50,442,110,442,80,402", string.Join(",", Of(annotations, "polygon")["vertices"].SelectMany(v => new[] { (float)v["x"], (float)v["y"] })));
        Assert.Equal("closedArrow", (string)Of(annotations, "polyline")["endStyle"]);
        Assert.Equal("highlight", (string)Of(annotations, "textMarkup")["appearance"]);
        Assert.Equal(("Approved", "approved"), ((string)Of(annotations, "stamp")["name"], (string)Of(annotations, "stamp")["appearance"]));
        // An ink markup has no kind of its own here and comes back as unknownMarkup, keeping its
        // PDF name.
        Assert.Equal("Ink", (string)Of(annotations, "unknownMarkup")["name"]);
        // Each link is formatted as "navigationType destination pageNumber". Page links carry no
        // destination, which gives the double space. The four links must appear in this order.
        Assert.Equal(new[] { "uri https://example.org/ 0", "gotoPage  1", "launch readme.txt 0", "gotoPage  1" },
            annotations.Where(a => (string)a["type"] == "link").Select(a => $"{a["navigationType"]} {a["destination"]} {a["pageNumber"]}"));
    }

    [Fact]
    public async Task GetDocumentPages_GivesAnAnnotationsAppearanceStream_AsItsCustomAppearance()
    {
        await using var viewer = await Viewer.Connect(service);
        // Open is called again on the same viewer for the circle, and the test expects the
        // reopened list to be read fresh.
        var square = Of(await Open(viewer), "square");
        // The square's appearance stream comes back as exactly one freeHand drawing. The circle,
        // checked next, has none, so its list is empty.
        Assert.Equal("freeHand", (string)square["customAppearance"].Single()["type"]);
        Assert.Empty(Of(await Open(viewer), "circle")["customAppearance"]);
    }

    /// <summary>
    /// Sets the position and a fixed 100 by 20 size on the object it is given and returns that same
    /// object, so calls can be built inline.
    /// </summary>
    private static JObject Box(JObject annotation, float x, float y)
    {
        annotation["position"] = new JObject { ["x"] = x, ["y"] = y };
        annotation["dimensions"] = new JObject { ["width"] = 100, ["height"] = 20 };
        return annotation;
    }

    [Fact]
    public async Task AddMarkup_AddsTheMarkupWithItsPopup_AsAReplyWhereAsked_AndRefusesOtherKinds()
    {
        await using var viewer = await Viewer.Connect(service);
        var note = Of(await Open(viewer), "text");
        // This popup object is reused later as the popup argument of the underline markup.
        var popup = Box(new JObject { ["type"] = "popup", ["open"] = true }, 300, 100);
        // Two refused calls come first: a popup added on its own, and a freeText whose popup
        // argument is a text note. Neither may send ReceiveUpdated, since the next one read must
        // hold the underline.
        await viewer.Send("AddMarkup", 0, popup, null);
        await viewer.Send("AddMarkup", 0, Box(new JObject { ["type"] = "freeText", ["contents"] = "No" }, 300, 300), Box(new JObject { ["type"] = "text" }, 0, 0));

        // This adds a reply to the opened note, with a popup, in a single call.
        await viewer.Send("AddMarkup", 0, Box(new JObject { ["type"] = "textMarkup", ["appearance"] = "underline", ["contents"] = "Yes", ["inReplyToID"] = note["uid"] }, 300, 200), popup);
        var annotations = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"];
        var markup = Of(annotations["added"], "textMarkup");
        var newPopup = Of(annotations["added"], "popup");
        Assert.Equal(("underline", "Yes", 300f, 200f), ((string)markup["appearance"], (string)markup["contents"], (float)markup["position"]["x"], (float)markup["position"]["y"]));
        // The new popup and the markup point at each other, and the markup keeps the note as its
        // parent.
        Assert.Equal(((string)newPopup["uid"], (string)markup["uid"], (string)note["uid"]), ((string)markup["popupID"], (string)newPopup["markupID"], (string)markup["inReplyToID"]));
        // Adding a reply changes the parent too: the note is reported under "updated" with the new
        // uid in its replyIDs.
        Assert.Contains((string)markup["uid"], ById(annotations["updated"], note["uid"])["replyIDs"].Values<string>());

        // With a null popup argument nothing else is created. Single on "added" proves that only
        // the freeText came back.
        await viewer.Send("AddMarkup", 0, Box(new JObject { ["type"] = "freeText", ["contents"] = "Free", ["fontSize"] = 9 }, 300, 300), null);
        var freeText = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["added"].Single();
        Assert.Equal(("Free", 9.0), ((string)freeText["contents"], (double)freeText["fontSize"]));
    }

    [Fact]
    public async Task UpdateAnnotation_ChangesPopupHighlightAndFreeText_UnderTheirUids_AndIgnoresBadUids()
    {
        await using var viewer = await Viewer.Connect(service);
        var annotations = await Open(viewer);
        var freeText = (JObject)Of(annotations, "freeText");
        // A non-numeric uid and a numeric one are sent, and both must be ignored.
        foreach (var badUid in new[] { "x", "123" })
        {
            // Cloning keeps freeText's own uid and font size untouched for the valid update
            // further down.
            var changed = (JObject)freeText.DeepClone();
            changed["uid"] = badUid;
            changed["fontSize"] = 30;
            await viewer.Send("UpdateAnnotation", 0, changed);
        }

        var popup = (JObject)ById(annotations, Of(annotations, "text")["popupID"]);
        popup["open"] = false;
        await viewer.Send("UpdateAnnotation", 0, popup);
        // Single proves two things: the bad-uid sends produced no ReceiveUpdated ahead of this
        // one, and the popup change touched nothing else.
        var updated = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["updated"].Single();
        Assert.Equal(((string)popup["uid"], false), ((string)updated["uid"], (bool)updated["open"]));

        var highlight = (JObject)Of(annotations, "textMarkup");
        highlight["appearance"] = "strikeOut";
        await viewer.Send("UpdateAnnotation", 0, highlight);
        updated = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["updated"].Single();
        Assert.Equal(((string)highlight["uid"], "strikeOut"), ((string)updated["uid"], (string)updated["appearance"]));

        freeText["fontSize"] = 20;
        freeText["textColor"] = "#00FF00FF";
        freeText["interiorColor"] = "#FFFFFFFF";
        await viewer.Send("UpdateAnnotation", 0, freeText);
        updated = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["updated"].Single();
        Assert.Equal(((string)freeText["uid"], 20.0, "#00FF00FF", "#FFFFFFFF"), ((string)updated["uid"], (double)updated["fontSize"], (string)updated["textColor"], (string)updated["interiorColor"]));
    }

    [Fact]
    public async Task DeleteAnnotation_RemovesAMarkupAndALink_AndIgnoresBadIds_ThenSavingKeepsTheEdits()
    {
        await using var viewer = await Viewer.Connect(service);
        var annotations = await Open(viewer);
        // Two ids that must be ignored come before the real deletes, so the next ReceiveUpdated
        // has to be the stamp's.
        await viewer.Send("DeleteAnnotation", 0, "abc");
        await viewer.Send("DeleteAnnotation", 0, "42");
        var stamp = Of(annotations, "stamp");
        await viewer.Send("DeleteAnnotation", 0, (string)stamp["uid"]);
        Assert.Equal((string)stamp["uid"], (string)viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["removed"].Single()["uid"]);
        var link = Of(annotations, "link");
        await viewer.Send("DeleteAnnotation", 0, (string)link["uid"]);
        Assert.Equal((string)link["uid"], (string)viewer.Next("ReceiveUpdated")["pages"][0]["annotations"]["removed"].Single()["uid"]);
        // The popup sits at 400,300. The ReceiveUpdated is consumed so that Saved reads the
        // ReceiveFetched of the save.
        await viewer.Send("AddMarkup", 0, Box(new JObject { ["type"] = "freeText", ["contents"] = "Saved" }, 300, 300), Box(new JObject { ["type"] = "popup" }, 400, 300));
        viewer.Next("ReceiveUpdated");

        var saved = await Saved(viewer);
        Assert.DoesNotContain(saved, a => a.Elements.GetName("/Subtype") == "/Stamp");
        // Four links were listed at open and one was deleted, which leaves three.
        Assert.Equal(3, saved.Count(a => a.Elements.GetName("/Subtype") == "/Link"));
        var freeText = saved.Single(a => a.Elements.GetString("/Contents") == "Saved");
        // A box at y 300 with height 20 ends at 320 from the top. On an 842-high page that becomes
        // 842 - 320 = 522 in PDF coordinates, which count up from the bottom.
        Assert.Equal(842 - 320.0, freeText.Elements.GetRectangle("/Rect").Y1);
        // Assert.Same checks reference identity, so the popup's /Parent must resolve to the very
        // dictionary of the freeText.
        Assert.Same(freeText, ((PdfDictionary)freeText.Elements.GetReference("/Popup").Value).Elements.GetReference("/Parent").Value);
    }

    /// <summary>
    /// The annotations of the first page of the document that SaveDocument gives.
    /// </summary>
    private static async Task<System.Collections.Generic.List<PdfDictionary>> Saved(Viewer viewer)
    {
        // Each /Annots entry is cast to PdfReference, so the test expects every annotation to be
        // written as an indirect object.
        await viewer.Send("SaveDocument");
        return HubTests.Pdf(viewer.Next("ReceiveFetched")).Pages[0].Elements.GetArray("/Annots").Elements
            .Select(a => (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)a).Value).ToList();
    }

    [Fact]
    public async Task AfterAFlattenedSave_DeleteAnnotation_RemovesItFromTheReloadedDocument_AndNothingElseChanges()
    {
        await using var viewer = await Viewer.Connect(service);
        var square = Of(await Open(viewer), "square");
        // The flattened save comes first, and its ReceiveFetched is consumed before the delete.
        await viewer.Send("SaveAsDocument", true);
        viewer.Next("ReceiveFetched");

        await viewer.Send("DeleteAnnotation", 0, (string)square["uid"]);
        var annotations = viewer.Next("ReceiveUpdated")["pages"][0]["annotations"];
        // After flattening, deleting the square still works, and it is the only change: nothing is
        // reported as added or updated.
        Assert.Equal(((string)square["uid"], 0, 0), ((string)annotations["removed"].Single()["uid"], annotations["added"].Count(), annotations["updated"].Count()));
        Assert.DoesNotContain(await Saved(viewer), a => a.Elements.GetName("/Subtype") == "/Square");
    }

    [Fact]
    public void MarkupsAddedOneAfterAnother_KeepReadingBackAsAdded_ThroughLaterWrites()
    {
        // This test drives the document object directly, so it reads the changes through
        // GetContent and LastChange instead of hub messages.
        var document = new XfaDocument();
        Assert.True(document.Open(TestPdf.Annotations()));
        document.AddMarkup(0, new TextMarkupAnnotation { Appearance = TextMarkupAnnotation.TextMarkupAnnotationTypes.Appearance.Underline, Contents = "first", Position = new Position(300, 200), Dimensions = new Dimensions(100, 20) }, null);
        document.AddMarkup(0, new FreeTextAnnotation { Contents = "plain", Position = new Position(300, 300), Dimensions = new Dimensions(100, 20) }, null);
        var added = document.GetContent().Pages[0].Annotations.Added;
        // Exactly one popup is expected among everything added so far.
        var popup = added.OfType<PopupAnnotation>().Single();

        // `with` makes a changed copy, so the popup in "added" keeps Open unchanged for the
        // comparisons below.
        document.UpdateAnnotation(0, popup with { Open = false });
        // The later write reports only the popup as updated.
        Assert.Equal(popup.UID, document.LastChange().Pages[0].Annotations.Updated.Single().UID);
        // Apart from the popup, the annotations read back must equal the earlier "added" list,
        // compared element by element and in order.
        Assert.Equal(added.Where(a => a != popup), document.GetAnnotations(0).Where(a => a.UID != popup.UID));
    }

    [Fact]
    public void AnAnnotationReCreatedUnderANewObject_KeepsItsUid()
    {
        var document = new XfaDocument();
        Assert.True(document.Open(TestPdf.Annotations()));
        // The circle and freeText objects are captured before the update and the undo replace
        // them.
        var circle = document.GetAnnotations(0).OfType<CircleAnnotation>().Single();
        var freeText = document.GetAnnotations(0).OfType<FreeTextAnnotation>().Single();
        document.UpdateAnnotation(0, freeText with { FontSize = 20 });
        // Undo reloads the document, so every annotation is a new object; the next change maps
        // the circle's new object to its old id.
        document.GetHistory().Undo();
        // This is the change that comes after the undo and maps the circle's new object back to
        // its uid.
        document.AddMarkup(0, new FreeTextAnnotation { Position = new Position(300, 300), Dimensions = new Dimensions(100, 20) }, null);

        // The circle must not appear as removed and re-added, even though the undo gave it a new
        // object.
        Assert.DoesNotContain(document.LastChange().Pages.SelectMany(p => p.Annotations.Added.Concat(p.Annotations.Removed)), a => a is CircleAnnotation);
        Assert.Equal(circle.UID, document.GetAnnotations(0).OfType<CircleAnnotation>().Single().UID);
    }
}
