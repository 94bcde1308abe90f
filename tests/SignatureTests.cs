/*
 * Hub tests that sign the form's signature field, either with a PFX sent inline or with a
 * certificate picked from the current user's store by serial number. They check the signature data
 * sent back and verify the saved file's CMS over its byte range. They also check that bytes
 * appended after signing mark the signature as modified. Certificates are created per test, and
 * tests that add them to CurrentUser stores remove them in finally blocks so none remain
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CaldaTra.Tests;

/// <summary>
/// Signing a field, showing its signature and saving it, through the hub; certificates are made
/// here.
/// </summary>
[Collection("service")]
public class SignatureTests
{
    /// <summary>
    /// These are the expected modificationStatus values: Valid right after signing, Modified once
    /// bytes follow the signed file.
    /// </summary>
    private const int Valid = 3, Modified = 4;
    private readonly Service service;

    public SignatureTests(Service service)
    {
        this.service = service;
    }

    /// <summary>
    /// Makes a self-signed RSA certificate marked as a CA, valid from a day ago for 30 days. It is
    /// reloaded from PFX with PersistKeySet so that its private key comes with it when it is added
    /// to a store.
    /// </summary>
    private static X509Certificate2 Certificate(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)).Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
    }

    private static JToken Signature(JToken widgets) => widgets.Single(w => (string)w["name"] == "signature");

    /// <summary>
    /// Builds the JSON value that the signature field is updated with; a missing password is
    /// written as JSON null.
    /// </summary>
    private static string Sign(object certData, string certType, string password = null)
        => new JObject { ["certType"] = certType, ["certData"] = JToken.FromObject(certData), ["password"] = password }.ToString();

    /// <summary>
    /// Wraps the certificate and its key as a PKCS#12 data URL, protected by the password the tests
    /// pass to Sign.
    /// </summary>
    private static string Pfx(X509Certificate2 certificate) => "data:application/x-pkcs12;base64," + Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, "secret"));

    [Fact]
    public async Task ADocumentOpenedTwiceAndLeftOpenByAClosedConnection_IsClosed_SoAnotherConnectionsSigningGoesOn()
    {
        // This connection opens the form and then a second document whose template is broken. That
        // second open shows a message box, answered Ok, before ReceiveInfo, and the connection is
        // then disposed with its documents still open.
        await using (var left = await Viewer.Connect(service))
        {
            await left.Open(TestPdf.Form());
            await left.Send("OpenDocument", "data:application/pdf;base64," + Convert.ToBase64String(TestPdf.XfaForm(brokenTemplate: true)));
            left.Next("ReceiveMessageBoxShow");
            await left.Send("MessageBoxResult", "Ok");
            left.Next("ReceiveInfo");
        }
        // Signing on a new connection must still succeed and give a valid signature.
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        await viewer.Send("UpdateDocument", "signature", Sign(Pfx(Certificate("Jane Doe")), "pfx", "secret"), false, "update");
        var signed = Signature(viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"])["signatureData"];
        Assert.Equal((true, true), ((bool)signed["signed"], (bool)signed["valid"]));
    }

    [Fact]
    public async Task UpdateDocument_WithAPfx_SignsTheField_AndTheSavedFileVerifies_UntilBytesAreAppended()
    {
        var certificate = Certificate("Jane Doe");
        var pfx = Pfx(certificate);
        await using var viewer = await Viewer.Connect(service);
        await viewer.Open(TestPdf.Form());
        // The wrong password is tried first, and signing with the right one afterwards must still
        // work.
        await viewer.Send("UpdateDocument", "signature", Sign(pfx, "pfx", "wrong"), false, "update");
        await viewer.Send("UpdateDocument", "signature", Sign(pfx, "pfx", "secret"), false, "update");
        var signed = Signature(viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"]);
        Assert.Equal((true, true, "Jane Doe", DateTime.Now.ToString("yyyy-MM-dd"), Valid), ((bool)signed["signatureData"]["signed"], (bool)signed["signatureData"]["valid"],
            (string)signed["signatureData"]["signedName"], (string)signed["signatureData"]["signedDate"], (int)signed["signatureData"]["modificationStatus"]));
        Assert.Equal(("CN=Jane Doe", certificate.SerialNumber), ((string)signed["certificates"].Single()["subject"], (string)signed["certificates"].Single()["serialNumber"]));

        // A signed field is not signed again; the next change is the text's alone.
        await viewer.Send("UpdateDocument", "signature", Sign(pfx, "pfx", "secret"), false, "update");
        await viewer.Send("UpdateDocument", "text", "after signing", false, "update");
        Assert.Equal("text", (string)viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"].Single()["name"]);

        await viewer.Send("SaveDocument");
        string data = (string)viewer.Next("ReceiveFetched")["data"];
        // Substring(28) drops a 28-character prefix, the length of the data URL prefix used with
        // OpenDocument, leaving only Base64.
        var file = Convert.FromBase64String(data.Substring(28));
        // Import mode only reads the file. The AcroForm field whose /T is "signature" is found,
        // and its /V is the signature dictionary.
        var dictionary = PdfReader.Open(new MemoryStream(file), PdfDocumentOpenMode.Import).AcroForm.Elements.GetArray("/Fields").Elements
            .Select(f => (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)f).Value).Single(f => f.Elements.GetString("/T") == "signature").Elements.GetDictionary("/V");
        // /ByteRange holds offset and length pairs for the two signed pieces around /Contents.
        // range[1] serves as an end index, which equals the first length only because that piece
        // starts at offset 0.
        var range = dictionary.Elements.GetArray("/ByteRange").Elements.Select(e => ((PdfInteger)e).Value).ToArray();
        // With detached: true the CMS holds no content of its own, and the two concatenated pieces
        // are the content it must have signed.
        var cms = new SignedCms(new ContentInfo(file[range[0]..range[1]].Concat(file[range[2]..(range[2] + range[3])]).ToArray()), detached: true);
        // /Contents is read as raw bytes, and the trailing zero bytes that pad it beyond the CMS
        // are dropped before Decode.
        cms.Decode(System.Text.Encoding.Latin1.GetBytes(dictionary.Elements.GetString("/Contents")).Reverse().SkipWhile(b => b == 0).Reverse().ToArray());
        // verifySignatureOnly checks the signature against the bytes without building or trusting
        // the certificate chain.
        cms.CheckSignature(verifySignatureOnly: true);

        await using var reader = await Viewer.Connect(service);
        // Bytes appended after the end leave the signed range intact. The signature must therefore
        // stay valid while its modificationStatus becomes Modified.
        await reader.Send("OpenDocument", "data:application/pdf;base64," + Convert.ToBase64String(file.Concat("\n% appended\n"u8.ToArray()).ToArray()));
        reader.Next("ReceiveInfo");
        await reader.Send("GetDocumentPages", 0, 1);
        var appended = Signature(reader.Next("ReceivePagesRequested")["pages"][0]["widgets"]["added"])["signatureData"];
        Assert.Equal((true, Modified), ((bool)appended["valid"], (int)appended["modificationStatus"]));
    }

    [Fact]
    public async Task UpdateDocument_WithACertificateOfTheUsersStore_SignsWithItsReasonAndLocation()
    {
        var certificate = Certificate("John Roe");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            await using var viewer = await Viewer.Connect(service);
            await viewer.Open(TestPdf.Form());
            var certData = new JObject { ["serial_number"] = certificate.SerialNumber, ["reason"] = "Approval", ["location"] = "Office", ["contact"] = "john@example.org", ["use_name"] = true, ["use_reason"] = true };
            // A serial number of "00" matches no store certificate; the real serial number is sent
            // next and signs.
            await viewer.Send("UpdateDocument", "signature", Sign(new JObject(certData) { ["serial_number"] = "00" }, "store"), false, "update");
            await viewer.Send("UpdateDocument", "signature", Sign(certData, "store"), false, "update");
            var signed = Signature(viewer.Next("ReceiveUpdated")["pages"][0]["widgets"]["updated"])["signatureData"];
            Assert.Equal((true, "John Roe", "Approval", "Office", "john@example.org"),
                ((bool)signed["valid"], (string)signed["signedName"], (string)signed["reason"], (string)signed["location"], (string)signed["contact"]));
        }
        finally
        {
            // The certificate leaves the store even when an assertion fails.
            store.Remove(certificate);
        }
    }

    [Fact]
    public void GetListOfPossibleSignaturesToSignWith_ListsTheUsersTrustedCertificatesWithAKey()
    {
        var trusted = Certificate("Trusted Signer");
        var untrusted = Certificate("Untrusted Signer");
        using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        root.Open(OpenFlags.ReadWrite);
        my.Add(trusted);
        my.Add(untrusted);
        // Root receives only the public certificate, loaded from its raw bytes. The entry in My
        // keeps the key, while Root makes it trusted.
        root.Add(X509CertificateLoader.LoadCertificate(trusted.RawData));
        try
        {
            // Both certificates in My have a key, so only being in Root decides whether a
            // certificate may be listed.
            var names = SignatureWidgetCreator.GetListOfPossibleSignaturesToSignWith().Select(s => s.CertDetails.DisplayName).ToList();
            Assert.Contains("Trusted Signer", names);
            Assert.DoesNotContain("Untrusted Signer", names);
        }
        finally
        {
            my.Remove(trusted);
            my.Remove(untrusted);
            root.Remove(trusted);
        }
    }
}
