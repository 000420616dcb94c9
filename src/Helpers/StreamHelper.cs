/*
 * Copies a seekable stream's entire contents, read from position zero, into a byte array.
 */
using System.IO;

namespace DalvaNex.Client.Helpers
{
    public static class StreamHelper
    {
        public static byte[] AsBytes(this Stream stream)
        {
            if (stream == null)
                return null;

            byte[] bytes = new byte[stream.Length];
            stream.Position = 0;
            int offset = 0, read;
            // Read may return fewer bytes than requested, so the loop continues until the array is
            // full or Read returns 0.
            while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0)
                offset += read;
            return bytes;
        }
    }
}
