using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Ionic.Zlib;
using Xunit;

namespace CalreDex.Tests
{
    /// <summary>
    /// The transfer file cipher: zlib, then Twofish in CBC mode, then Base64, written by
    /// TwofishXmlEncryption and read by TwofishXmlDecryption.
    /// </summary>
    public class TwofishTests
    {
        [Fact]
        public void FileReadsBackWhetherOrNotTheCompressedDataFillsWholeBlocks()
        {
            XmlDocument whole = FindPayload(length => length % 16 == 0);
            XmlDocument part = FindPayload(length => length % 16 != 0);

            foreach (XmlDocument payload in new[] { whole, part })
            {
                XmlDocument file = WriteAndLoad(TwofishXmlEncryption.TwofishXmlEncrypt(payload, "Autodesk Revit 2022", "J1", "Sample",
                                                                                       "urn:twofish", new byte[16], new byte[16]));
                // no padding block after whole blocks, a part block padded out to a whole one
                int length = CompressedLength(payload);
                Assert.Equal((length + 15) / 16 * 16, Convert.FromBase64String(file.GetElementsByTagName("CipherValue")[0].InnerText).Length);

                Assert.Throws<CyclicFileImportException>(() => TwofishXmlDecryption.TwofishXmlDecrypt(file, new byte[16], new byte[16]));

                ((XmlElement)file.GetElementsByTagName("CipherData")[0]).SetAttribute("ExportedFrom", "SDS2 2022.10");
                XmlDocument read = TwofishXmlDecryption.TwofishXmlDecrypt(file, new byte[16], new byte[16]);
                Assert.Equal(payload.DocumentElement.OuterXml, read.DocumentElement.OuterXml);
            }
        }

        // The first payload of a growing series whose compressed bytes have a length that fits.
        private static XmlDocument FindPayload(Func<int, bool> fits)
        {
            var random = new Random(7);
            var text = new StringBuilder();
            while (true)
            {
                text.Append((char)('a' + random.Next(26)));
                var doc = new XmlDocument();
                doc.LoadXml("<RevitIntegration><Model><Element>" + text + "</Element></Model></RevitIntegration>");
                if (fits(CompressedLength(doc)))
                {
                    return doc;
                }
            }
        }

        // The length of the zlib stream the encryption writes for the document.
        private static int CompressedLength(XmlDocument doc)
        {
            using (var compressed = new MemoryStream())
            {
                using (var compress = new ZlibStream(compressed, CompressionMode.Compress, true))
                using (var writer = XmlWriter.Create(compress, new XmlWriterSettings { Encoding = new UTF8Encoding(false, true), CloseOutput = false }))
                {
                    doc.WriteTo(writer);
                }
                return (int)compressed.Length;
            }
        }

        private static XmlDocument WriteAndLoad(XmlDocument doc)
        {
            string path = Path.GetTempFileName();
            try
            {
                doc.Save(path);
                var loaded = new XmlDocument();
                loaded.Load(path);
                return loaded;
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
