/*
 * Builds SignatureWidget descriptions of PDF signature fields and attaches a signature handler to
 * an unsigned field from a JSON request. Create gathers signer details, certificates and
 * verification status. Update reads the certType and certData JSON, then either finds a
 * certificate in the current user's store by serial number or loads a Base64 PKCS#12 blob. It
 * configures the field and raises the static DocumentSigned event on success. Static helpers list
 * candidate signing identities, either from user-store certificates with private keys or from
 * signature profile files in a folder under the application-data directory.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Cms;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TallComponents.PDF;
using TallComponents.PDF.Annotations.Widgets;
using TallComponents.PDF.DigitalSignatures;
using TallComponents.PDF.Forms.Fields;

namespace CaldaTra
{
    public class SignatureWidgetCreator : WidgetCreator
    {
        public override BaseWidget Create(Page page, Widget widget)
        {
            SignatureField signatureField = widget.Field as SignatureField;
            List<CertificateDetails> certDetailsList = new List<CertificateDetails>();

            // A field with no Certificates collection yields an empty list, not null.
            if (signatureField.Certificates != null)
            {
                foreach (X509Certificate2 cert in signatureField.Certificates)
                {
                    certDetailsList.Add(new CertificateDetails(cert));
                }
            }

            // Status fields carry the integer values of the private enums at the end of the class,
            // so their member order is part of the output. SignedDate is cut to yyyy-MM-dd, and
            // Verify is run here and again in CalculateModificationStatus.
            SignatureWidget signatureWidget = new SignatureWidget
            {
                SignatureData = new SignatureData
                {
                    Signed = signatureField.IsSigned,
                    Valid = signatureField.Verify(),
                    SignedName = signatureField.SignedName,
                    SignedDate = signatureField.SignedDate.ToString("yyyy-MM-dd"),
                    Reason = signatureField.Reason,
                    Contact = signatureField.ContactInfo,
                    Location = signatureField.Location,
                    ModificationStatus = CalculateModificationStatus(signatureField),
                    SignerStatus = CalculateSignerStatus(signatureField),
                    TimeValidityStatus = CalculateTimeValidityStatus(signatureField),
                },
                Certificates = certDetailsList,
                Name = signatureField.FullName,
                Tooltip = signatureField.ToolTip,
                Visuals = new BaseVisualSettings
                {
                },
            };

            PopulateVisualSettings(signatureWidget, page, widget);
            return signatureWidget;
        }

        /// <summary>
        /// A failing Verify gives Invalid (2). A passing one gives Modified (4) when the document
        /// changed after signing, otherwise Valid (3).
        /// </summary>
        private static int CalculateModificationStatus(SignatureField field)
        {
            if (field.Verify())
            {
                if (field.DocumentModifiedAfterSigning)
                {
                    return (int)ModificationStatus.Modified;
                }
                else
                {
                    return (int)ModificationStatus.Valid;
                }
            }
            else
            {
                return (int)ModificationStatus.Invalid;
            }
        }

        /// <summary>
        /// Returns CurrentUser (0) for every field; the field is not inspected.
        /// </summary>
        private static int CalculateSignerStatus(SignatureField field)
        {
            return (int)SignerStatus.CurrentUser;
        }

        /// <summary>
        /// Returns NoTimestamp (0) for every field.
        /// </summary>
        private static int CalculateTimeValidityStatus(SignatureField field)
        {
            return (int)TimestampStatus.NoTimestamp;
        }

        /// <summary>
        /// The field must be a SignatureField; the as-cast gives null otherwise, and reading
        /// IsSigned then throws.
        /// </summary>
        public static bool IsSigned(Field field)
        {
            return (field as SignatureField).IsSigned;
        }

        public override bool Update(Field field, XfaWidgetProperty property)
        {
            bool result = false;
            SignatureField signatureField = field as SignatureField;

            // Signed fields and non-signature fields are left alone and return false, so this
            // method does not re-sign a field.
            if (signatureField is not null && !signatureField.IsSigned)
            {
                if (string.IsNullOrEmpty(property.Value))
                {
                    return false;
                }

                Log.Debug("Signing document");
                // The expected shape is certType "store" or "pfx", certData and password. certData
                // is typed as object because it holds a nested JSON object for "store" and a
                // string for "pfx".
                SignatureValue signatureValue = JsonConvert.DeserializeObject<SignatureValue>(property.Value);

                if (signatureValue.CertType == "store")
                {
                    // ToString on the parsed certData token yields its JSON text again, which is
                    // then read into CertData using its snake_case keys.
                    CertData certData = JsonConvert.DeserializeObject<CertData>(signatureValue.CertData.ToString());
                    // Whitespace is stripped from the serial number before lookup, so "0a 1b 2c"
                    // matches a store certificate with serial "0A1B2C".
                    X509Certificate2 cert = FindCertificateWithSerialNumber(new string(certData.SerialNumber.ToCharArray().Where(c => !Char.IsWhiteSpace(c)).ToArray()));

                    if (cert is null)
                    {
                        Log.Error("Couldn't find certificate with serial number {SerialNumber}", certData.SerialNumber);
                        return false;
                    }
                    result = SignWithCertificate(signatureField, cert, certData);
                }
                else if (signatureValue.CertType == "pfx")
                {
                    result = SignWithPfx(signatureField, signatureValue.CertData.ToString(), signatureValue.Password);
                }
                else
                {
                    // Any other certType is only logged, and result stays false.
                    Log.Error("Don't recognize certificate type {CertType}", signatureValue.CertType);
                }

                if (result)
                {
                    // Raised only after SignWithCertificate or SignWithPfx reports success, with
                    // this creator instance as sender.
                    DocumentSigned?.Invoke(this, new DocumentSignedArgs());
                }
            }
            return result;
        }

        /// <summary>
        /// The event is static, so one subscription receives signings from every instance.
        /// </summary>
        public static event EventHandler<DocumentSignedArgs> DocumentSigned;

        /// <summary>
        /// Options sent with a "store" request, read from snake_case JSON keys.
        /// </summary>
        private struct CertData
        {
            [JsonProperty("serial_number")]
            public string SerialNumber { get; set; }

            [JsonProperty("reason")]
            public string Reason { get; set; }

            [JsonProperty("location")]
            public string Location { get; set; }

            [JsonProperty("contact")]
            public string Contact { get; set; }

            [JsonProperty("use_date")]
            public bool UseDate { get; set; }

            [JsonProperty("use_distinguished_name")]
            public bool UseDistinguishedName { get; set; }

            [JsonProperty("use_graphic")]
            public bool UseGraphic { get; set; }

            [JsonProperty("use_labels")]
            public bool UseLabels { get; set; }

            [JsonProperty("use_location")]
            public bool UseLocation { get; set; }

            [JsonProperty("use_name")]
            public bool UseName { get; set; }

            [JsonProperty("use_reason")]
            public bool UseReason { get; set; }
        }

        /// <summary>
        /// Top-level request shape with camelCase keys; Password is read only for "pfx".
        /// </summary>
        private struct SignatureValue
        {
            [JsonProperty("certType")]
            public string CertType { get; set; }

            [JsonProperty("certData")]
            public object CertData { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }
        }

        /// <summary>
        /// Returns the inverse of IsSigned, with the same requirement that the field is a
        /// SignatureField.
        /// </summary>
        public static bool CanBeSigned(Field field)
        {
            return !(field as SignatureField).IsSigned;
        }

        /// <summary>
        /// Reads each file whose extension is exactly ".dsp" from a fixed folder under the roaming
        /// application-data directory. A profile that fails to load is logged and skipped. A
        /// missing folder is logged and yields an empty list, so callers never receive null.
        /// </summary>
        public static IList<WelvitorUtils.WelvitorSignatureProfile> GetProSigProfiles()
        {
            List<WelvitorUtils.WelvitorSignatureProfile> profiles = new List<WelvitorUtils.WelvitorSignatureProfile>();

            try
            {
                string configPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                configPath += @"\Welvitor\PDF Pro\14\Security\";
                IList<string> files = Directory.GetFiles(configPath);

                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file);

                    if (ext == ".dsp")
                    {
                        try
                        {

                            using var sigProfileStream = File.OpenRead(file);
                            WelvitorUtils.WelvitorSignatureProfile profile = new WelvitorUtils.WelvitorSignatureProfile(sigProfileStream);
                            profiles.Add(profile);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
            return profiles;
        }

        public static X509Certificate2 GetCertFromProfile(WelvitorUtils.WelvitorSignatureProfile profile)
        {
            // The profile certificate is stored as CMS signed data under the key "kProfileCert",
            // and BouncyCastle extracts the certificates embedded in it.
            WelvitorUtils.WelvitorSignatureProfile.Entry entry = profile.Cabinet.Value["kProfileCert"];
            WelvitorUtils.WelvitorSignatureProfile.BinaryValue certBinary = entry as WelvitorUtils.WelvitorSignatureProfile.BinaryValue;
            byte[] certBytes = certBinary.Value;
            CmsSignedData cmsSignedData = new(certBytes);
            var certCollection = cmsSignedData.GetCertificates("Collection");
            // A null selector matches every certificate in the collection.
            var certMatches = certCollection.GetMatches(null);

            // More than one certificate is only logged. The first match is still returned, and
            // null is returned when there is none.
            if (certMatches.Count > 1)
            {
                Log.Error("There should only be 1 certificate in the signature profile instead of {CertCount}", certMatches.Count);
            }

            foreach (var p in certMatches)
            {
                return new X509Certificate2((p as Org.BouncyCastle.X509.X509Certificate).GetEncoded());
            }

            return null;
        }

        /// <summary>
        /// Builds one preview per profile, with Signed and Valid set to true and the signing date
        /// set to today's local date.
        /// </summary>
        public static IList<SignatureDetails> GetListOfSignaturesFromProSigProfiles()
        {
            List<SignatureDetails> list = new List<SignatureDetails>();

            foreach (WelvitorUtils.WelvitorSignatureProfile profile in SignatureWidgetCreator.GetProSigProfiles())
            {
                X509Certificate2 cert = SignatureWidgetCreator.GetCertFromProfile(profile);
                SignatureDetails sigDetails = new SignatureDetails
                {
                    CertDetails = new CertificateDetails(cert),
                    SignaturePreview = new SignatureData
                    {
                        Signed = true,
                        Valid = true,
                        SignedName = profile.Name,
                        SignedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                        Reason = profile.Reason,
                        Location = profile.Location,
                        Contact = profile.Contact
                    }
                };
                list.Add(sigDetails);
            }
            return list;
        }

        /// <summary>
        /// Lists only current-user certificates that have a private key and also pass
        /// X509Certificate2.Verify.
        /// </summary>
        public static IList<SignatureDetails> GetListOfPossibleSignaturesToSignWith()
        {
            List<SignatureDetails> details = new List<SignatureDetails>();

            X509Store store = new X509Store(StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var certs = store.Certificates.Where(cert => cert.HasPrivateKey && cert.Verify());
                foreach (X509Certificate2 cert in certs)
                {
                    // Takes the first comma-separated Subject token containing "CN=" and removes
                    // that prefix, so "CN=Test Signer, O=Example" gives "Test Signer". With no CN
                    // token, the whole Subject is used.
                    string commonName = cert.Subject.Split(",")
                        .Where(token => token.Contains("CN="))
                        .FirstOrDefault(cert.Subject)
                        .Replace("CN=", "");

                    SignatureDetails sigDetails = new SignatureDetails
                    {
                        CertDetails = new CertificateDetails
                        {
                            DisplayName = commonName,
                            Issuer = cert.Issuer,
                            Subject = cert.Subject,
                            SerialNumber = cert.SerialNumber,
                            FriendlyName = cert.FriendlyName
                        },
                        InfoToShow = new SignatureInfoSettings
                        {
                            UseName = true,
                            UseReason = true,
                            UseDate = true
                        }
                    };
                    details.Add(sigDetails);
                }
            }
            finally
            {
                // Closed in finally so the store is released even if enumeration throws.
                store.Close();
            }
            return details;
        }

        private static X509Certificate2 FindCertificateWithSerialNumber(string serialNumber)
        {
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Serial numbers are compared ignoring case, and null is returned when no
                // certificate matches.
                return store.Certificates
                            .Cast<X509Certificate2>()
                            .FirstOrDefault(cert => cert.SerialNumber.Equals(serialNumber, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Builds the certificate chain with online revocation checking and installs a handler over
        /// it. It copies contact, reason and location from the request and gives each widget of the
        /// field a graphic signed appearance. It always returns true.
        /// </summary>
        private static bool SignWithCertificate(SignatureField field, X509Certificate2 cert, CertData certData)
        {
            X509Chain certChain = new X509Chain();
            certChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

            certChain.Build(cert);

            field.SignatureHandler = StandardSignatureHandler.Create(certChain);

            field.ContactInfo = certData.Contact;
            field.Reason = certData.Reason;
            field.Location = certData.Location;

            // Starts with no flags, and each Use option in the request adds its display flag; for
            // example, UseName and UseDate give Name | Date.
            DisplaySettings labels = 0;

            if (certData.UseName) labels |= DisplaySettings.Name;
            if (certData.UseDistinguishedName) labels |= DisplaySettings.DistinguishedName;
            if (certData.UseLabels) labels |= DisplaySettings.Labels;
            if (certData.UseLocation) labels |= DisplaySettings.Location;
            if (certData.UseReason) labels |= DisplaySettings.Reason;
            if (certData.UseDate) labels |= DisplaySettings.Date;

            foreach (var w in field.Widgets)
            {
                // This is a direct cast, so each widget of the field must be the library's
                // SignatureWidget or the cast throws.
                var sigWidget = (TallComponents.PDF.Annotations.Widgets.SignatureWidget)w;
                var appear = new SignatureAppearance
                {
                    Style = SignatureAppearanceStyle.Graphic,
                    DisplaySettings = labels,
                };
                sigWidget.SignedAppearance = appear;
            }
            return true;
        }

        private static bool SignWithPfx(SignatureField field, string pfx, string password)
        {
            try
            {
                // Strips an optional data-URL prefix before Base64 decoding. Malformed Base64 or a
                // store that fails to load throws, is logged below and gives false.
                byte[] rawData = Convert.FromBase64String(pfx.Replace("data:application/x-pkcs12;base64,", ""));
                using var stream = new MemoryStream(rawData);
                var store = new Pkcs12Store(stream, password);

                if (store is not null)
                {
                    field.SignatureHandler = StandardSignatureHandler.Create(store);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Members are numbered from Unknown = 0 to Modified = 4, and these numbers are sent in
        /// SignatureData.
        /// </summary>
        private enum ModificationStatus
        {
            Unknown,
            Blank,
            Invalid,
            Valid,
            Modified,
        }

        /// <summary>
        /// CurrentUser is 0 and is the only value produced.
        /// </summary>
        private enum SignerStatus
        {
            CurrentUser,
            TrustedContact,
            VerifiedByLTV,
            VerifiedByChain,
            UnknownContact
        }

        /// <summary>
        /// NoTimestamp is 0 and is the only value produced.
        /// </summary>
        private enum TimestampStatus
        {
            NoTimestamp,
            NotVerified,
            Timestamped,
            VerifiedByLTV
        }
    }
}
