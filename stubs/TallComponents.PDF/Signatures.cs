// Stand-in for the TallComponents.PDF library (see Document.cs): digital signatures. A field given
// a handler is signed when the document is next written: a detached CMS signature
// (System.Security.Cryptography.Pkcs) over the file's byte range. A document that holds a
// signature is written as an incremental update of the bytes it was read from, so that the
// signed bytes stay as they were.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TallComponents.PDF.DigitalSignatures
{
    [Flags]
    public enum DisplaySettings
    {
        Name = 1,
        DistinguishedName = 2,
        Labels = 4,
        Location = 8,
        Reason = 16,
        Date = 32
    }

    public enum SignatureAppearanceStyle
    {
        Graphic,
        Name,
        Description
    }

    public class SignatureAppearance
    {
        public SignatureAppearanceStyle Style { get; set; }
        public DisplaySettings DisplaySettings { get; set; }
    }

    /// <summary>
    /// Signs with a certificate that has a private key, adding the other certificates of its
    /// chain.
    /// </summary>
    public abstract class SignatureHandler
    {
        internal X509Certificate2 Certificate { get; init; }
        internal X509Certificate2Collection Chain { get; init; } = new();

        internal byte[] Sign(byte[] data)
        {
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            var signer = new CmsSigner(Certificate) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), IncludeOption = X509IncludeOption.EndCertOnly };
            signer.Certificates.AddRange(Chain);
            cms.ComputeSignature(signer, silent: true);
            return cms.Encode();
        }
    }

    public class StandardSignatureHandler : SignatureHandler
    {
        /// <summary>
        /// The chain's first certificate, with its private key from the current user's store.
        /// </summary>
        public static SignatureHandler Create(X509Chain chain)
        {
            var leaf = chain.ChainElements[0].Certificate;
            if (!leaf.HasPrivateKey)
            {
                using var store = new X509Store(StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                leaf = store.Certificates.Find(X509FindType.FindByThumbprint, leaf.Thumbprint, false).FirstOrDefault(c => c.HasPrivateKey)
                    ?? throw new CryptographicException("The certificate has no private key.");
            }
            var others = new X509Certificate2Collection();
            foreach (var element in chain.ChainElements.Skip(1)) others.Add(element.Certificate);
            return new StandardSignatureHandler { Certificate = leaf, Chain = others };
        }

        public static SignatureHandler Create(Pkcs12Store store) => new StandardSignatureHandler { Certificate = store.Certificate, Chain = store.Others };
    }

    /// <summary>
    /// The certificates of a PKCS #12 file; a wrong password throws.
    /// </summary>
    public class Pkcs12Store
    {
        public Pkcs12Store(Stream stream, string password)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var all = X509CertificateLoader.LoadPkcs12Collection(data.ToArray(), password);
            Certificate = all.FirstOrDefault(c => c.HasPrivateKey) ?? throw new CryptographicException("The file holds no private key.");
            Others = new X509Certificate2Collection(all.Where(c => c != Certificate).ToArray());
        }

        internal X509Certificate2 Certificate { get; }
        internal X509Certificate2Collection Others { get; }
    }

    /// <summary>
    /// Puts signatures into written files and reads them back.
    /// </summary>
    internal static class Signing
    {
        private const int ContentsLength = 8192;
        private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";
        private static readonly string ContentsPlaceholder = "<" + new string('0', 2 * ContentsLength) + ">";

        /// <summary>
        /// Makes the field's signature dictionary, with room for the byte range and the signature,
        /// and draws the widgets' signed appearance.
        /// </summary>
        internal static void Prepare(Forms.Fields.SignatureField field, SignatureHandler handler)
        {
            var pdf = field.Document.Pdf;
            string name = handler.Certificate.GetNameInfo(X509NameType.SimpleName, false);
            var signature = new PdfDictionary(pdf);
            signature.Elements["/Type"] = new PdfName("/Sig");
            signature.Elements["/Filter"] = new PdfName("/Adobe.PPKLite");
            signature.Elements["/SubFilter"] = new PdfName("/adbe.pkcs7.detached");
            signature.Elements["/ByteRange"] = new PdfLiteral(ByteRangePlaceholder);
            signature.Elements["/Contents"] = new PdfLiteral(ContentsPlaceholder);
            signature.Elements.SetDateTime("/M", DateTime.Now);
            signature.Elements["/Name"] = PdfWrapper.TextString(name);
            foreach (var (key, value) in new[] { ("/Reason", field.NewReason), ("/Location", field.NewLocation), ("/ContactInfo", field.NewContactInfo) })
            {
                if (value != null) signature.Elements[key] = PdfWrapper.TextString(value);
            }
            pdf.Internals.AddObject(signature);
            field.Dict.Elements["/V"] = signature.Reference;
            field.Document.AcroForm.Elements.SetInteger("/SigFlags", 3);

            foreach (var widget in field.Widgets.OfType<Annotations.Widgets.SignatureWidget>())
            {
                var shown = widget.Appearance?.DisplaySettings ?? 0;
                string Line(DisplaySettings setting, string label, string value)
                    => shown.HasFlag(setting) && value != null ? (shown.HasFlag(DisplaySettings.Labels) ? label + ": " : "") + value : null;
                var lines = new[]
                {
                    Line(DisplaySettings.Name, "Name", name),
                    Line(DisplaySettings.DistinguishedName, "DN", handler.Certificate.Subject),
                    Line(DisplaySettings.Reason, "Reason", field.NewReason),
                    Line(DisplaySettings.Location, "Location", field.NewLocation),
                    Line(DisplaySettings.Date, "Date", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture))
                }.Where(l => l != null).ToList();
                widget.Dict.Elements["/AP"] = new PdfDictionary(pdf) { Elements = { ["/N"] = TextAppearance(pdf, widget.Width, widget.Height, lines).Reference } };
            }
        }

        /// <summary>
        /// A form XObject that writes the lines in Helvetica, top down, sized to fit.
        /// </summary>
        private static PdfDictionary TextAppearance(PdfDocument pdf, double width, double height, List<string> lines)
        {
            double size = Math.Min(10, height / Math.Max(1, lines.Count) / 1.2);
            var content = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                content.Append(FormattableString.Invariant($"BT /CaldaTraHelv {size:0.##} Tf 2 {height - size * 1.2 * (i + 1):0.##} Td ({Page.Escape(lines[i])}) Tj ET\n"));
            }
            var form = new PdfDictionary(pdf);
            form.Elements["/Type"] = new PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfName("/Form");
            form.Elements["/BBox"] = new PdfArray(pdf, new PdfReal(0), new PdfReal(0), new PdfReal(width), new PdfReal(height));
            form.Elements["/Resources"] = new PdfDictionary(pdf) { Elements = { ["/Font"] = new PdfDictionary(pdf) { Elements = { ["/CaldaTraHelv"] = Page.Helvetica(pdf) } } } };
            form.CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
            pdf.Internals.AddObject(form);
            return form;
        }

        /// <summary>
        /// Fills the byte range and the signature of the written file.
        /// </summary>
        internal static byte[] Fill(byte[] file, SignatureHandler handler)
        {
            string text = Encoding.Latin1.GetString(file);
            int range = text.IndexOf(ByteRangePlaceholder, StringComparison.Ordinal);
            int start = text.IndexOf(ContentsPlaceholder, StringComparison.Ordinal), end = start + ContentsPlaceholder.Length;
            var ranges = FormattableString.Invariant($"[0 {start} {end} {file.Length - end}").PadRight(ByteRangePlaceholder.Length - 1) + "]";
            Encoding.Latin1.GetBytes(ranges).CopyTo(file, range);
            var signature = handler.Sign(file.Take(start).Concat(file.Skip(end)).ToArray());
            Encoding.Latin1.GetBytes(Convert.ToHexString(signature)).CopyTo(file, start + 1);
            return file;
        }

        /// <summary>
        /// The signed bytes and the CMS signature of a signature dictionary in the file; null
        /// when its byte range is not within the file.
        /// </summary>
        internal static (byte[] Data, SignedCms Cms, int End)? Read(PdfDictionary signature, byte[] file)
        {
            var range = signature.Elements.GetArray("/ByteRange")?.Elements.Select(e => e is PdfInteger i ? i.Value : 0).ToArray();
            if (range?.Length != 4 || range[2] + range[3] > file.Length) return null;
            var data = file.Skip(range[0]).Take(range[1]).Concat(file.Skip(range[2]).Take(range[3])).ToArray();
            var contents = Encoding.Latin1.GetBytes(signature.Elements.GetString("/Contents") ?? "");
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            try
            {
                cms.Decode(contents.Take(DerLength(contents)).ToArray());
            }
            catch (CryptographicException)
            {
                return null;
            }
            return (data, cms, range[2] + range[3]);
        }

        /// <summary>
        /// The length of the DER value at the start of the data, without the padding after it.
        /// </summary>
        private static int DerLength(byte[] der)
        {
            if (der.Length < 2) return der.Length;
            if (der[1] < 0x80) return 2 + der[1];
            int count = der[1] & 0x7F, length = 0;
            for (int i = 0; i < count && 2 + i < der.Length; i++) length = length << 8 | der[2 + i];
            return Math.Min(der.Length, 2 + count + length);
        }

        /// <summary>
        /// Each object of a file that PDFsharp wrote, by number: its text from "n 0 obj" up to the
        /// next object or the cross-reference table.
        /// </summary>
        internal static Dictionary<int, byte[]> Objects(byte[] file)
        {
            string text = Encoding.Latin1.GetString(file);
            int xref = int.Parse(Regex.Match(text, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value, CultureInfo.InvariantCulture);
            var entries = Regex.Matches(text.Substring(xref), @"(\d{10}) \d{5} ([nf])").Select((m, i) => (Number: i, Offset: int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), InUse: m.Groups[2].Value == "n"))
                .Where(e => e.InUse).OrderBy(e => e.Offset).ToList();
            var objects = new Dictionary<int, byte[]>();
            for (int i = 0; i < entries.Count; i++)
            {
                int end = i + 1 < entries.Count ? entries[i + 1].Offset : xref;
                objects[entries[i].Number] = file[entries[i].Offset..end];
            }
            return objects;
        }

        /// <summary>
        /// What PDFsharp writes for the file when it reads it again: the baseline that later
        /// writes are compared with.
        /// </summary>
        internal static Dictionary<int, byte[]> Baseline(byte[] file, string password)
        {
            var buffer = new MemoryStream();
            PdfReader.Open(new MemoryStream(file), password, PdfDocumentOpenMode.Modify).Save(buffer, false);
            return Objects(buffer.ToArray());
        }

        /// <summary>
        /// The original file with the objects that differ from the baseline appended as an
        /// incremental update; the original file itself when only the document information and
        /// metadata, which PDFsharp dates anew on every write, differ.
        /// </summary>
        internal static byte[] Append(byte[] original, Dictionary<int, byte[]> baseline, byte[] written)
        {
            string trailer = Encoding.Latin1.GetString(written[written.AsSpan().LastIndexOf("trailer"u8)..]);
            string Reference(string key) => Regex.Match(trailer, "/" + key + @"\s+(\d+) 0 R").Groups[1].Value;
            var objects = Objects(written);
            var metadata = Regex.Match(Encoding.Latin1.GetString(objects.GetValueOrDefault(int.Parse(Reference("Root"))) ?? Array.Empty<byte>()), @"/Metadata\s+(\d+) 0 R").Groups[1].Value;
            var skipped = new[] { Reference("Info"), metadata };
            var changed = objects.Where(o => !skipped.Contains(o.Key.ToString(CultureInfo.InvariantCulture))
                && !(baseline.TryGetValue(o.Key, out var before) && before.AsSpan().SequenceEqual(o.Value))).OrderBy(o => o.Key).ToList();
            if (changed.Count == 0) return original;

            string originalText = Encoding.Latin1.GetString(original);
            string previous = Regex.Match(originalText, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value;
            var update = new MemoryStream();
            update.Write(original);
            update.WriteByte((byte)'\n');
            var table = new StringBuilder("xref\n");
            foreach (var (number, text) in changed)
            {
                table.Append(FormattableString.Invariant($"{number} 1\n{update.Length:D10} 00000 n \n"));
                update.Write(text);
            }
            long xref = update.Length;
            table.Append(FormattableString.Invariant($"trailer\n<</Size {Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value}/Root {Reference("Root")} 0 R/Info {Reference("Info")} 0 R/Prev {previous}>>\nstartxref\n{xref}\n%%EOF\n"));
            update.Write(Encoding.Latin1.GetBytes(table.ToString()));
            return update.ToArray();
        }
    }
}
