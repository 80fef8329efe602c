/*
 * Converts between strings and gzip-compressed UTF-8 byte arrays for DVData's save files, logging
 * the sizes at each conversion.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VALVOLIX.IO {
    public static class DVDataCompressor {
        private const int BufferSize = 4096;

        public static byte[] Compress(string text) {
            // Null or empty text yields null rather than a compressed empty payload.
            if (string.IsNullOrEmpty(text)) {
                DVConsole.LogError("[DVDataCompressor] Cannot compress null or empty string");
                return null;
            }

            using (var memoryStream = new MemoryStream()) {
                byte[] buffer = Encoding.UTF8.GetBytes(text);

                byte[] compressed;
                // leaveOpen is true because disposing the gzip stream writes its final block, so
                // ToArray must run on the memory stream after this block closes.
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true)) {
                    gzipStream.Write(buffer, 0, buffer.Length);
                }
                compressed = memoryStream.ToArray();
                DVConsole.Log($"[DVDataCompressor] From {buffer.Length} to {compressed.Length} bytes");
                return compressed;
            }
        }

        public static string Decompress(byte[] bytes) {
            // Returns an empty string, not null, so an empty file reaches DVData.LoadAbsolute's
            // caller as "".
            if (bytes == null || bytes.Length == 0) {
                DVConsole.LogError("[DVDataCompressor] Cannot decompress null or empty byte array");
                return "";
            }

            using (var memoryStream = new MemoryStream(bytes)) {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress)) {
                    byte[] inputBuffer = new byte[BufferSize];
                    char[] outputBuffer = new char[BufferSize];
                    // A stateful decoder is used because one multi-byte UTF-8 character can
                    // straddle two 4096-byte reads; it keeps the partial bytes until the next
                    // chunk completes them.
                    var decoder = Encoding.UTF8.GetDecoder();
                    var stringBuilder = new StringBuilder();

                    while (true) {
                        int bytesRead = gzipStream.Read(inputBuffer, 0, inputBuffer.Length);
                        if (bytesRead == 0) {
                            break;
                        }

                        int charsDecoded = decoder.GetChars(inputBuffer, 0, bytesRead, outputBuffer, 0, false);
                        stringBuilder.Append(outputBuffer, 0, charsDecoded);
                    }

                    DVConsole.Log($"[DVDataCompressor] Decompressed: {bytes.Length} bytes into {stringBuilder.Length} string");

                    return stringBuilder.ToString();
                }
            }
        }
    }
}
