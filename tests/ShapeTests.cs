/*
 * Hub tests that open generated PDFs and check the first page's shapes and annotations as JSON.
 * PDF content comes back in page space with the y axis flipped against the 842-point height, and
 * images come back re-encoded as JPEG. An XFA template's draws come back offset by their subform,
 * with no flip. A fresh Viewer is used for each page read, and small helpers pull a shape's scale
 * and translation or an image's pixel size out of the JSON.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// Page content, appearances and the XFA overlay as the viewer's shapes, through the hub.
/// </summary>
[Collection("service")]
public class ShapeTests
{
    private readonly Service service;

    public ShapeTests(Service service)
    {
        this.service = service;
    }

    /// <summary>
    /// Connects, opens the PDF and returns the first page as received; the connection is disposed
    /// when the method returns.
    /// </summary>
    private async Task<JToken> FirstPage(byte[] pdf)
    {
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(pdf);
        return viewer.FirstPage;
    }

    private static (float, float, float, float) Placement(JToken shape)
    {
        var t = shape["transformation"];
        return ((float)t["scaleX"], (float)t["scaleY"], (float)t["translateX"], (float)t["translateY"]);
    }

    /// <summary>
    /// Every image is expected as JPEG, so the first two bytes must be the JPEG start-of-image
    /// marker, even for the XFA form's PNG. DecodeBounds reads only the size.
    /// </summary>
    private static SkiaSharp.SKImageInfo Decoded(JToken image)
    {
        var data = Convert.FromBase64String((string)image["rawData"]);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, data.Take(2));
        return SkiaSharp.SKBitmap.DecodeBounds(data);
    }

    [Fact]
    public async Task GetDocumentPages_GivesThePageContent_AsShapesWhereThePageShowsThem()
    {
        var shapes = (await FirstPage(TestPdf.Content()))["shapes"]["added"];
        var paths = shapes.Where(s => (string)s["type"] == "freeHand").ToList();

        // The y axis is flipped against the page height (842); the triangle is filled and stroked.
        var triangle = paths.Single(s => (string)s["uid"] == "FHS0");
        Assert.Equal("M 100 142 L 200 142 L 150 62 Z", (string)triangle["paths"][0]);
        Assert.Equal(("#FF0000FF", "#0000FFFF", 2f, "nonzero"), ((string)triangle["brush"]["color"], (string)triangle["pen"]["color"], (float)triangle["pen"]["width"], (string)triangle["fillRule"]));
        // The rectangle 300 700 100 50 spans y 700 to 750, so after the flip it runs from 842 −
        // 750 = 92 to 842 − 700 = 142.
        Assert.Equal("M 300 92 L 400 92 L 400 142 L 300 142 Z", (string)paths.Single(s => (string)s["uid"] == "RS1")["paths"][0]);
        // The form XObject's triangle goes through the form's matrix (scale 2) and the page's
        // translation (300, 400).
        var formTriangle = paths.Single(s => (string)s["uid"] == "SC5_FHS0");
        // The point (10, 10) becomes 2·10 + 300 = 320 and 842 − (2·10 + 400) = 422, and f* in the
        // form's stream gives the even-odd rule.
        Assert.Equal(("M 320 422 L 360 422 L 340 382 Z", "evenodd"), ((string)formTriangle["paths"][0], (string)formTriangle["fillRule"]));

        var text = shapes.Single(s => (string)s["type"] == "text");
        Assert.Equal(("Hello", "Helvetica", true, 12.0), ((string)text["text"], (string)text["fontFamily"], (bool)text["bold"], (double)text["fontSize"]));
        Assert.Equal(842 - 600, (float)text["baselineY"], 2);
        Assert.True((float)text["dimensions"]["width"] > 0);

        // The JPEG keeps its 4x3 pixels and is scaled onto its 40x30 box at (100, 500); the
        // image no decoder reads is dropped.
        var image = shapes.Single(s => (string)s["type"] == "image");
        Assert.Equal((4, 3), (Decoded(image).Width, Decoded(image).Height));
        // The scale is the box over the pixels, 40/4 and 30/3. The translation uses the box's top
        // edge, 842 − (500 + 30) = 312.
        Assert.Equal((10f, 10f, 100f, 842f - 530), Placement(image));
    }

    [Fact]
    public async Task GetDocumentPages_GivesASignatureWidgetsAppearance_AsShapesAtTheWidget()
    {
        var shapes = (await FirstPage(TestPdf.Content()))["shapes"]["added"];
        var line = shapes.Single(s => ((string)s["uid"]).StartsWith("sig_"));
        // The appearance line from (0, 0) to (200, 20) is placed at the widget's rectangle corner
        // (72, 100), then flipped: 842 − 100 = 742 and 842 − 120 = 722.
        Assert.Equal("M 72 742 L 272 722", (string)line["paths"][0]);
    }

    [Fact]
    public async Task GetDocumentPages_OnAnXfaForm_GivesTheTemplatesDraws_AndALinkAnnotation()
    {
        var page = await FirstPage(TestPdf.XfaDraws());
        var shapes = page["shapes"]["added"];
        JToken Shape(string uid) => shapes.Single(s => (string)s["uid"] == uid);

        var title = Shape("TS0");
        Assert.Equal(("Title", "Helvetica", true, 12.0), ((string)title["text"], (string)title["fontFamily"], (bool)title["bold"], (double)title["fontSize"]));
        // XFA positions need no flip: the title, at y 0 inside the subform at (10pt, 20pt), is
        // translated by (10, 20).
        Assert.Equal((1f, 1f, 10f, 20f), Placement(title));
        var box = Shape("RS1");
        // The 100 by 50 box at y 40 becomes x 10 to 110 and y 60 to 110.
        Assert.Equal("M 10 60 L 110 60 L 110 110 L 10 110 Z", (string)box["paths"][0]);
        Assert.Equal(("#FF0000FF", "#0000FFFF", 2f), ((string)box["brush"]["color"], (string)box["pen"]["color"], (float)box["pen"]["width"]));
        Assert.Equal("M 10 120 L 110 120", (string)Shape("LS2")["paths"][0]);
        // The 40 by 40 arc at y 120 has radius 20 and centre (30, 160), so a sweep of 180 from
        // angle 0 runs from (50, 160) to (10, 160).
        Assert.Equal("M 50 160 A 20 20 0 1 0 10 160", (string)Shape("AS3")["path"]);
        var picture = Shape("IS4");
        Assert.Equal((2, 2), (Decoded(picture).Width, Decoded(picture).Height));
        // The 2 by 2 picture is stretched onto its 40 by 30 box, which gives scales 20 and 15, at
        // (10, 200 + 20).
        Assert.Equal((20f, 15f, 10f, 220f), Placement(picture));

        // Skip(1) passes over the title, and the rich text comes back split at the link into two
        // text shapes.
        Assert.Equal(new[] { "See ", "the site" }, shapes.Where(s => (string)s["type"] == "text").Skip(1).Select(s => (string)s["text"]));
        var link = shapes.Single(s => (string)s["type"] == "link");
        Assert.Equal("https://example.org/", (string)link["url"]);
        var annotation = page["annotations"]["added"].Single();
        Assert.Equal(("link", "https://example.org/"), ((string)annotation["type"], (string)annotation["destination"]));
    }
}
