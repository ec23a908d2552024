/*
 * Decrypts an XML document whose single CipherValue element holds Base64 text encrypted with
 * Twofish in CBC mode, and returns the plaintext XML as a new document. When the value is marked
 * compressed, the decrypted bytes are zlib-inflated before parsing. TwofishXmlDecrypt first checks
 * the CipherData element's ExportedFrom attribute. It then streams the Base64 text in chunks
 * through decoding and decryption while a progress form counts characters, and calls RemovePadding
 * to trim trailing padding before the XML is parsed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ionic.Zlib;
using ManyMonkeys.Cryptography;

namespace CalreDex
{
    internal class TwofishXmlDecryption
    {
        /// <summary>
        /// Returns xmlDoc itself, unchanged, unless there is exactly one CipherData and exactly one
        /// CipherValue element. The key and iv are passed straight to CreateDecryptor.
        /// </summary>
        internal static XmlDocument TwofishXmlDecrypt(XmlDocument xmlDoc, byte[] key, byte[] iv)
        {
            var xmlElementList = xmlDoc.GetElementsByTagName("CipherData");

            if (xmlElementList.Count != 1)
            {
                return xmlDoc;
            }

            var xmlEncryptedNode = xmlElementList.Item(0);
            var attributes = xmlEncryptedNode.Attributes;

            if (attributes != null)
            {
                foreach (XmlAttribute xmlAttribute in attributes)
                {
                    // Any ExportedFrom value containing the substring Revit stops the import with
                    // CyclicFileImportException before any decryption work.
                    if (xmlAttribute.Name == "ExportedFrom" && xmlAttribute.Value.Contains("Revit"))
                    {
                        throw new CyclicFileImportException();
                    }
                }
            }

            var xmlCipherList = xmlDoc.GetElementsByTagName("CipherValue");

            if (xmlCipherList.Count != 1)
            {
                return xmlDoc;
            }

            var compressed = false;
            var xmlEncryptedValue = xmlCipherList.Item(0);
            attributes = xmlEncryptedValue.Attributes;

            if (attributes != null)
            {
                foreach (XmlAttribute xmlAttribute in attributes)
                {
                    // Only the exact, case-sensitive value True selects the compressed path. Any
                    // other value, or a missing attribute, means uncompressed.
                    if (xmlAttribute.Name == "Compressed" && xmlAttribute.Value == "True")
                    {
                        compressed = true;
                        break;
                    }
                }
            }

            var objTwoFish = new Twofish { Mode = CipherMode.CBC };
            var xmlDocDecrypted = new XmlDocument();

            var encryptedValue = xmlEncryptedValue.InnerText;

            if (!compressed)
            {
                // The streams are chained for writing. Text written to streamRead is
                // Base64-decoded, passed through the Twofish decryptor, and the plaintext lands in
                // streamOutput.
                using (var streamOutput = new MemoryStream())
                using (var streamDecrypt = new CryptoStream(streamOutput, objTwoFish.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                using (var streamRead = new CryptoStream(streamDecrypt, new FromBase64Transform(), CryptoStreamMode.Write))
                {
                    using (ProgressForm progressForm = new ProgressForm(encryptedValue.Length))
                    {
                        progressForm.Label = RevitRoundtrip.DecodingRoundtripInformation;
                        progressForm.ShowModeless();
                        progressForm.Refresh();

                        // Example: 20000 characters are written as chunks of 8192, 8192 and 3616
                        // at offsets 0, 8192 and 16384. The progress count shown is the offset
                        // before each chunk.
                        for (int idx = 0; idx < encryptedValue.Length; idx += 8192)
                        {
                            progressForm.UpdateCount(idx);

                            int length = Math.Min(8192, encryptedValue.Length - idx);
                            byte[] chunk = Encoding.ASCII.GetBytes(encryptedValue.Substring(idx, length));

                            streamRead.Write(chunk, 0, chunk.Length);
                        }
                    }

                    // Finalizes the Base64 transform and, through the chain, the decryptor; the
                    // plaintext in streamOutput is complete only after this call.
                    streamRead.FlushFinalBlock();

                    // RemovePadding leaves the position at 0, which the reader needs in order to
                    // parse from the start.
                    RemovePadding(streamOutput);
                    var readerDecrypted = new XmlTextReader(streamOutput);
                    readerDecrypted.XmlResolver = null;
                    xmlDocDecrypted.Load(readerDecrypted);
                }
            }
            else
            {
                using (var streamCompressed = new MemoryStream())
                {
                    using (var streamDecompress = new ZlibStream(streamCompressed, CompressionMode.Decompress, true))
                    using (var streamOutput = new MemoryStream())
                    using (var streamDecrypt = new CryptoStream(streamOutput, objTwoFish.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                    using (var streamRead = new CryptoStream(streamDecrypt, new FromBase64Transform(), CryptoStreamMode.Write))
                    {
                        using (ProgressForm progressForm = new ProgressForm(encryptedValue.Length))
                        {
                            progressForm.Label = RevitRoundtrip.DecodingRoundtripInformation;
                            progressForm.ShowModeless();
                            progressForm.Refresh();

                            for (int idx = 0; idx < encryptedValue.Length; idx += 8192)
                            {
                                progressForm.UpdateCount(idx);

                                int length = Math.Min(8192, encryptedValue.Length - idx);
                                byte[] chunk = Encoding.ASCII.GetBytes(encryptedValue.Substring(idx, length));

                                streamRead.Write(chunk, 0, chunk.Length);
                            }
                        }

                        streamRead.FlushFinalBlock();

                        RemovePadding(streamOutput);
                        // GetBuffer returns the whole internal array, so the count is limited to
                        // Length to skip unused capacity.
                        streamDecompress.Write(streamOutput.GetBuffer(), 0, (int)(streamOutput.Length));
                    }

                    var settings = new XmlReaderSettings();

                    settings.IgnoreComments = true;
                    settings.IgnoreWhitespace = true;
                    settings.IgnoreProcessingInstructions = true;

                    // The inflating stream left streamCompressed positioned at its end, so it is
                    // rewound before parsing.
                    streamCompressed.Position = 0;

                    var reader = XmlReader.Create(streamCompressed, settings);
                    xmlDocDecrypted.Load(reader);
                }
            }

            return xmlDocDecrypted;
        }

        /// <summary>
        /// Reads the byte just before the current position as a padding length n. If n is below 16
        /// and the n-1 bytes before it are all zero, the stream is truncated to drop those n bytes;
        /// otherwise its length stays. Example: position 48, last byte 4 and bytes 44 to 46 zero
        /// cut the length to 44. A last byte of 0 pushes paddingIndex past paddedLength, so nothing
        /// is cut. The position always ends at 0.
        /// </summary>
        private static void RemovePadding(Stream paddedStream)
        {
            var paddedLength = paddedStream.Position - 1;
            paddedStream.Seek(paddedLength, SeekOrigin.Begin);

            var paddingLength = paddedStream.ReadByte();

            if (paddingLength < 16) // Possible padding found, but verify the padding bytes in reverse 0 except = padding length
            {
                var paddingIndex = paddedLength - paddingLength + 1;
                paddedStream.Seek(paddingIndex, SeekOrigin.Begin);

                for (; paddingIndex < paddedLength; paddingIndex++)
                {
                    var bite = paddedStream.ReadByte();
                    if (bite != 0)
                    {
                        break;
                    }
                }

                if (paddingIndex == paddedLength)
                {
                    paddedStream.SetLength(paddedLength - paddingLength + 1);
                }
            }

            paddedStream.Seek(0, SeekOrigin.Begin);
        }
    }
}
