// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> m_documents = new List<Document>();
        internal Document m_activeDocument;
        private int m_untitled;

        // stand-in only: an Application reporting another version number (for tests).
        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
            Create = new Autodesk.Revit.Creation.Application();
        }

        public string VersionNumber { get; }

        public string VersionName => "Autodesk Revit " + VersionNumber;

        public Autodesk.Revit.Creation.Application Create { get; }

        public string SharedParametersFilename { get; set; } = string.Empty;

        // No template file ships with the stand-in; NewProjectDocument starts empty when the
        // template does not exist.
        public string DefaultProjectTemplate => "DefaultTemplate.rte";

        public DocumentSet Documents
        {
            get
            {
                DocumentSet set = new DocumentSet();
                foreach (Document doc in m_documents)
                {
                    set.Insert(doc);
                }
                return set;
            }
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename))
            {
                return null;
            }
            return DefinitionFile.Read(SharedParametersFilename);
        }

        public Document NewProjectDocument(string templateFileName)
        {
            Document doc;
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                doc = Document.Load(this, templateFileName);
                doc.m_pathName = string.Empty;
                doc.m_title = NextTitle();
            }
            else
            {
                doc = Document.NewProject(this, NextTitle());
            }
            m_documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(doc));
            return doc;
        }

        // Opened in the user interface, the document gets an active view and becomes the active
        // document before DocumentOpened is raised.
        internal Document OpenDocument(string fileName, bool inUserInterface)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("The file does not exist: " + fileName);
            }
            Document doc = Document.Load(this, fileName);
            m_documents.Add(doc);
            if (inUserInterface)
            {
                doc.m_activeView = new View(doc, "Level 1");
                m_activeDocument = doc;
            }
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        // Writes a small Atom entry describing the family and its types.
        public void ExtractPartAtomFromFamilyFile(string familyFilePath, string xmlFilePath)
        {
            if (string.IsNullOrEmpty(familyFilePath) || !File.Exists(familyFilePath))
            {
                throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("The family file does not exist: " + familyFilePath);
            }
            FamilyData data = FamilyData.Read(familyFilePath);
            const string atom = "http://www.w3.org/2005/Atom";
            const string partAtom = "urn:schemas-autodesk-com:partatom";
            XmlDocument xml = new XmlDocument();
            xml.AppendChild(xml.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement entry = xml.CreateElement("entry", atom);
            entry.SetAttribute("xmlns:A", partAtom);
            xml.AppendChild(entry);
            XmlElement title = xml.CreateElement("title", atom);
            title.InnerText = data.Name;
            entry.AppendChild(title);
            XmlElement updated = xml.CreateElement("updated", atom);
            updated.InnerText = File.GetLastWriteTimeUtc(familyFilePath).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            entry.AppendChild(updated);
            XmlElement category = xml.CreateElement("category", atom);
            XmlElement term = xml.CreateElement("term", atom);
            term.InnerText = Category.NameOf(data.Category) ?? data.Category.ToString();
            XmlElement scheme = xml.CreateElement("scheme", atom);
            scheme.InnerText = "adsk:revit:grouping";
            category.AppendChild(term);
            category.AppendChild(scheme);
            entry.AppendChild(category);
            XmlElement family = xml.CreateElement("A", "family", partAtom);
            family.SetAttribute("type", "user");
            XmlElement count = xml.CreateElement("A", "variationCount", partAtom);
            count.InnerText = data.Types.Count.ToString(CultureInfo.InvariantCulture);
            family.AppendChild(count);
            foreach (KeyValuePair<string, Dictionary<string, double>> type in data.Types)
            {
                XmlElement part = xml.CreateElement("A", "part", partAtom);
                part.SetAttribute("type", "user");
                XmlElement partTitle = xml.CreateElement("title", atom);
                partTitle.InnerText = type.Key;
                part.AppendChild(partTitle);
                foreach (FamilyParamDef def in data.Params)
                {
                    if (type.Value.TryGetValue(def.Name, out double value))
                    {
                        XmlElement p = xml.CreateElement(XmlConvert.EncodeLocalName(def.Name.Replace(' ', '_')));
                        p.SetAttribute("displayName", def.Name);
                        p.SetAttribute("type", "custom");
                        p.SetAttribute("typeOfParameter", def.DataType == SpecTypeId.Length.TypeId ? "Length" : "Number");
                        p.SetAttribute("units", "ft");
                        p.InnerText = value.ToString("R", CultureInfo.InvariantCulture);
                        part.AppendChild(p);
                    }
                }
                family.AppendChild(part);
            }
            entry.AppendChild(family);
            xml.Save(xmlFilePath);
        }

        private string NextTitle()
        {
            m_untitled++;
            return "Project" + m_untitled.ToString(CultureInfo.InvariantCulture);
        }

        internal void AddDocument(Document doc) => m_documents.Add(doc);

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

        internal void RaiseDocumentSaving(Document doc) => DocumentSaving?.Invoke(this, new DocumentSavingEventArgs(doc));

        /// <summary>
        /// Status is fixed at Succeeded in this stub, here and in the SavedAs and Closed raisers
        /// below. Revit's post-event arguments report Failed or Cancelled when the operation did
        /// not complete.
        /// </summary>
        internal void RaiseDocumentSaved(Document doc) => DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(doc, RevitAPIEventStatus.Succeeded));

        internal void RaiseDocumentSavingAs(Document doc, string path) => DocumentSavingAs?.Invoke(this, new DocumentSavingAsEventArgs(doc, path));

        internal void RaiseDocumentSavedAs(Document doc, string original) => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(doc, original, RevitAPIEventStatus.Succeeded));

        internal void RaiseDocumentClosing(Document doc) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc));

        internal void RaiseDocumentClosed(int documentId) => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(documentId, RevitAPIEventStatus.Succeeded));

        internal void RaiseDocumentCreated(Document doc) => DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(doc));
    }

    // The application as an external application sees it at start-up; its events are the
    // Application's.
    public class ControlledApplication
    {
        private readonly Application m_app;

        internal ControlledApplication(Application app)
        {
            m_app = app;
        }

        public string VersionNumber => m_app.VersionNumber;

        /// <summary>
        /// This stub forwards no DocumentSaved or DocumentSavedAs event, though Revit's
        /// ControlledApplication offers both, so handlers for those two cannot be attached through
        /// this class.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add { m_app.DocumentOpened += value; } remove { m_app.DocumentOpened -= value; } }
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add { m_app.DocumentCreated += value; } remove { m_app.DocumentCreated -= value; } }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add { m_app.DocumentChanged += value; } remove { m_app.DocumentChanged -= value; } }
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving { add { m_app.DocumentSaving += value; } remove { m_app.DocumentSaving -= value; } }
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs { add { m_app.DocumentSavingAs += value; } remove { m_app.DocumentSavingAs -= value; } }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { m_app.DocumentClosing += value; } remove { m_app.DocumentClosing -= value; } }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add { m_app.DocumentClosed += value; } remove { m_app.DocumentClosed -= value; } }
    }
}

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> m_items = new List<Document>();

        public bool Insert(Document item)
        {
            if (m_items.Contains(item))
            {
                return false;
            }
            m_items.Add(item);
            return true;
        }

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }
}
