using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace WelvitorUtils
{
    /// <summary>
    /// A signature profile: a JSON object with the signer's "name", "reason", "location" and
    /// "contact", and a "cabinet" object of named entries, each a base64 string of bytes. The
    /// "kProfileCert" entry holds the signer's certificate as CMS SignedData.
    /// </summary>
    public class WelvitorSignatureProfile
    {
        public abstract class Entry { }

        public class BinaryValue : Entry
        {
            public BinaryValue(byte[] value)
            {
                Value = value;
            }

            public byte[] Value { get; }
        }

        public class ProfileCabinet
        {
            public IDictionary<string, Entry> Value { get; } = new Dictionary<string, Entry>();
        }

        public WelvitorSignatureProfile(Stream stream)
        {
            using var reader = new StreamReader(stream);
            var profile = JObject.Parse(reader.ReadToEnd());
            Name = (string)profile["name"];
            Reason = (string)profile["reason"];
            Location = (string)profile["location"];
            Contact = (string)profile["contact"];
            foreach (var entry in (JObject)profile["cabinet"] ?? new JObject())
            {
                Cabinet.Value[entry.Key] = new BinaryValue(Convert.FromBase64String((string)entry.Value));
            }
        }

        public string Name { get; }
        public string Reason { get; }
        public string Location { get; }
        public string Contact { get; }
        public ProfileCabinet Cabinet { get; } = new ProfileCabinet();
    }
}
