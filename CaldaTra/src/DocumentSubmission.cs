/*
 * Turns an XFA submit request into bytes that are ready to send. ExtractSubmitData accepts only
 * mailto targets and strips the prefix to get the recipient. It then builds the output for the
 * requested format: the XML data cut out of the XDP export, an XDP export reduced to the requested
 * packets, the whole PDF written out, or URL-encoded name=value pairs. Text outputs are encoded as
 * UTF-8 or UTF-16, as the request asks. Any other target, format or encoding throws
 * NotImplementedException.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using TC = TallComponents.PDF;
using TCFormsFields = TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public class DocumentSubmission
    {
        public enum TargetType
        {
            Email,
            Other
        }

        public enum DataFormat
        {
            Xml,
            Xdp,
            Pdf,
            Xfd,
            UrlEncoded
        }

        public struct SubmitResult
        {
            public TargetType TargetType;
            public string Target;
            public DataFormat Format;
            public byte[] Data;
        }

        private const string emailPrefix = "mailto:";

        private readonly PdfKitDocProxy doc;

        public DocumentSubmission(PdfKitDocProxy doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Encoding.Unicode is little-endian UTF-16; GetBytes adds no byte order mark for either
        /// encoding.
        /// </summary>
        private byte[] Encode(string data, TCFormsFields.XfaTextEncoding encoding)
        {
            switch (encoding)
            {
                case TCFormsFields.XfaTextEncoding.UTF8:
                    return Encoding.UTF8.GetBytes(data);
                case TCFormsFields.XfaTextEncoding.UTF16:
                    return Encoding.Unicode.GetBytes(data);
                default:
                    throw new NotImplementedException("Unsupported encoding: " + encoding.ToString());
            }
        }

        /// <summary>
        /// The XML is written indented and with its declaration. The UTF-8 encoder is built without
        /// a byte order mark, but the default UnicodeEncoding emits one, so UTF-16 output starts
        /// with a BOM.
        /// </summary>
        private byte[] Encode(XmlDocument xml, TCFormsFields.XfaTextEncoding encoding)
        {
            Encoding xmlEncoding;
            switch (encoding)
            {
                case TCFormsFields.XfaTextEncoding.UTF8:
                    xmlEncoding = new System.Text.UTF8Encoding(false);
                    break;
                case TCFormsFields.XfaTextEncoding.UTF16:
                    xmlEncoding = new System.Text.UnicodeEncoding();
                    break;
                default:
                    throw new NotImplementedException("Unsupported encoding: " + encoding.ToString());
            }

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = xmlEncoding,
                Indent = true,
                OmitXmlDeclaration = false
            };
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // Disposing the writer flushes it before ToArray copies the bytes out of the stream.
            using (var writer = XmlWriter.Create(ms, settings))
            {
                xml.WriteTo(writer);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Registers the xdp and xfa prefixes used by the XPath queries in this class; any query
        /// run with this manager must use these same prefixes.
        /// </summary>
        private void LoadXdp(string data, out XmlDocument xmlDocument, out XmlNamespaceManager namespaceManager)
        {
            xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(data);
            namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            namespaceManager.AddNamespace("xdp", "http://ns.adobe.com/xdp/");
            namespaceManager.AddNamespace("xfa", "http://www.xfa.org/schema/xfa-data/1.0/");
        }

        private XmlDocument ExtractDataNode(string data)
        {
            LoadXdp(data, out XmlDocument xmlDocument, out XmlNamespaceManager namespaceManager);

            // Only the children of the data element are copied. Example: for xdp:xdp >
            // xfa:datasets > xfa:data > form1, the returned document has form1 as its root.
            XmlNode xmlData = xmlDocument.SelectSingleNode("//xfa:datasets/xfa:data", namespaceManager);
            // We return the whole document, but without the xdp:xdp wrapper
            XmlDocument retVal = new XmlDocument();
            foreach (XmlNode node in xmlData.ChildNodes)
            {
                XmlNode importNode = retVal.ImportNode(node, true);
                retVal.AppendChild(importNode);
            }

            return retVal;
        }

        /// <summary>
        /// xdpContent is split on whitespace, and each top-level child of the XDP root is kept only
        /// if its name ends with one of the parts. Example: "datasets template" keeps xfa:datasets
        /// and template but drops config. An empty xdpContent splits into one empty part, which
        /// every name ends with, so nothing is removed.
        /// </summary>
        private XmlDocument FilterXdp(string data, string xdpContent)
        {
            string[] xdpParts = xdpContent.Split();
            LoadXdp(data, out XmlDocument xmlDocument, out XmlNamespaceManager namespaceManager);

            // The children are copied into a list first, because removing nodes from the live
            // ChildNodes collection while iterating it would skip nodes.
            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes.Cast<XmlNode>().ToList())
            {
                bool includeElement = false;
                foreach (string part in xdpParts)
                {
                    if (node.Name.EndsWith(part))
                    {
                        includeElement = true;
                        break;
                    }
                }
                if (!includeElement)
                {
                    xmlDocument.DocumentElement.RemoveChild(node);
                }
            }
            return xmlDocument;
        }

        /// <summary>
        /// Writes the exported form data to memory and reads it back as UTF-8 text, which LoadXdp
        /// then parses.
        /// </summary>
        private string Export(TC.Actions.SubmitFormat format)
        {
            // This gets the form data from the CaldaTra document.
            TC.Forms.Data.FormData xmlData = doc.Export(format, true);
            System.IO.MemoryStream byteStream = new System.IO.MemoryStream();
            xmlData.Write(byteStream);
            return Encoding.UTF8.GetString(byteStream.ToArray());
        }

        // This is heavily inspired by the PdfKit way of exporting
        // Form data for url encoding.
        private string GenerateUrlEncodedSubmitData()
        {
            // Keeps the last dotted segment up to its last '['. Example: "form1.page1.name[0]" has
            // its segment start at 12 and its bracket at 16, which gives "name".
            Func<string, string> MakeFieldNameReadable = (string fullName) =>
                {
                    int lastSegmentBegin = fullName.LastIndexOf('.') + 1;
                    int lastOpeningBracket = fullName.LastIndexOf('[');
                    return fullName.Substring(lastSegmentBegin, lastOpeningBracket - lastSegmentBegin);
                };

            TC.Forms.Data.FormData xmlData = doc.Export(TC.Actions.SubmitFormat.XmlData, true);
            StringBuilder keyValuePairs = new StringBuilder();

            foreach (string name in xmlData.FullNames)
            {
                string value = xmlData[name];
                // A null value is treated as empty text, so the check below still works.
                if (value == null)
                {
                    value = string.Empty;
                }
                // Spaces are removed before the comparison, so "<value> </value>" is skipped as an
                // empty field too.
                if (value.Trim().Replace(" ", string.Empty) == "<value></value>")
                    continue;
                // Each name and value is escaped alone, so '&', '=' and '+' in them stay data.
                keyValuePairs.Append(Uri.EscapeDataString(MakeFieldNameReadable(name)));
                // Example: field "form1.x[0]" with value "a b" adds "x=a%20b&".
                keyValuePairs.Append("=");
                keyValuePairs.Append(Uri.EscapeDataString(value));
                keyValuePairs.Append("&");
            }
            // remove the last '&' character
            if (keyValuePairs.Length > 0)
                keyValuePairs.Length -= 1;

            // With no fields left, the result is an empty string.
            return keyValuePairs.ToString();
        }

        /// <summary>
        /// The target is checked first, so a target that is not mailto throws before any export
        /// work. Target holds the text after the "mailto:" prefix.
        /// </summary>
        public SubmitResult ExtractSubmitData(TCFormsFields.XfaSubmitEventArgs args)
        {
            SubmitResult result = new SubmitResult();
            // Determine target type
            if (args.Target.StartsWith(emailPrefix))
            {
                result.TargetType = TargetType.Email;
                result.Target = args.Target.Substring(emailPrefix.Length);
            }
            else
            {
                throw new NotImplementedException("Unsupported target type.");
            }

            // Determine output format
            switch (args.Format)
            {
                case TCFormsFields.XfaSubmitFormat.Xml:
                    // Both Xml and Xdp start from the XDP export; Xml keeps only the data
                    // contents, while Xdp keeps the requested packets.
                    string xmlData = Export(TC.Actions.SubmitFormat.Xdp);
                    XmlDocument document = ExtractDataNode(xmlData);
                    result.Data = Encode(document, args.TextEncoding);
                    result.Format = DataFormat.Xml;
                    break;
                case TCFormsFields.XfaSubmitFormat.Xdp:
                    string xdpData = Export(TC.Actions.SubmitFormat.Xdp);
                    XmlDocument filteredDocument = FilterXdp(xdpData, args.XdpContent);
                    result.Data = Encode(filteredDocument, args.TextEncoding);
                    result.Format = DataFormat.Xdp;
                    break;
                case TCFormsFields.XfaSubmitFormat.Pdf:
                    // PDF output is the written document bytes, and TextEncoding is not used for
                    // it.
                    System.IO.MemoryStream stream = doc.Write(true);
                    result.Data = stream.ToArray();
                    result.Format = DataFormat.Pdf;
                    break;
                case TCFormsFields.XfaSubmitFormat.UrlEncoded:
                    string urlEncoded = GenerateUrlEncodedSubmitData();
                    result.Data = Encode(urlEncoded, args.TextEncoding);
                    result.Format = DataFormat.UrlEncoded;
                    break;
                default:
                    throw new NotImplementedException("Form data is in unsupported format: " + args.Format.ToString());
            }

            return result;
        }
    }
}
