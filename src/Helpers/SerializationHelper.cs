using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;

namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// Stores objects as base64 text of gzip-compressed DataContract JSON; Deserialize reverses
    /// Serialize.
    /// </summary>
    public class SerializationHelper
    {
        /// <summary>
        /// Serializes an object into a compressed gzip, base64 string.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <returns>A string representation of the serialized object.</returns>
        public string Serialize(object obj)
        {
            string json = string.Empty;
            // A null object gives an empty string, which Deserialize cannot read back.
            if (obj == null)
                return json;

            using (var ms = new MemoryStream())
            {
                using (var sw = new GZipStream(ms, CompressionMode.Compress))
                {
                    var serializer = new DataContractJsonSerializer(obj.GetType());
                    serializer.WriteObject(sw, obj);
                }
                // Read after the gzip stream is disposed, since the compressed data is complete
                // only once it is flushed and closed.
                json = Convert.ToBase64String(ms.ToArray());
            }

            return json;
        }

        /// <summary>
        /// Deserialize the encoded, compressed string from Serialize.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="toType"></param>
        /// <returns>An object that is the type toType</returns>
        public object Deserialize(string json, Type toType)
        {
            using (var ms = new MemoryStream())
            {
                // Throws FormatException on text that is not valid base64.
                var decompressed = Convert.FromBase64String(json);
                ms.Write(decompressed, 0, decompressed.Length);
                // The stream must be rewound before decompression or nothing is read.
                ms.Position = 0;

                using (var sw = new GZipStream(ms, CompressionMode.Decompress))
                {
                    var serializer = new DataContractJsonSerializer(toType);
                    return serializer.ReadObject(sw);
                }
            }
        }
    }
}
