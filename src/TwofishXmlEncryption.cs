/*
 * Wraps an XML document in an XML Encryption style envelope. The document is serialized,
 * zlib-compressed, encrypted with Twofish in CBC mode and Base64-encoded, through a chain of
 * streams, into memory. The envelope records the caller's algorithm identifier, the exporting
 * version, a local timestamp and optional job and project names, followed by the Base64 text split
 * into lines by WriteBase64ToXML.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Ionic.Zlib;
using ManyMonkeys.Cryptography;

namespace CalreDex
{
    internal class TwofishXmlEncryption
    {
        #region Methods

        /// <summary>
        /// Generates an encrypted Xml document from an input xml plaintext document
        /// </summary>
        /// <param name="xmlDoc">The input plaintext document</param>
        /// <param name="key">The encryption key</param>
        /// <param name="iv">The initialization vector</param>
        internal static XmlDocument TwofishXmlEncrypt(XmlDocument xmlDoc, string version, string Job, string projectName, string encryption_method_urn, byte[] key, byte[] iv)
        {
            var twofish = new Twofish();
            twofish.Mode = CipherMode.CBC;

            // Declare transforms
            var base64 = new ToBase64Transform();
            // The same key and IV are needed to decrypt, and the IV is not written into the
            // result.
            var transform = twofish.CreateEncryptor(key, iv);

            // Create the resulting document
            var resultDoc = new XmlDocument();

            // The streams are chained so that each write flows from the XML writer through the
            // compressor, encryptor and Base64 encoder into memory. The outer streams stay open
            // until the inner ones have been flushed.
            using (var encoded_text = new MemoryStream())
            {
                using (var base64_enc = new CryptoStream(encoded_text, base64, CryptoStreamMode.Write))
                {
                    using (var encrypt = new CryptoStream(base64_enc, transform, CryptoStreamMode.Write))
                    {
                        // leaveOpen set to true keeps the encryptor open when the compressor is
                        // disposed, so its final block can still be flushed afterwards.
                        using (var compress = new ZlibStream(encrypt, CompressionMode.Compress, true))
                        {
                            // Writes UTF-8 without a byte-order mark and throws on invalid
                            // characters; CloseOutput false leaves the compressor open after the
                            // writer is disposed.
                            var xsetting = new System.Xml.XmlWriterSettings
                                { Encoding = new System.Text.UTF8Encoding(false, true), CloseOutput = false };

                            using (var writer = System.Xml.XmlWriter.Create(compress, xsetting))
                            {
                                xmlDoc.WriteTo(writer);
                            }

                            // A finish flush ends the zlib stream as the using block disposes it,
                            // before the cipher's last block is written.
                            compress.FlushMode = FlushType.Finish;
                        }
                        // Writes the padded final CBC block. This has to follow the compressor's
                        // disposal, or the trailing compressed bytes would be missing.
                        encrypt.FlushFinalBlock();

                        // Add the document element
                        resultDoc.LoadXml("<?xml version='1.0' ?>" +
                                          "<EncryptedData Type='http://www.isi.edu/in-notes/iana/assignments/media-types/text/xml' xmlns='http://www.w3.org/2001/04/xmlenc#'></EncryptedData>");

                        // Add root element
                        var root = resultDoc.DocumentElement;

                        // Add Encryption Method Element
                        var methodElem = resultDoc.CreateElement("EncryptionMethod");
                        methodElem.SetAttribute("Algorithm", encryption_method_urn);
                        root.AppendChild(methodElem);

                        // Add Cipher Data
                        var cipher_data_elem = resultDoc.CreateElement("CipherData");
                        cipher_data_elem.SetAttribute("ExportedFrom", version);
                        root.AppendChild(cipher_data_elem);

                        // Cipher Data / Timestamp
                        var timeElement = resultDoc.CreateElement("Timestamp");
                        // Uses the round-trip format of the local time, which includes its offset
                        // from UTC.
                        var textNode = resultDoc.CreateTextNode(DateTime.Now.ToString("O"));
                        cipher_data_elem.AppendChild(timeElement);
                        cipher_data_elem.LastChild.AppendChild(textNode);

                        // Cipher Data / Job
                        if (!string.IsNullOrEmpty(Job))
                        {
                            // The Job and ProjectName elements are omitted when the values are
                            // null or empty.
                            var jobElement = resultDoc.CreateElement("Job");
                            textNode = resultDoc.CreateTextNode(Job);
                            cipher_data_elem.AppendChild(jobElement);
                            cipher_data_elem.LastChild.AppendChild(textNode);
                        }

                        // Cipher Data / ProjectName
                        if (!string.IsNullOrEmpty(projectName))
                        {
                            var projectNameElement = resultDoc.CreateElement("ProjectName");
                            textNode = resultDoc.CreateTextNode(projectName);
                            cipher_data_elem.AppendChild(projectNameElement);
                            cipher_data_elem.LastChild.AppendChild(textNode);
                        }

                        // Cipher Data / Cipher Value (the encrypted content)
                        var cipherElement = resultDoc.CreateElement("CipherValue");
                        // Marks the cipher text as holding compressed data, so a reader must
                        // inflate it after decrypting.
                        cipherElement.SetAttribute("Compressed", bool.TrueString);
                        cipher_data_elem.AppendChild(cipherElement);

                        WriteBase64ToXML(cipherElement, encoded_text);
                    }
                }
            }

            return resultDoc;
        }

        #endregion

        private static void WriteBase64ToXML(XmlElement textElem, MemoryStream encoded_text)
        {
            // write as Base64 with line breaks every 72 characters
            encoded_text.Seek(0, SeekOrigin.Begin);

            bool eof = false;

            int totalBytesRead = 0;
            while (!eof)
            {
                const int nBytes = 72;
                var b72Bytes = new byte[nBytes];
                // The memory stream holds Base64 text, so each byte is one ASCII character.
                // Reading 72 bytes at a time gives lines of 72 characters, each added as a text
                // node ending in a newline.
                var numRead = encoded_text.Read(b72Bytes, 0, nBytes);
                totalBytesRead += numRead;
                if (numRead > 0)
                {
                    var b72 = "";
                    for (int i = 0; i < numRead; i++)
                    {
                        b72 += ((char)b72Bytes[i]).ToString();
                    }

                    b72 += "\n";

                    var textNode = textElem.OwnerDocument.CreateTextNode(b72);
                    textElem.AppendChild(textNode);
                }

                // A short read ends the loop: 150 characters give lines of 72, 72 and 6, while
                // exactly 144 need a third read of 0 bytes, which adds nothing.
                if (numRead < nBytes)
                {
                    eof = true;
                }
            }
        }
    }
}
