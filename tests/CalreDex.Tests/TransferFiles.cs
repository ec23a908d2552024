using System;
using System.Globalization;
using System.Xml;

namespace CalreDex.Tests
{
    /// <summary>
    /// The detailing program's side of the transfer, for the tests: reads a file the export wrote and
    /// turns an export round into the file the detailing program sends back.
    /// </summary>
    internal static class TransferFiles
    {
        /// <summary>
        /// The plain XML of an exported file. The add-in refuses to read a file that came from
        /// Revit, so the envelope is marked as coming from the detailing program first.
        /// </summary>
        internal static XmlDocument ReadExport(string path)
        {
            var encrypted = new XmlDocument();
            encrypted.Load(path);
            var cipherData = (XmlElement)encrypted.GetElementsByTagName("CipherData")[0];
            cipherData.SetAttribute("ExportedFrom", "SDS2");
            return TwofishXmlDecryption.TwofishXmlDecrypt(encrypted, new byte[16], new byte[16]);
        }

        /// <summary>
        /// The file the detailing program sends back after taking in an export: the header turned
        /// round (from SDS2, acknowledging the export's Revit sequence, with the job and the
        /// detailing program's own sequence) and the same members, stamped with that sequence and
        /// each given an SDS2 GUID where it had none.
        /// </summary>
        internal static XmlDocument TurnRound(XmlDocument export, uint sds2Sequence, string job = "J1", string sds2Version = "2022.10")
        {
            XmlElement exported = export.DocumentElement;
            var doc = new XmlDocument();
            doc.LoadXml("<?xml version='1.0' ?><RevitIntegration from='SDS2'/>");
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("fileVersion", exported.GetAttribute("fileVersion"));

            XmlElement revit = Add(root, "Revit", null);
            revit.SetAttribute("version", ((XmlElement)exported["Revit"]).GetAttribute("version"));
            XmlElement document = Add(revit, "Document", null);
            Add(document, "Path", exported["Revit"]["Document"]["Path"].InnerText);
            revit.AppendChild(doc.ImportNode(exported["Revit"]["Document"]["ProjectInfo"], true));
            Add(revit, "Sequence", exported["Revit"]["Sequence"].InnerText);

            XmlElement sds2 = Add(root, "SDS2", null);
            sds2.SetAttribute("version", sds2Version);
            XmlElement project = Add(sds2, "Project", null);
            Add(project, "Job", job);
            Add(project, "Fab", "F1");
            Add(sds2, "ProjectInfo", null);
            Add(sds2, "Sequence", sds2Sequence.ToString(CultureInfo.InvariantCulture));
            Add(root, "Timestamp", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));

            foreach (string name in new[] { "SetupOptions", "ConnDesignMtrlList", "ConnDesignGradeMap", "Model" })
            {
                if (exported[name] != null)
                {
                    root.AppendChild(doc.ImportNode(exported[name], true));
                }
            }
            foreach (XmlElement sequence in root.SelectNodes("Model/Element/Sequence"))
            {
                sequence.InnerText = sds2Sequence.ToString(CultureInfo.InvariantCulture);
            }
            foreach (XmlElement guid in root.SelectNodes("Model/Element/SDS2_GUID"))
            {
                if (guid.InnerText.Length == 0)
                {
                    guid.InnerText = Guid.NewGuid().ToString();
                }
            }
            return doc;
        }

        internal static XmlElement Add(XmlElement parent, string name, string text)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            if (text != null)
            {
                child.InnerText = text;
            }
            parent.AppendChild(child);
            return child;
        }
    }
}
