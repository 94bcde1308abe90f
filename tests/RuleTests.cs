/*
 * Unit tests for parts that can run on their own: the page-by-page difference between two document
 * contents, the order in which a lock admits waiting threads, SVG path text written through a 2D
 * transformation, and the JSON round trip of an annotation. Most tests build their input inline
 * and check the result directly. The signature-profile test is the exception and goes through the
 * hub. It writes a profile folder under the temp path and points an environment variable at it. It
 * then connects a Viewer with the Service that xUnit shares across the "service" collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static CaldaTra.ChangeCollections;

namespace CaldaTra.Tests;

public class ChangeDetectionTests
{
    /// <summary>
    /// Each collection holds its elements under Added only, and both the old and the new contents
    /// in these tests are built this way.
    /// </summary>
    private static ContentPage Page(int index, BaseWidget[] widgets, BaseShape[] shapes, BaseAnnotation[] annotations) => new()
    {
        PageIndex = index,
        Widgets = new GenericAdditions<BaseWidget> { Added = widgets },
        Shapes = new GenericAdditions<BaseShape> { Added = shapes },
        Annotations = new GenericAdditions<BaseAnnotation> { Added = annotations }
    };

    [Fact]
    public void CalculateDifference_ListsWhatEachChangedPageAddedRemovedAndUpdated()
    {
        // The two radio buttons share the name "radio" and differ only by Value. Below, `with`
        // copies them with Checked swapped, so both must come back as updated, in the order a, b.
        var radioA = new RadioButtonWidget { Name = "radio", Value = "a", Checked = true };
        var radioB = new RadioButtonWidget { Name = "radio", Value = "b" };
        var oldContent = new DocumentContent
        {
            Pages =
            {
                Page(0, new BaseWidget[] { radioA, radioB, new TextWidget { Name = "gone" } },
                    new BaseShape[] { new LinkShape { UID = "S0", URL = "a" }, new LinkShape { UID = "S1", URL = "b" } },
                    new BaseAnnotation[] { new PopupAnnotation { UID = "1" }, new PopupAnnotation { UID = "2", Open = true } }),
                Page(1, new BaseWidget[0], new BaseShape[0], new BaseAnnotation[0])
            }
        };
        var newContent = new DocumentContent
        {
            Pages =
            {
                Page(0, new BaseWidget[] { radioA with { Checked = false }, radioB with { Checked = true }, new TextWidget { Name = "new" } },
                    new BaseShape[] { new LinkShape { UID = "S0", URL = "a" }, new LinkShape { UID = "S1", URL = "c" } },
                    new BaseAnnotation[] { new PopupAnnotation { UID = "2", Open = false }, new PopupAnnotation { UID = "3" } }),
                Page(1, new BaseWidget[0], new BaseShape[0], new BaseAnnotation[0])
            }
        };

        // Page 1 is empty in both contents, so it yields no change entry and Single finds page 0
        // alone.
        var page = ChangeDetection.ChangeDetection.CalculateDifference(oldContent, newContent).Pages.Single();

        Assert.Equal(0, page.PageIndex);
        Assert.Equal(new[] { "a", "b" }, page.Widgets.Updated.Cast<RadioButtonWidget>().Select(w => w.Value));
        Assert.Equal("new", page.Widgets.Added.Single().Name);
        Assert.Equal("gone", page.Widgets.Removed.Single().Name);
        // Link S1 keeps its UID but its URL changes from "b" to "c". The shape lists must report
        // that as one removed and one added shape, and must report S0, which is equal, as neither.
        Assert.Equal(("c", "b"), (((LinkShape)page.Shapes.Added.Single()).URL, ((LinkShape)page.Shapes.Removed.Single()).URL));
        // Annotation 1 exists only in the old list and is removed, 3 exists only in the new list
        // and is added, and 2 exists in both with Open flipped and is updated.
        Assert.Equal(("3", "1", "2"), (page.Annotations.Added.Single().UID, page.Annotations.Removed.Single().UID, page.Annotations.Updated.Single().UID));
    }

    [Fact]
    public void CalculateDifference_FromAnEmptyContent_AddsEverything()
    {
        var newContent = new DocumentContent { Pages = { Page(0, new BaseWidget[] { new TextWidget { Name = "t" } }, new BaseShape[0], new BaseAnnotation[0]) } };
        // An empty DocumentContent has no pages, so the one new page is reported whole: its widget
        // is Added, with nothing removed or updated.
        var page = ChangeDetection.ChangeDetection.CalculateDifference(new DocumentContent(), newContent).Pages.Single();
        Assert.Equal("t", page.Widgets.Added.Single().Name);
        Assert.Empty(page.Widgets.Removed);
        Assert.Empty(page.Widgets.Updated);
        Assert.Empty(page.Shapes.Removed);
        Assert.Empty(page.Annotations.Updated);
    }
}

public class FIFOLockTests
{
    [Fact]
    public void GetLock_LetsWaitersInInTheOrderTheyCame()
    {
        var fifoLock = new FIFOLock();
        var entered = new ConcurrentQueue<int>();
        // The test thread takes the lock first, so every waiter started below has to queue behind
        // it.
        var holder = fifoLock.GetLock();
        var waiters = new List<Thread>();
        for (int i = 0; i < 5; i++)
        {
            int id = i;
            // Each waiter records its id only after GetLock returns, and releases the lock when it
            // leaves the using block, which lets the next waiter in.
            var thread = new Thread(() => { using (fifoLock.GetLock()) entered.Enqueue(id); });
            thread.Start();
            // Each waiter is blocked inside GetLock before the next one starts.
            SpinWait.SpinUntil(() => thread.ThreadState.HasFlag(ThreadState.WaitSleepJoin), 5000);
            waiters.Add(thread);
        }
        // While the holder keeps the lock, no waiter may have entered yet.
        Assert.Empty(entered);
        holder.Dispose();
        // Join waits at most 5000 ms per thread, so a lock that is never released ends in a failed
        // assertion rather than a hung test run.
        waiters.ForEach(t => t.Join(5000));
        // The ids must appear in start order 0 to 4, which holds only if waiters are admitted in
        // the order they blocked.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, entered);
    }
}

public class SvgPathBuilderTests
{
    [Fact]
    public void ToString_AppliesTheTransformationToEveryPoint()
    {
        var builder = new SvgPath.SvgPathBuilder();
        // A builder with no commands yields an empty string.
        Assert.Equal("", builder.ToString(new TwoDTransformation()));
        builder.MoveTo(1, 2);
        builder.LineTo(3, -4);
        builder.BezierCurve(0, 0, 1, 1, 2, 0.5);
        builder.Arc(2, 3, true, 5, 0);
        builder.Close();
        // The expected text follows x' = ScaleX·x + SkewX·y + TranslateX and y' = ScaleY·y +
        // TranslateY. MoveTo(1, 2) gives 2 + 2 + 10 = 14 and −2 + 20 = 18, and LineTo(3, −4) gives
        // 6 − 4 + 10 = 12 and 4 + 20 = 24.
        var transformation = new TwoDTransformation { ScaleX = 2, ScaleY = -1, SkewX = 1, TranslateX = 10, TranslateY = 20 };
        // The arc's radii 2 and 3 come out as 4 and 3, scaled by the magnitudes of ScaleX and
        // ScaleY. Its end point (5, 0) maps to (20, 20), and Close writes Z.
        Assert.Equal("M 14 18 L 12 24 C 10 20 13 19 14.5 19.5 A 4 3 0 1 0 20 20 Z", builder.ToString(transformation));

        // Clear drops the earlier commands. Rectangle writes a move and three lines from its
        // corner, with no closing Z.
        builder.Clear();
        builder.Rectangle(0, 0, 2, 1);
        Assert.Equal("M 0 0 L 2 0 L 2 1 L 0 1", builder.ToString(new TwoDTransformation()));
    }
}

/// <summary>
/// xUnit passes the one Service instance of the "service" collection to every test class marked
/// with it.
/// </summary>
[Collection("service")]
public class SignatureProfileTests
{
    private readonly Service service;

    public SignatureProfileTests(Service service)
    {
        this.service = service;
    }

    [Fact]
    public async Task UpdateDocument_OfAnUnsignedSignatureWithNoValue_ListsTheProfiles()
    {
        using var key = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=Jane Doe", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The profile's certificate is stored as a CMS signature over one byte that embeds only
        // the end certificate. The subject and serial number checked at the end therefore have to
        // come from inside that signature.
        var cms = new SignedCms(new ContentInfo(new byte[] { 1 }));
        cms.ComputeSignature(new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly });

        // A fresh folder under the temp path keeps this test's profiles apart from any others, and
        // the profile folder is created beneath it.
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string folder = config + @"\Welvitor\PDF Pro\14\Security\";
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(folder);
        // The .dsp file carries the preview fields and, under cabinet, the Base64 CMS. The .txt
        // file beside it must not be listed, as Single below requires exactly one entry.
        File.WriteAllText(Path.Combine(folder, "jane.dsp"), new Newtonsoft.Json.Linq.JObject
        {
            ["name"] = "Jane Doe", ["reason"] = "Approval", ["location"] = "Office", ["contact"] = "jane@example.com",
            ["cabinet"] = new Newtonsoft.Json.Linq.JObject { ["kProfileCert"] = Convert.ToBase64String(cms.Encode()) }
        }.ToString());
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a profile");
        // The test relies on the service locating its configuration folder through this variable.
        // It is set for the whole process before connecting and is not restored.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);

        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        // Updating the unsigned signature field with an empty value is expected to answer with
        // ReceiveSignaturesListed instead of a signing result.
        await viewer.Send("UpdateDocument", "signature", "", false, "update");
        var signature = viewer.Next("ReceiveSignaturesListed")["signatures"].Single();
        Assert.Equal(("Jane Doe", "Approval", "Office", "jane@example.com"),
            ((string)signature["signaturePreview"]["signedName"], (string)signature["signaturePreview"]["reason"], (string)signature["signaturePreview"]["location"], (string)signature["signaturePreview"]["contact"]));
        // The subject and serial number must match the certificate made above.
        Assert.Equal(("CN=Jane Doe", certificate.SerialNumber), ((string)signature["certDetails"]["subject"], (string)signature["certDetails"]["serialNumber"]));
    }
}

public class AnnotationJsonTests
{
    [Fact]
    public void AnAnnotationSentToTheViewer_IsReadBackAsItsOwnKind()
    {
        BaseAnnotation sent = new TextAnnotation
        {
            UID = "7", Author = "Jane", Icon = TextAnnotation.TextAnnotationTypes.Icon.Key, BorderColor = "#FF000080",
            Position = new Position(1, 2), Dimensions = new Dimensions(3, 4), ReplyIDs = new(new[] { "8" }),
            CustomAppearance = new(new BaseShape[] { new FreeHandShape { UID = "FHS0", Paths = new[] { "M 0 0 L 1 1" }, Transformation = new TwoDTransformation { TranslateX = 5 } } })
        };
        // The same settings are used for writing and reading, so enum values go out and come back
        // with a lowercase first letter.
        var settings = new Newtonsoft.Json.JsonSerializerSettings { Converters = { new Serialization.LowerCaseFirstLetterEnumConverter() } };
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(sent, settings);
        // The "type" value "text" is what lets reading the JSON as BaseAnnotation produce a
        // TextAnnotation again.
        Assert.Contains("\"type\":\"text\"", json);
        Assert.Contains("\"icon\":\"key\"", json);
        // This passes only if equality of the read-back annotation covers every value set above,
        // including the reply IDs and the nested freehand shape with its transformation.
        Assert.Equal(sent, Newtonsoft.Json.JsonConvert.DeserializeObject<BaseAnnotation>(json, settings));
    }
}
