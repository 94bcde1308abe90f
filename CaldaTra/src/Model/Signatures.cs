/*
 * Records that carry a signature's state, the details of a certificate and which signer details to
 * show, gathered in SignatureDetails for JSON. CertificateDetails is filled by copying five
 * properties of an X509Certificate2. SignatureData and CertificateDetails are records, so
 * instances holding equal values compare equal.
 */
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace CaldaTra
{
    public record SignatureData
    {
        [JsonProperty("signed")]
        public bool Signed { get; set; }

        [JsonProperty("valid")]
        public bool Valid { get; set; }

        [JsonProperty("signedName")]
        public string SignedName { get; set; }

        [JsonProperty("signedDate")]
        public string SignedDate { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("contact")]
        public string Contact { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("modificationStatus")]
        public int ModificationStatus { get; set; }

        [JsonProperty("signerStatus")]
        public int SignerStatus { get; set; }

        [JsonProperty("timeValidityStatus")]
        public int TimeValidityStatus { get; set; }
    }

    public record CertificateDetails
    {
        /// <summary>
        /// Newtonsoft uses this public parameterless constructor when reading JSON and then sets
        /// the properties one by one; the other constructor takes a certificate.
        /// </summary>
        public CertificateDetails() { }

        /// <summary>
        /// A missing certificate leaves every detail empty.
        /// </summary>
        public CertificateDetails(X509Certificate2 cert)
        {
            // SimpleName with false takes the subject's simple name, such as its common name, not
            // the issuer's.
            DisplayName = cert?.GetNameInfo(X509NameType.SimpleName, false);
            Issuer = cert?.Issuer;
            Subject = cert?.Subject;
            SerialNumber = cert?.SerialNumber;
            FriendlyName = cert?.FriendlyName;
        }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }
    }

    public class SignatureInfoSettings
    {
        [JsonProperty("useName")]
        public bool UseName { get; set; }

        [JsonProperty("useReason")]
        public bool UseReason { get; set; }

        [JsonProperty("useDate")]
        public bool UseDate { get; set; }
    }

    /// <summary>
    /// Unlike the records it holds, this is a class, so two instances compare by reference even
    /// when their details are equal.
    /// </summary>
    public class SignatureDetails
    {
        [JsonProperty("certDetails")]
        public CertificateDetails CertDetails { get; set; }

        [JsonProperty("signaturePreview")]
        public SignatureData SignaturePreview { get; set; }

        [JsonProperty("infoToShow")]
        public SignatureInfoSettings InfoToShow { get; set; }
    }
}
