using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace CaldaTra.Tests;

/// <summary>
/// Builds the PDF forms the tests open: one A4 page and an AcroForm with one field of
/// each kind.
/// </summary>
public static class TestPdf
{
    public static byte[] Form()
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var annots = new PdfArray(doc);
        page.Elements["/Annots"] = annots;
        var fields = new PdfArray(doc);
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = fields;
        form.Elements["/DA"] = new PdfString("/Helv 10 Tf 0 g");
        doc.Internals.AddObject(form);
        doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference;

        PdfDictionary Dict(params (string Key, PdfItem Value)[] entries)
        {
            var dict = new PdfDictionary(doc);
            foreach (var (key, value) in entries) dict.Elements[key] = value;
            doc.Internals.AddObject(dict);
            return dict;
        }

        PdfDictionary Appearance(params string[] states)
        {
            var normal = new PdfDictionary(doc);
            foreach (var state in states)
            {
                var stream = Dict(("/Type", new PdfName("/XObject")), ("/Subtype", new PdfName("/Form")), ("/BBox", new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(12), new PdfInteger(12))));
                stream.CreateStream(new byte[0]);
                normal.Elements["/" + state] = stream.Reference;
            }
            return new PdfDictionary(doc) { Elements = { ["/N"] = normal } };
        }

        PdfDictionary Widget(PdfDictionary dict, double top)
        {
            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName("/Widget");
            dict.Elements["/Rect"] = new PdfArray(doc, new PdfReal(72), new PdfReal(top - 20), new PdfReal(272), new PdfReal(top));
            dict.Elements["/P"] = page.Reference;
            annots.Elements.Add(dict.Reference);
            return dict;
        }

        PdfDictionary Field(string name, string type, int flags, double top, params (string Key, PdfItem Value)[] entries)
        {
            var field = Widget(Dict(entries), top);
            field.Elements["/T"] = new PdfString(name);
            field.Elements["/FT"] = new PdfName(type);
            field.Elements["/Ff"] = new PdfInteger(flags);
            fields.Elements.Add(field.Reference);
            return field;
        }

        PdfArray Strings(params string[] values) => new PdfArray(doc, System.Array.ConvertAll(values, v => (PdfItem)new PdfString(v)));

        Field("text", "/Tx", 0, 760, ("/V", new PdfString("hello")), ("/TU", new PdfString("A text")), ("/MaxLen", new PdfInteger(20)), ("/Q", new PdfInteger(1)));
        Field("password", "/Tx", 1 << 13, 730);
        Field("check", "/Btn", 0, 700, ("/V", new PdfName("/Off")), ("/AS", new PdfName("/Off")), ("/AP", Appearance("Yes", "Off")), ("/MK", new PdfDictionary(doc) { Elements = { ["/CA"] = new PdfString("8") } }));
        var radio = Dict(("/T", new PdfString("radio")), ("/FT", new PdfName("/Btn")), ("/Ff", new PdfInteger(1 << 15)), ("/V", new PdfName("/a")));
        radio.Elements["/Kids"] = new PdfArray(doc,
            Widget(Dict(("/Parent", radio.Reference), ("/AS", new PdfName("/a")), ("/AP", Appearance("a", "Off"))), 670).Reference,
            Widget(Dict(("/Parent", radio.Reference), ("/AS", new PdfName("/Off")), ("/AP", Appearance("b", "Off"))), 640).Reference);
        fields.Elements.Add(radio.Reference);
        Field("combo", "/Ch", 1 << 17, 610, ("/Opt", new PdfArray(doc, Strings("a", "Alpha"), Strings("b", "Beta"))), ("/V", new PdfString("a")));
        Field("list", "/Ch", 1 << 21, 580, ("/Opt", Strings("x", "y", "z")), ("/V", Strings("x", "z")));
        Field("button", "/Btn", 1 << 16, 550, ("/MK", new PdfDictionary(doc) { Elements = { ["/CA"] = new PdfString("Go") } }));
        Field("signature", "/Sig", 0, 520);

        var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }
}
