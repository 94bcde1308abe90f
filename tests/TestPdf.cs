/*
 * Generates the PDFs that the hub tests open, each built in memory with PdfSharp and returned as
 * file bytes by Save. Local helpers create dictionaries and register them as indirect objects, so
 * their Reference can be placed in arrays and other entries. Widgets are attached both to the
 * page's /Annots and to the AcroForm /Fields. Coordinates are PDF user space on an A4 page, with y
 * rising from the bottom. XFA forms carry their packets as streams named in the AcroForm's /XFA
 * array, and XfaForm hands its fields to Xfa.
 */
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace CaldaTra.Tests;

/// <summary>
/// Builds the PDF forms the tests open: one A4 page and an AcroForm with one field of
/// each kind.
/// </summary>
public static class TestPdf
{
    /// <summary>
    /// Lays out eight fields, nine widgets counting the radio group's two, with tops stepping from
    /// 760 down to 520 by 30 points.
    /// </summary>
    public static byte[] Form()
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var annots = new PdfArray(doc);
        page.Elements["/Annots"] = annots;
        var fields = new PdfArray(doc);
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = fields;
        // /DA is the form-wide default appearance that fields without their own /DA fall back to.
        form.Elements["/DA"] = new PdfString("/Helv 10 Tf 0 g");
        // The form dictionary is registered as an indirect object so the catalog can point to it
        // by reference.
        doc.Internals.AddObject(form);
        doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference;

        // Creates a dictionary with the given entries and registers it, so its Reference is valid
        // wherever it is placed.
        PdfDictionary Dict(params (string Key, PdfItem Value)[] entries)
        {
            var dict = new PdfDictionary(doc);
            foreach (var (key, value) in entries) dict.Elements[key] = value;
            doc.Internals.AddObject(dict);
            return dict;
        }

        // Builds an /AP dictionary whose normal appearances map each state name, such as Yes or
        // Off, to an empty 12 by 12 form XObject. A button's possible states are these names.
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

        // Makes the dictionary a widget 200 points wide and 20 high whose top edge is at top, and
        // puts it on the page. For example, top 760 gives /Rect [72 740 272 760].
        PdfDictionary Widget(PdfDictionary dict, double top)
        {
            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName("/Widget");
            dict.Elements["/Rect"] = new PdfArray(doc, new PdfReal(72), new PdfReal(top - 20), new PdfReal(272), new PdfReal(top));
            dict.Elements["/P"] = page.Reference;
            annots.Elements.Add(dict.Reference);
            return dict;
        }

        // Field and widget share one dictionary. The given entries are set first, then the widget
        // keys, name, type and flags are added, and the field is appended to /Fields.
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

        // /Q 1 centres the text, and /MaxLen limits it to 20 characters.
        Field("text", "/Tx", 0, 760, ("/V", new PdfString("hello")), ("/TU", new PdfString("A text")), ("/MaxLen", new PdfInteger(20)), ("/Q", new PdfInteger(1)));
        // Flag 1 << 13 is the password flag of a text field.
        Field("password", "/Tx", 1 << 13, 730);
        Field("check", "/Btn", 0, 700, ("/V", new PdfName("/Off")), ("/AS", new PdfName("/Off")), ("/AP", Appearance("Yes", "Off")), ("/MK", new PdfDictionary(doc) { Elements = { ["/CA"] = new PdfString("8") } }));
        // Flag 1 << 15 makes this button field a radio group. The parent holds the name and value,
        // and its kid widgets carry only /Parent, their state and their appearances.
        var radio = Dict(("/T", new PdfString("radio")), ("/FT", new PdfName("/Btn")), ("/Ff", new PdfInteger(1 << 15)), ("/V", new PdfName("/a")));
        radio.Elements["/Kids"] = new PdfArray(doc,
            Widget(Dict(("/Parent", radio.Reference), ("/AS", new PdfName("/a")), ("/AP", Appearance("a", "Off"))), 670).Reference,
            Widget(Dict(("/Parent", radio.Reference), ("/AS", new PdfName("/Off")), ("/AP", Appearance("b", "Off"))), 640).Reference);
        fields.Elements.Add(radio.Reference);
        // 1 << 17 makes a combo box, and each /Opt entry is a pair of export value and display
        // text.
        Field("combo", "/Ch", 1 << 17, 610, ("/Opt", new PdfArray(doc, Strings("a", "Alpha"), Strings("b", "Beta"))), ("/V", new PdfString("a")));
        // 1 << 21 allows multiple selection, so /V is an array of the two chosen options.
        Field("list", "/Ch", 1 << 21, 580, ("/Opt", Strings("x", "y", "z")), ("/V", Strings("x", "z")));
        // 1 << 16 marks a push button, whose caption is set through /MK /CA.
        Field("button", "/Btn", 1 << 16, 550, ("/MK", new PdfDictionary(doc) { Elements = { ["/CA"] = new PdfString("Go") } }));
        // The signature field starts without /V, so it is unsigned.
        Field("signature", "/Sig", 0, 520);

        return Save(doc);
    }

    /// <summary>
    /// One A4 page that draws a filled and stroked triangle, a rectangle, a line of
    /// Helvetica-Bold text, a 4x3 JPEG, an image no decoder reads and a form XObject (a
    /// triangle, scaled by its matrix), and a signature field whose appearance is a line.
    /// </summary>
    public static byte[] Content()
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        PdfArray Numbers(params double[] values) => new PdfArray(doc, System.Array.ConvertAll(values, v => (PdfItem)new PdfReal(v)));
        // Works like Dict in Form, but attaches the data as the dictionary's stream before
        // registering it.
        PdfDictionary Stream(byte[] data, params (string Key, PdfItem Value)[] entries)
        {
            var dict = new PdfDictionary(doc);
            foreach (var (key, value) in entries) dict.Elements[key] = value;
            dict.CreateStream(data);
            doc.Internals.AddObject(dict);
            return dict;
        }
        byte[] Text(string content) => System.Text.Encoding.Latin1.GetBytes(content);
        // The form XObject fills a triangle in blue with f*, the even-odd rule, and its /Matrix
        // doubles its size when drawn.
        var form = Stream(Text("0 0 1 rg 10 10 m 30 10 l 20 30 l h f*"), ("/Subtype", new PdfName("/Form")), ("/BBox", Numbers(0, 0, 50, 50)), ("/Matrix", Numbers(2, 0, 0, 2, 0, 0)));
        (string, PdfItem)[] Image(string filter) => new (string, PdfItem)[] { ("/Subtype", new PdfName("/Image")), ("/Width", new PdfInteger(4)), ("/Height", new PdfInteger(3)),
            ("/ColorSpace", new PdfName("/DeviceRGB")), ("/BitsPerComponent", new PdfInteger(8)), ("/Filter", new PdfName(filter)) };
        // The JPEG bytes go in unchanged under /DCTDecode. The three bytes under /JBIG2Decode give
        // an image that cannot be decoded.
        var jpeg = Stream(Picture(4, 3, SkiaSharp.SKEncodedImageFormat.Jpeg), Image("/DCTDecode"));
        var unreadable = Stream(new byte[] { 1, 2, 3 }, Image("/JBIG2Decode"));
        // Helvetica-Bold is one of the standard Type 1 fonts, so no font file is embedded.
        var font = new PdfDictionary(doc) { Elements = { ["/Type"] = new PdfName("/Font"), ["/Subtype"] = new PdfName("/Type1"), ["/BaseFont"] = new PdfName("/Helvetica-Bold") } };
        page.Resources.Elements["/Font"] = new PdfDictionary(doc) { Elements = { ["/F1"] = font } };
        page.Resources.Elements["/XObject"] = new PdfDictionary(doc) { Elements = { ["/Fm1"] = form.Reference, ["/Im1"] = jpeg.Reference, ["/Im2"] = unreadable.Reference } };
        // q and Q confine the red fill, blue stroke and 2-point width to the triangle drawn by B,
        // and the rectangle is then filled green. Each cm places what follows: the JPEG on a 40 by
        // 30 box at (100, 500) and the form at (300, 400). The unreadable image is drawn with no
        // cm of its own.
        page.Elements["/Contents"] = Stream(Text(
            "q 1 0 0 rg 0 0 1 RG 2 w 100 700 m 200 700 l 150 780 l h B Q 0 1 0 rg 300 700 100 50 re f "
            + "BT /F1 12 Tf 100 600 Td (Hello) Tj ET q 40 0 0 30 100 500 cm /Im1 Do Q q /Im2 Do Q q 1 0 0 1 300 400 cm /Fm1 Do Q")).Reference;

        // The appearance strokes a line across its 200 by 20 box, and the widget's /Rect (72, 100,
        // 272, 120) places that box on the page.
        var appearance = Stream(Text("0 0 1 RG 0 0 m 200 20 l S"), ("/Subtype", new PdfName("/Form")), ("/BBox", Numbers(0, 0, 200, 20)));
        var signature = new PdfDictionary(doc)
        {
            Elements = { ["/Type"] = new PdfName("/Annot"), ["/Subtype"] = new PdfName("/Widget"), ["/FT"] = new PdfName("/Sig"), ["/T"] = new PdfString("sig"),
                ["/Rect"] = Numbers(72, 100, 272, 120), ["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = appearance.Reference } } }
        };
        // The widget serves as its own field, named sig, and is listed both in /Annots and in the
        // AcroForm /Fields.
        doc.Internals.AddObject(signature);
        page.Elements["/Annots"] = new PdfArray(doc, signature.Reference);
        var acroForm = new PdfDictionary(doc) { Elements = { ["/Fields"] = new PdfArray(doc, signature.Reference) } };
        doc.Internals.Catalog.Elements["/AcroForm"] = acroForm;
        return Save(doc);
    }

    /// <summary>
    /// A picture of one colour, encoded.
    /// </summary>
    public static byte[] Picture(int width, int height, SkiaSharp.SKEncodedImageFormat format)
    {
        // Fills the whole bitmap with red and encodes it at quality 90 in the given format.
        using var bitmap = new SkiaSharp.SKBitmap(width, height);
        bitmap.Erase(SkiaSharp.SKColors.Red);
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    /// <summary>
    /// An XFA form of one A4 page whose template draws, in the page subform at (10pt, 20pt),
    /// a bold text, a rectangle, a line, a half arc, a 2x2 PNG and a rich text with a link.
    /// </summary>
    public static byte[] XfaDraws()
    {
        // Builds one draw element at x 0 and the given y, in points, with an optional font element
        // before its value.
        string Draw(string name, double y, double w, double h, string value, string font = "")
            => $"<draw name='{name}' x='0pt' y='{y}pt' w='{w}pt' h='{h}pt'>{font}<value>{value}</value></draw>";
        // The pageSet gives a single A4 content area, and the page1 subform's offset of (10pt,
        // 20pt) applies to every draw inside it.
        var template = "<template xmlns='http://www.xfa.org/schema/xfa-template/3.3/'><subform name='form1'>"
            + "<pageSet><pageArea name='Page1'><contentArea w='210mm' h='297mm'/></pageArea></pageSet><subform name='page1' x='10pt' y='20pt'>"
            + Draw("title", 0, 200, 20, "<text>Title</text>", "<font typeface='Helvetica' size='12pt' weight='bold'/>")
            + Draw("box", 40, 100, 50, "<rectangle><edge thickness='2pt'><color value='0,0,255'/></edge><fill><color value='255,0,0'/></fill></rectangle>")
            + Draw("rule", 100, 100, 0, "<line/>")
            + Draw("arc", 120, 40, 40, "<arc startAngle='0' sweepAngle='180'/>")
            + Draw("picture", 200, 40, 30, "<image contentType='image/png'>" + System.Convert.ToBase64String(Picture(2, 2, SkiaSharp.SKEncodedImageFormat.Png)) + "</image>")
            + Draw("link", 300, 200, 20, "<exData contentType='text/html'><body xmlns='http://www.w3.org/1999/xhtml'><p>See <a href='https://example.org/'>the site</a></p></body></exData>")
            + "</subform></subform></template>";
        var doc = new PdfDocument();
        doc.AddPage();
        var packet = new PdfDictionary(doc);
        packet.CreateStream(System.Text.Encoding.UTF8.GetBytes(template));
        doc.Internals.AddObject(packet);
        // The /XFA array pairs a packet name with its stream. Only the template packet is present
        // and /Fields is empty, so the document has no AcroForm fields.
        var acroForm = new PdfDictionary(doc) { Elements = { ["/Fields"] = new PdfArray(doc), ["/XFA"] = new PdfArray(doc, new PdfString("template"), packet.Reference) } };
        doc.Internals.Catalog.Elements["/AcroForm"] = acroForm;
        return Save(doc);
    }

    /// <summary>
    /// Two A4 pages; the first holds one annotation of each kind: a reviewed note with a popup
    /// and a reply, free text, line, square (with an appearance stream), circle, polygon,
    /// polyline, highlight, stamp, ink (a markup without its own class) and links to a URI, to
    /// the second page (by a go-to action, and by a destination only) and to a file.
    /// </summary>
    public static byte[] Annotations()
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var second = doc.AddPage();
        var annots = new PdfArray(doc);
        page.Elements["/Annots"] = annots;
        PdfArray Numbers(params double[] values) => new PdfArray(doc, System.Array.ConvertAll(values, v => (PdfItem)new PdfReal(v)));
        // Adds an annotation 60 by 40 points whose top-left corner is (left, top) and appends it
        // to the first page's /Annots. For example, (50, 800) gives /Rect [50 760 110 800].
        PdfDictionary Annot(string subtype, double left, double top, params (string Key, PdfItem Value)[] entries)
        {
            var dict = new PdfDictionary(doc);
            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName(subtype);
            dict.Elements["/Rect"] = Numbers(left, top - 40, left + 60, top);
            foreach (var (key, value) in entries) dict.Elements[key] = value;
            doc.Internals.AddObject(dict);
            annots.Elements.Add(dict.Reference);
            return dict;
        }
        // Builds an action dictionary whose /S names the action type and whose one other key holds
        // its target.
        PdfDictionary Action(string type, string key, PdfItem value) => new PdfDictionary(doc) { Elements = { ["/S"] = new PdfName(type), [key] = value } };

        var note = Annot("/Text", 50, 800, ("/T", new PdfString("Ann")), ("/Contents", new PdfString("A note")), ("/Subj", new PdfString("Review")), ("/Name", new PdfName("/Comment")),
            ("/StateModel", new PdfString("Review")), ("/State", new PdfString("Accepted")), ("/C", Numbers(1, 1, 0)), ("/CA", new PdfReal(0.5)));
        // The popup points to its note through /Parent, and the note points back through /Popup.
        var popup = Annot("/Popup", 120, 800, ("/Parent", note.Reference), ("/Open", new PdfBoolean(true)));
        note.Elements["/Popup"] = popup.Reference;
        // /IRT makes this note a reply to the first one.
        Annot("/Text", 50, 740, ("/IRT", note.Reference), ("/T", new PdfString("Bob")), ("/Contents", new PdfString("Agreed")));
        // /DA sets 14-point red text for the free text, and /IC gives it a blue interior colour.
        Annot("/FreeText", 50, 680, ("/DA", new PdfString("/Helv 14 Tf 1 0 0 rg")), ("/IC", Numbers(0, 0, 1)), ("/Contents", new PdfString("Free")));
        Annot("/Line", 50, 620, ("/L", Numbers(50, 600, 110, 580)), ("/LE", new PdfArray(doc, new PdfName("/OpenArrow"), new PdfName("/Circle"))), ("/IC", Numbers(0, 1, 0)));
        var appearance = new PdfDictionary(doc) { Elements = { ["/Subtype"] = new PdfName("/Form"), ["/BBox"] = Numbers(0, 0, 60, 40) } };
        appearance.CreateStream(System.Text.Encoding.Latin1.GetBytes("1 0 0 RG 0 0 60 40 re S"));
        doc.Internals.AddObject(appearance);
        // /BE with style C and intensity 1 requests a cloudy border, while the square's own
        // appearance stream strokes its box in red.
        Annot("/Square", 50, 560, ("/IC", Numbers(1, 0, 0)), ("/BE", new PdfDictionary(doc) { Elements = { ["/S"] = new PdfName("/C"), ["/I"] = new PdfInteger(1) } }),
            ("/AP", new PdfDictionary(doc) { Elements = { ["/N"] = appearance.Reference } }));
        Annot("/Circle", 50, 500);
        Annot("/Polygon", 50, 440, ("/Vertices", Numbers(50, 400, 110, 400, 80, 440)));
        Annot("/PolyLine", 50, 380, ("/Vertices", Numbers(50, 340, 110, 380)), ("/LE", new PdfArray(doc, new PdfName("/None"), new PdfName("/ClosedArrow"))));
        // The eight numbers are the four corners of the one highlighted area.
        Annot("/Highlight", 50, 320, ("/QuadPoints", Numbers(50, 320, 110, 320, 50, 280, 110, 280)));
        Annot("/Stamp", 50, 260, ("/Name", new PdfName("/Approved")));
        Annot("/Ink", 50, 200, ("/InkList", new PdfArray(doc, Numbers(50, 180, 100, 190))));
        Annot("/Link", 300, 800, ("/A", Action("/URI", "/URI", new PdfString("https://example.org/"))));
        // This go-to action and the bare /Dest below both target the second page, one fitting the
        // page and one at an /XYZ position.
        Annot("/Link", 300, 740, ("/A", Action("/GoTo", "/D", new PdfArray(doc, second.Reference, new PdfName("/Fit")))));
        Annot("/Link", 300, 680, ("/A", Action("/Launch", "/F", new PdfString("readme.txt"))));
        Annot("/Link", 300, 620, ("/Dest", new PdfArray(doc, second.Reference, new PdfName("/XYZ"), new PdfInteger(0), new PdfInteger(800), new PdfInteger(0))));
        return Save(doc);
    }

    /// <summary>
    /// An XFA form of one A4 page: a text, numeric, password, date, image and barcode field, and
    /// buttons whose click events ask a question and page down, set the focus, import and export
    /// an attachment, and submit in each format to a mail address and once elsewhere. With a
    /// broken template, the template packet is not well-formed XML.
    /// </summary>
    public static byte[] XfaForm(bool brokenTemplate = false)
    {
        // Each AcroForm field name is this prefix plus the XFA field name and [0], for example
        // form1[0].page1[0].name[0].
        const string prefix = "form1[0].page1[0].";
        // Each tuple gives the field's name, its AcroForm type, its XFA ui element and any extra
        // XML. The button rows carry click events built by Click.
        var fields = new (string Name, string Type, string Ui, string Extra)[]
        {
            ("name", "/Tx", "<textEdit hScrollPolicy='off'/>", ""),
            ("amount", "/Tx", "<numericEdit/>", ""),
            ("secret", "/Tx", "<passwordEdit/>", ""),
            ("when", "/Tx", "<dateTimeEdit/>", "<value><date/></value><format><picture>date{YYYY-MM-DD}</picture></format>"),
            ("photo", "/Btn", "<imageEdit/>", ""),
            ("code", "/Tx", "<barcode type='code128' textLocation='above' moduleWidth='0.25mm'/>", ""),
            ("ask", "/Btn", "<button/>", Click("<script contentType='application/x-javascript'>if (xfa.host.messageBox('Go on?', 'Ask', 2, 2) == 4) xfa.host.pageDown();</script>")),
            ("focus", "/Btn", "<button/>", Click("<script>xfa.host.setFocus('form1[0].page1[0].name[0]'); xfa.host.setFocus('form1[0].page1[0].later[0]');</script>")),
            ("attach", "/Btn", "<button/>", Click("<script>event.target.importDataObject('data');</script>")),
            ("open", "/Btn", "<button/>", Click("<script>event.target.exportDataObject({ cName: 'data', nLaunch: 2 });</script>")),
            ("xml", "/Btn", "<button/>", Click("<submit target='mailto:a@example.org' format='xml'/>")),
            ("xdp", "/Btn", "<button/>", Click("<submit target='mailto:a@example.org' format='xdp' xdpContent='datasets'/>")),
            ("pdf", "/Btn", "<button/>", Click("<submit target='mailto:a@example.org' format='pdf'/>")),
            ("urlencoded", "/Btn", "<button/>", Click("<submit target='mailto:a@example.org' format='urlencoded'/>")),
            ("web", "/Btn", "<button/>", Click("<submit target='https://example.org/' format='xml'/>")),
        };
        static string Click(string action) => "<event activity='click'>" + action + "</event>";
        // With brokenTemplate the closing </template> tag is left off, so the template packet is
        // not well-formed XML.
        var template = "<template xmlns='http://www.xfa.org/schema/xfa-template/3.3/'><subform name='form1'><subform name='page1'>"
            + string.Concat(fields.Select(f => $"<field name='{f.Name}'><ui>{f.Ui}</ui>{f.Extra}</field>")) + "</subform></subform>" + (brokenTemplate ? "" : "</template>");
        // The datasets give a value only to the name field.
        var datasets = "<xfa:datasets xmlns:xfa='http://www.xfa.org/schema/xfa-data/1.0/'><xfa:data><form1><page1><name>Ann</name></page1></form1></xfa:data></xfa:datasets>";

        return Xfa(template, datasets, fields.Select(f => (prefix + f.Name + "[0]", f.Type)).ToArray());
    }

    /// <summary>
    /// An XFA form of one A4 page with the packets and, one under the other, a widget for each
    /// AcroForm field (buttons are push buttons); the field "form1[0].page1[0].name[0]" holds "Ann".
    /// </summary>
    public static byte[] Xfa(string template, string datasets, params (string Name, string Type)[] fields)
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var annots = new PdfArray(doc);
        page.Elements["/Annots"] = annots;
        var acroFields = new PdfArray(doc);
        PdfDictionary Packet(string xml)
        {
            var packet = new PdfDictionary(doc);
            packet.CreateStream(System.Text.Encoding.UTF8.GetBytes(xml));
            doc.Internals.AddObject(packet);
            return packet;
        }
        // Stacks one widget per field, 200 by 20 points and 30 points apart from the top, so field
        // i spans y 800 − 30i to 820 − 30i.
        for (int i = 0; i < fields.Length; i++)
        {
            var field = new PdfDictionary(doc);
            field.Elements["/Type"] = new PdfName("/Annot");
            field.Elements["/Subtype"] = new PdfName("/Widget");
            field.Elements["/FT"] = new PdfName(fields[i].Type);
            // Button fields get the push-button flag 1 << 16, and other fields get no flags.
            field.Elements["/Ff"] = new PdfInteger(fields[i].Type == "/Btn" ? 1 << 16 : 0);
            field.Elements["/T"] = new PdfString(fields[i].Name);
            field.Elements["/Rect"] = new PdfArray(doc, new PdfReal(72), new PdfReal(800 - 30 * i), new PdfReal(272), new PdfReal(820 - 30 * i));
            // Only the name field receives a value, matching the datasets that XfaForm passes in.
            if (fields[i].Name == "form1[0].page1[0].name[0]") field.Elements["/V"] = new PdfString("Ann");
            doc.Internals.AddObject(field);
            annots.Elements.Add(field.Reference);
            // Each dictionary is both a widget on the page and an AcroForm field.
            acroFields.Elements.Add(field.Reference);
        }
        doc.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(doc)
        {
            Elements = { ["/Fields"] = acroFields, ["/DA"] = new PdfString("/Helv 10 Tf 0 g"),
                ["/XFA"] = new PdfArray(doc, new PdfString("template"), Packet(template).Reference, new PdfString("datasets"), Packet(datasets).Reference) }
        };
        return Save(doc);
    }

    /// <summary>
    /// Serializes the document into memory and returns the complete file's bytes.
    /// </summary>
    private static byte[] Save(PdfDocument doc)
    {
        var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }
}
