/*
 * Keeps, per open Revit project, a record of which structural members were exchanged with SDS2,
 * and registers the SDS2 ribbon commands and the document event handlers that maintain it. Each
 * project's Sds2DocData sits in s_Sds2DocParms under its project information unique id (or title
 * when that is empty); s_curSds2DocParms points at the current one, and most static methods
 * forward to it and do nothing while it is null. Sds2DocData stacks Sds2TransData snapshots named
 * after Revit transactions: AddTransEntry pushes, CommitTransEntry trims the redo tail,
 * RollbackTransEntry pops, and undo or redo moves the index. The map persists as XML in a project
 * information parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;       //contains the Application class (Revit Document != Revit Application)
using Autodesk.Revit.Attributes;                //Attributes for external commands
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;


namespace CalreDex
{
    /*
     * SDS and Revit use different units.  
     * SDS: feet.fraction
     *      X.0 = 10.0
     *      X.X = 10.5
     *      X.XX = 10.52
     *      
     * Revit: feet
     *      1/2" = X = 10.5
     *      
     */
    class RevitSentry
    {
        /// <summary>
        /// Keyed by the project information UniqueId, or by the document title when that id is
        /// empty, the same key SetCurSds2DocParms and every document event handler compute. Entries
        /// are added when triggers register and removed on close or when a document's snapshot
        /// stack empties.
        /// </summary>
        private static SortedList<string, Sds2DocData> s_Sds2DocParms;   //key is GUID
        /// <summary>
        /// The document the static forwarders act on. It is replaced on open, on SetCurSds2DocParms
        /// and on undo or redo, and set to null on new project creation, on close and when a
        /// document's stack empties; while null most static calls return defaults.
        /// </summary>
        private static Sds2DocData s_curSds2DocParms;
        /// <summary>
        /// One family map shared by all documents: Sds2TransData.SetupMap reads user family types
        /// into it from stored XML, and SaveMap writes project family types from it.
        /// </summary>
        private static BasenameFamily s_basenameFamilyMap;
        /// <summary>
        /// Filled lazily by ConnDesignClass; while it stays null the assembly scan is repeated on
        /// every access.
        /// </summary>
        private static Type s_ConnDesignClass;
        /// <summary>
        /// Captured in Setup and passed to each StructuralUpdater so updater ids belong to this
        /// add-in.
        /// </summary>
        private static AddInId s_addInId;

        internal static BasenameFamily BasenameFamilyMap
        {
            get { return s_basenameFamilyMap; }
        }

        /// <summary>
        /// Null when no document is current, so callers must test the result before using it.
        /// </summary>
        internal static DormeNexSharedParameters DormeNexParms
        {
            get { return s_curSds2DocParms == null ? null : s_curSds2DocParms.ddSharedParms; }
        }

        /// <summary>
        /// One tracked structural element: its Revit unique id, the SDS2 id read from the shared
        /// GUID parameter (may be empty), whether it is currently deleted, and the sequence number
        /// stamped when it was added or deleted.
        /// </summary>
        internal class DeleteItem
        {
            public string m_uniqueId;
            public string m_sds2Id;
            public bool m_isDeleted;
            public uint m_revitSequence;


            public DeleteItem(string uniqueId, string sds2Id, bool isDeleted, uint revitSeq)
            {
                m_uniqueId = uniqueId;
                m_sds2Id = sds2Id;
                m_isDeleted = isDeleted;
                m_revitSequence = revitSeq;
            }

            /// <summary>
            /// Used when a snapshot copies its predecessor, so marking an element deleted in the
            /// newer snapshot leaves the older snapshot's entry unchanged and undo can return to
            /// it.
            /// </summary>
            public DeleteItem(DeleteItem rhs)
            {
                m_uniqueId = rhs.m_uniqueId;
                m_sds2Id = rhs.m_sds2Id;
                m_isDeleted = rhs.m_isDeleted;
                m_revitSequence = rhs.m_revitSequence;
            }
        }

        /// <summary>
        /// Exchange header persisted in the SDS2 and Revit nodes of the stored XML; m_revitSequence
        /// is the cut-off CleanupDeletedSet compares element sequences against.
        /// </summary>
        internal class SDS2HeaderData
        {
            public string m_version;
            public string m_job;
            public string m_fab;
            public uint m_sequence;
            public uint m_revitSequence;
            public uint m_connDesignVersion;
            public DateTime m_exportDate;
            public Guid m_docGuid;
            public Guid m_sds2Guid;

            /// <summary>
            /// m_docGuid gets a fresh value on each construction, so a document with no stored
            /// Revit Guid node keeps this generated id; m_sds2Guid keeps the default until SetupMap
            /// reads a Guid node.
            /// </summary>
            public SDS2HeaderData()
            {
                m_version = "7.500";
                m_job = String.Empty;
                m_fab = String.Empty;
                m_revitSequence = 0;
                m_sequence = 0;
                m_connDesignVersion = 0;
                m_docGuid = Guid.NewGuid();
                m_sds2Guid = new Guid();
            }

            /// <summary>
            /// Copied field by field so each snapshot owns its header and an undo restores the
            /// previous header values.
            /// </summary>
            public SDS2HeaderData(SDS2HeaderData rhs)
            {
                m_version = rhs.m_version;
                m_job = rhs.m_job;
                m_fab = rhs.m_fab;
                m_sequence = rhs.m_sequence;
                m_revitSequence = rhs.m_revitSequence;
                m_connDesignVersion = rhs.m_connDesignVersion;
                m_exportDate = rhs.m_exportDate;
                m_docGuid = rhs.m_docGuid;
                m_sds2Guid = rhs.m_sds2Guid;
            }
        }

        /// <summary>
        /// Per-document state: the shared parameter definitions, the snapshot list with curDataIdx
        /// as its current position, the registered updater id, and a lazily created scratch project
        /// used for family lookups. Index -1 means no snapshot exists and most methods then return
        /// early.
        /// </summary>
        private class Sds2DocData
        {
            public DormeNexSharedParameters ddSharedParms { get; private set; }

            /// <summary>
            /// One snapshot of the element map, the current sequence and the header, named after
            /// the Revit transaction it belongs to so undo and redo can find it by name.
            /// </summary>
            class Sds2TransData
            {
                private class ElementIdCompare : IComparer<ElementId>
                {
                    public int Compare(ElementId lhs, ElementId rhs)
                    {
                        return lhs.IntegerValue - rhs.IntegerValue;
                    }
                }

                private SortedList<ElementId, DeleteItem> elemMap;
                /// <summary>
                /// Stamped onto elements added or deleted while this snapshot is current; a new
                /// snapshot inherits it, and only IncrementSequence and the stored Sequence node
                /// change it.
                /// </summary>
                public uint curSequence { get; private set; }
                public SDS2HeaderData sds2HeaderParms;
                public string transName { get; private set; }

                /// <summary>
                /// Deep-copies the previous snapshot's header and every entry so later edits affect
                /// only this snapshot; prevTrans must not be null.
                /// </summary>
                public Sds2TransData(string TransName, Sds2TransData prevTrans)
                {
                    transName = TransName;
                    sds2HeaderParms = new SDS2HeaderData(prevTrans.sds2HeaderParms);
                    elemMap = new SortedList<ElementId, DeleteItem>(new ElementIdCompare());
                    foreach (var elem in prevTrans.elemMap)
                    {
                        elemMap.Add(elem.Key, new DeleteItem(elem.Value));
                    }
                    curSequence = prevTrans.curSequence;
                }

                /// <summary>
                /// Initial snapshot: every FamilyInstance from the collector that carries the SDS2
                /// GUID parameter is tracked at sequence 1, even if the parameter value is empty;
                /// elements without it are ignored and repeated ids are skipped.
                /// </summary>
                public Sds2TransData(FilteredElementCollector coll, Definition Sds2GuidDef, string TransName)
                {
                    elemMap = new SortedList<ElementId, DeleteItem>(new ElementIdCompare());
                    transName = TransName;
                    sds2HeaderParms = new SDS2HeaderData();
                    curSequence = 1;
                    foreach (Element elem in coll)
                    {
                        FamilyInstance fi = elem as FamilyInstance;
                        if (fi != null && !(elemMap.ContainsKey(elem.Id)))
                        {
                            Parameter p = elem.get_Parameter(Sds2GuidDef);
                            if (p != null)
                            {
                                elemMap.Add(elem.Id, new DeleteItem(elem.UniqueId, p.AsString(), false, curSequence));
                            }
                        }
                    }
                }

                /// <summary>
                /// An element already tracked (for instance one brought back by undo of a delete)
                /// is marked live again and given the current SDS2 id but keeps its old sequence;
                /// an unknown element is added at curSequence.
                /// </summary>
                public void AddElement(Element elem, string guidStr)
                {
                    if (elemMap.ContainsKey(elem.Id))
                    {
                        elemMap[elem.Id].m_isDeleted = false;
                        elemMap[elem.Id].m_sds2Id = guidStr;
                    }
                    else
                    {
                        elemMap.Add(elem.Id, new DeleteItem(elem.UniqueId, guidStr, false, curSequence));
                    }
                }

                /// <summary>
                /// Keeps live entries and deleted entries that still need reporting to SDS2:
                /// deleted after the header's m_revitSequence and carrying an SDS2 id. Example with
                /// m_revitSequence 4: deleted at 5 with id "x" is kept, deleted at 4 or 3 is
                /// dropped, deleted at 5 with an empty id is dropped.
                /// </summary>
                public void CleanupDeletedSet()
                {
                    SortedList<ElementId, DeleteItem> cleanMap = new SortedList<ElementId, DeleteItem>(
                                                                                    new ElementIdCompare());
                    foreach (var elem in elemMap)
                    {
                        if (!elem.Value.m_isDeleted || (elem.Value.m_revitSequence > sds2HeaderParms.m_revitSequence &&
                                                        !String.IsNullOrEmpty(elem.Value.m_sds2Id)))
                        {
                            cleanMap.Add(elem.Key, elem.Value);
                        }
                    }

                    elemMap = cleanMap;
                }

                /// <summary>
                /// Only tracked ids are marked; the deletion is stamped with curSequence so
                /// CleanupDeletedSet can tell deletions after the last exchange from older ones.
                /// </summary>
                public void DeleteElementSet(ICollection<ElementId> delElemSet)
                {
                    foreach (var eid in delElemSet)
                    {
                        if (elemMap.ContainsKey(eid))
                        {
                            elemMap[eid].m_isDeleted = true;
                            elemMap[eid].m_revitSequence = curSequence;
                        }
                    }
                }

                /// <summary>
                /// Returns the map's own DeleteItem objects, not copies, so a caller that changes
                /// them changes this snapshot.
                /// </summary>
                public List<DeleteItem> GetDeletedSet()
                {
                    List<DeleteItem> delSet = new List<DeleteItem>();
                    foreach (var elem in elemMap)
                    {
                        if (elem.Value.m_isDeleted)
                        {
                            delSet.Add(elem.Value);
                        }
                    }

                    return delSet;
                }

                public void IncrementSequence()
                {
                    curSequence += 1;
                }

                /// <summary>
                /// Linear scan by Revit unique id; the first match decides, and an element not
                /// tracked counts as not deleted.
                /// </summary>
                public bool IsElementDeleted(string uniqueId)
                {
                    foreach(var elem in elemMap)
                    {
                        if(elem.Value.m_uniqueId == uniqueId)
                        {
                            return elem.Value.m_isDeleted;
                        }
                    }

                    return false;
                }

                public void RemoveDeletedElement(ElementId eid)
                {
                    elemMap.Remove(eid);
                }

                /// <summary>
                /// Clears the SDS2 GUID and hash to empty and the Revit sequence and state to 0 on
                /// each tracked element still present in the document; Parameter.Set needs an open
                /// transaction, so the caller must supply one. The member and connection hash and
                /// sequence parameters are touched only when the document has the connection
                /// round-trip parameters.
                /// </summary>
                public void ResetElements(Autodesk.Revit.DB.Document revitDoc, DormeNexSharedParameters ddSharedParms)
                {
                    bool hasConnDesignParms = ddSharedParms.HasConnectionRoundTripParameters(revitDoc);

                    foreach (var elem in elemMap)
                    {
                        Element revitElem = revitDoc.GetElement(elem.Key);
                        if (revitElem != null)
                        {
                            Parameter p = revitElem.get_Parameter(ddSharedParms.Sds2GuidDef);
                            if (p != null)
                            {
                                p.Set(String.Empty);
                            }

                            p = revitElem.get_Parameter(ddSharedParms.Sds2HashDef);
                            if (p != null)
                            {
                                p.Set(String.Empty);
                            }

                            p = revitElem.get_Parameter(ddSharedParms.RevitSeqDef);
                            if (p != null)
                            {
                                p.Set(0);
                            }

                            p = revitElem.get_Parameter(ddSharedParms.RevitStateDef);
                            if (p != null)
                            {
                                p.Set(0);
                            }

                            if (hasConnDesignParms)
                            {
                                p = revitElem.get_Parameter(ddSharedParms.MemOpHashDef);
                                if (p != null)
                                {
                                    p.Set(String.Empty);
                                }
                                p = revitElem.get_Parameter(ddSharedParms.MemOpSeqDef);
                                if (p != null)
                                {
                                    p.Set(0);
                                }
                                p = revitElem.get_Parameter(ddSharedParms.ConnLeftHashDef);
                                if (p != null)
                                {
                                    p.Set(String.Empty);
                                }
                                p = revitElem.get_Parameter(ddSharedParms.ConnLeftSeqDef);
                                if (p != null)
                                {
                                    p.Set(0);
                                }
                                p = revitElem.get_Parameter(ddSharedParms.ConnRightHashDef);
                                if (p != null)
                                {
                                    p.Set(String.Empty);
                                }
                                p = revitElem.get_Parameter(ddSharedParms.ConnRightSeqDef);
                                if (p != null)
                                {
                                    p.Set(0);
                                }
                            }
                        }
                    }
                }

                public void SetElementSds2ID(ElementId eid, string Sds2Id)
                {
                    if (elemMap.ContainsKey(eid))
                    {
                        elemMap[eid].m_sds2Id = Sds2Id;
                    }
                }

                public void SetElementSequence(ElementId eid, uint revitSeq)
                {
                    if (elemMap.ContainsKey(eid))
                    {
                        elemMap[eid].m_revitSequence = revitSeq;
                    }
                }

                /// <summary>
                /// Merges stored XML into this snapshot. Header fields are read as a fixed sibling
                /// chain Job, Fab, Sequence, RevitSequence, ConnDesignVersion, Guid under an SDS2
                /// node that has a version attribute; the chain stops at the first missing or
                /// misnamed node, leaving later fields at their defaults. Any other node with id
                /// and deleted attributes is an element entry.
                /// </summary>
                public void SetupMap(XmlDocument xmlDoc, Autodesk.Revit.DB.Document revitDoc)
                {
                    foreach (XmlNode curNode in xmlDoc.DocumentElement)
                    {
                        if (curNode.Name == "Sequence")
                        {
                            //  Next sequence increment
                            XmlNode textNode = curNode.FirstChild;       
                            if (textNode != null)
                            {
                                // Non-numeric text throws FormatException, which reaches the
                                // caller of AddTransEntry.
                                curSequence = UInt32.Parse(textNode.Value, CultureInfo.InvariantCulture);
                            }
                        }
                        else if (curNode.Name == "SDS2")
                        {
                            //  SDS2 Information

                            //  Get version
                            XmlAttributeCollection attrCollect = curNode.Attributes;
                            if (attrCollect["version"] != null)
                            {
                                sds2HeaderParms.m_version = attrCollect["version"].Value;

                                //  SDS Job, Fab
                                XmlNode curChild = curNode.FirstChild;
                                // Without a version attribute the whole SDS2 node, including Job
                                // and Fab, is skipped.
                                if (curChild != null && curChild.Name == "Job")
                                {
                                    XmlNode textNode = curChild.FirstChild;
                                    if (textNode != null)
                                    {
                                        sds2HeaderParms.m_job = textNode.Value;
                                    }

                                    XmlNode fabNode = curChild.NextSibling;
                                    if (fabNode != null && fabNode.Name == "Fab")
                                    {
                                        textNode = fabNode.FirstChild;
                                        if (textNode != null)
                                        {
                                            sds2HeaderParms.m_fab = textNode.Value;
                                        }

                                        // SDS2 Sequence
                                        XmlNode    seqNode = fabNode.NextSibling;
                                        if (seqNode != null && seqNode.Name == "Sequence")
                                        {
                                            textNode = seqNode.FirstChild;
                                            if (textNode != null)
                                            {
                                                sds2HeaderParms.m_sequence = UInt32.Parse(textNode.Value, CultureInfo.InvariantCulture);
                                            }

                                            //  Revit Sequence
                                            XmlNode    revitSeqNode = seqNode.NextSibling;
                                            if (revitSeqNode != null && revitSeqNode.Name == "RevitSequence")
                                            {
                                                textNode = revitSeqNode.FirstChild;
                                                if (textNode != null)
                                                {
                                                    sds2HeaderParms.m_revitSequence = UInt32.Parse(textNode.Value, CultureInfo.InvariantCulture);
                                                }

                                                //  ConnDesign version
                                                XmlNode connDesignNode = revitSeqNode.NextSibling;
                                                if (connDesignNode != null && connDesignNode.Name == "ConnDesignVersion")
                                                {
                                                    textNode = connDesignNode.FirstChild;
                                                    if (textNode != null)
                                                    {
                                                        sds2HeaderParms.m_connDesignVersion = UInt32.Parse(textNode.Value, CultureInfo.InvariantCulture);
                                                    }

                                                    //  SDS2 Guid
                                                    XmlNode guidNode = connDesignNode.NextSibling;
                                                    if (guidNode != null && guidNode.Name == "Guid")
                                                    {
                                                        textNode = guidNode.FirstChild;
                                                        if (textNode != null)
                                                        {
                                                            // The Guid constructor throws FormatException on
                                                            // text that is not a GUID.
                                                            sds2HeaderParms.m_sds2Guid = new Guid(textNode.Value);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (curNode.Name == "Revit")
                        {
                            //  Revit ORG DocGuid
                            XmlNode child = curNode.FirstChild;
                            if (child != null && child.Name == "Guid")
                            {
                                XmlNode textNode = child.FirstChild;
                                if (textNode != null)
                                {
                                    sds2HeaderParms.m_docGuid = new Guid(textNode.Value);
                                }
                            }
                        }
                        else if (curNode.Name == "FamilyMap")
                        {
                            // Adds the stored types to the shared family map as user entries, for
                            // every document that is set up.
                            s_basenameFamilyMap.ReadFamilyTypes(revitDoc.Application, curNode, BasenameFamily.ListType.User);
                        }
                        else
                        {
                            XmlAttributeCollection elemAttrs = curNode.Attributes;
                            // Nodes lacking either attribute are ignored, so unknown top-level
                            // nodes do not stop the read.
                            if (elemAttrs["id"] != null && elemAttrs["deleted"] != null)
                            {
                                /* curNode
                                   [id][deleted] 
                                    uniqueId
                                        textNode
                                    sdsGuid
                                        textNode
                                    sequence
                                        textNode */
                                XmlNode uniqueIdNode = curNode.FirstChild;
                                if (uniqueIdNode != null && uniqueIdNode.Name == "UniqueId")
                                {
                                    XmlNode uniqueNode = uniqueIdNode.FirstChild;
                                    XmlNode sdsGuidNode = uniqueIdNode.NextSibling;
                                    if (sdsGuidNode != null)
                                    {
                                        XmlNode sdsNode = sdsGuidNode.FirstChild;
                                        XmlNode seqNode = sdsGuidNode.NextSibling;
                                        if (seqNode != null)
                                        {
                                            XmlNode seqTextNode = seqNode.FirstChild;
                                            uint revitSeq = UInt32.Parse(seqTextNode.Value);
                                            // The stored id is matched against this document's
                                            // ElementIds, so entries only make sense for the
                                            // document that wrote them.
                                            ElementId eid = new ElementId(Int32.Parse(elemAttrs["id"].Value));
                                            // An entry stored as live is treated as deleted when
                                            // its id no longer resolves to an element, for example
                                            // after the model changed outside this add-in.
                                            bool bIsDeleted = (Boolean.Parse(elemAttrs["deleted"].Value) || revitDoc.GetElement(eid) == null);
                                            // The stored entry replaces the one collected from
                                            // the model before this merge ran.
                                            // A member with no SDS2 id yet is saved as an empty
                                            // SdsId, which has no text node.
                                            elemMap[eid] = new DeleteItem(uniqueNode.Value, sdsNode == null ? String.Empty : sdsNode.Value, bIsDeleted, revitSeq);
                                        }
                                    }
                                }
                            }
                        }
                   }
                }

                /// <summary>
                /// Replaces anything already in xmlDoc. Nodes are written in the order SetupMap
                /// expects: Sequence, SDS2 with Job, Fab, Sequence, RevitSequence,
                /// ConnDesignVersion and Guid, FamilyMap, Revit with Guid, then one Element node
                /// per entry, which SetupMap reads through its id and deleted attributes.
                /// </summary>
                public void SaveMap(Autodesk.Revit.DB.Document revitDoc, XmlDocument xmlDoc)
                {
                    xmlDoc.LoadXml("<?xml version='1.0' ?><DDElemList></DDElemList>");

                    XmlElement root = xmlDoc.DocumentElement;

                    //  Element Set Sequence
                    XmlElement sequenceElement = xmlDoc.CreateElement("Sequence");                   
                    XmlText sequenceText = xmlDoc.CreateTextNode(curSequence.ToString());
                    root.AppendChild(sequenceElement);
                    root.LastChild.AppendChild(sequenceText);

                    XmlElement sds2 = xmlDoc.CreateElement("SDS2");
                    sds2.SetAttribute("version", sds2HeaderParms.m_version);
                    XmlNode sdsRoot = root.AppendChild(sds2);

                    XmlElement job = xmlDoc.CreateElement("Job");
                    XmlText textJob = xmlDoc.CreateTextNode(sds2HeaderParms.m_job);
                    sdsRoot.AppendChild(job);
                    sdsRoot.LastChild.AppendChild(textJob);

                    XmlElement fab = xmlDoc.CreateElement("Fab");
                    XmlText textFab = xmlDoc.CreateTextNode(sds2HeaderParms.m_fab);
                    sdsRoot.AppendChild(fab);
                    sdsRoot.LastChild.AppendChild(textFab);

                    XmlElement seq = xmlDoc.CreateElement("Sequence");
                    XmlText textSeq = xmlDoc.CreateTextNode(sds2HeaderParms.m_sequence.ToString());
                    sdsRoot.AppendChild(seq);
                    sdsRoot.LastChild.AppendChild(textSeq);

                    XmlElement revitSeq = xmlDoc.CreateElement("RevitSequence");
                    XmlText textRevitSeq = xmlDoc.CreateTextNode(sds2HeaderParms.m_revitSequence.ToString());
                    sdsRoot.AppendChild(revitSeq);
                    sdsRoot.LastChild.AppendChild(textRevitSeq);

                    XmlElement connDesignVer = xmlDoc.CreateElement("ConnDesignVersion");
                    XmlText textConnDesignVer = xmlDoc.CreateTextNode(sds2HeaderParms.m_connDesignVersion.ToString());
                    sdsRoot.AppendChild(connDesignVer);
                    sdsRoot.LastChild.AppendChild(textConnDesignVer);

                    XmlElement xmlGuid = xmlDoc.CreateElement("Guid");
                    XmlText textGuid = xmlDoc.CreateTextNode(sds2HeaderParms.m_sds2Guid.ToString());
                    sdsRoot.AppendChild(xmlGuid);
                    sdsRoot.LastChild.AppendChild(textGuid);

                    //  FamilyMap
                    XmlElement familyMap = xmlDoc.CreateElement("FamilyMap");
                    familyMap.SetAttribute("version", "1");
                    XmlNode mapRoot = root.AppendChild(familyMap);
                    s_basenameFamilyMap.WriteProjectFamilyTypes(revitDoc, mapRoot);

                    //  Revit
                    XmlElement revitDesc = xmlDoc.CreateElement("Revit");
                    XmlNode revitRoot = root.AppendChild(revitDesc);

                    //  Revit Guid
                    XmlElement docGuid = xmlDoc.CreateElement("Guid");
                    // An empty document Guid is replaced and kept in the header, so later saves
                    // write the same value.
                    if (sds2HeaderParms.m_docGuid.Equals(Guid.Empty)) sds2HeaderParms.m_docGuid = Guid.NewGuid();
                    XmlText textDocGuid = xmlDoc.CreateTextNode(sds2HeaderParms.m_docGuid.ToString());
                    revitRoot.AppendChild(docGuid);
                    revitRoot.LastChild.AppendChild(textDocGuid);

                    //Element
                    foreach (var elem in elemMap)
                    {
                        XmlElement element = xmlDoc.CreateElement("Element");
                        element.SetAttribute("id", elem.Key.IntegerValue.ToString());
                        // bool.ToString yields "True" or "False", which Boolean.Parse in SetupMap
                        // reads back.
                        element.SetAttribute("deleted", elem.Value.m_isDeleted.ToString());
                        XmlNode elemRoot = root.AppendChild(element);

                            XmlElement uniqueId = xmlDoc.CreateElement("UniqueId");
                            XmlText uniqueIdText = xmlDoc.CreateTextNode(elem.Value.m_uniqueId);
                            elemRoot.AppendChild(uniqueId);
                            elemRoot.LastChild.AppendChild(uniqueIdText);

                            XmlElement sdsId = xmlDoc.CreateElement("SdsId");
                            XmlText sdsIdText = xmlDoc.CreateTextNode(elem.Value.m_sds2Id);
                            elemRoot.AppendChild(sdsId);
                            elemRoot.LastChild.AppendChild(sdsIdText);

                            XmlElement elemSeq = xmlDoc.CreateElement("Sequence");
                            XmlText elemValue = xmlDoc.CreateTextNode(elem.Value.m_revitSequence.ToString());
                            elemRoot.AppendChild(elemSeq);
                            elemRoot.LastChild.AppendChild(elemValue);
                    }
                }
            }

            /// <summary>
            /// Null until SetupTriggers registers an updater; RemoveTriggers disposes it and sets
            /// it back to null.
            /// </summary>
            private UpdaterId updaterId;
            private List<Sds2TransData> transDataList;
            private int curDataIdx;
            /// <summary>
            /// Set by DocumentClosing so DocumentClosed, which only receives an id, can find this
            /// entry.
            /// </summary>
            public int DocumentId;
            public uint CurSequence
            {
                get
                {
                    // Sequence 1 is reported when no snapshot exists, matching the start value of
                    // an initial snapshot.
                    return curDataIdx < 0 ? 1 : transDataList[curDataIdx].curSequence;
                }
            }
            public SDS2HeaderData Sds2HeaderParms
            {
                get { return curDataIdx < 0 ? null : transDataList[curDataIdx].sds2HeaderParms; }
                set { if (curDataIdx >= 0) transDataList[curDataIdx].sds2HeaderParms = value; }
            }
            /// <summary>
            /// Scratch project from the default template, created on first family lookup and closed
            /// by CommitTransEntry when asked and by RollbackTransEntry.
            /// </summary>
            private Autodesk.Revit.DB.Document localProjectDoc;
            private SortedList<string, string> userFamilyToBasenameMap;

            public Sds2DocData()
            {
                ddSharedParms = new DormeNexSharedParameters();
                transDataList = new List<Sds2TransData>();
                userFamilyToBasenameMap = new SortedList<string, string>();
                curDataIdx = -1;
                localProjectDoc = null;
                updaterId = null;
            }

            internal bool Equals(Sds2DocData rhs)
            {
                return (updaterId.Equals(rhs.updaterId));
            }

            /// <summary>
            /// Runs on added elements, including ones restored by undo or redo. Family symbols are
            /// skipped; elements carrying the SDS2 GUID parameter are tracked again, and any
            /// element with the Revit sequence parameter gets the current sequence written, which
            /// needs the caller's open transaction.
            /// </summary>
            public void AddElementSet(Autodesk.Revit.DB.Document revitDoc, ICollection<ElementId> addedElemSet)
            {
                if (curDataIdx == -1)
                {
                    return;
                }

                foreach (ElementId eid in addedElemSet)
                {
                    Element elem = revitDoc.GetElement(eid);
                    if (elem != null && elem is FamilySymbol == false)
                    {
                        Parameter p = elem.get_Parameter(ddSharedParms.Sds2GuidDef);
                        if (p != null)
                        {
                            //  In case of Undo/Redo
                            transDataList[curDataIdx].AddElement(elem, p.AsString());
                        }

                        //  RevitSeqDef
                        Parameter revitSeqParm = elem.get_Parameter(ddSharedParms.RevitSeqDef);
                        if (revitSeqParm != null)
                        {
                            // REVIT_SEQ is an Integer parameter: a uint would bind to Set(double),
                            // which stores nothing there, so the sequence is cast to int.
                            revitSeqParm.Set((int)CurSequence);
                        }
                    }
                }
            }

            /// <summary>
            /// The first call prepares the shared parameters, builds the initial snapshot from the
            /// structural members, makes it current and then merges the stored XML into it;
            /// SetupMap reads transDataList[curDataIdx], so the index must be advanced first. Later
            /// calls insert a copy of the current snapshot just after it, ahead of any redo tail.
            /// </summary>
            public void AddTransEntry(Autodesk.Revit.DB.Document revitDoc, string TransName)
            {
                if (curDataIdx == -1)
                {
                    //  Setup Document transaction entry
                    ddSharedParms.Setup(revitDoc);

                    FilteredElementCollector collector = StructuralMember.GetStructuralFilter(revitDoc);
                    transDataList.Insert(curDataIdx + 1, new Sds2TransData(collector, ddSharedParms.Sds2GuidDef,
                                                                                TransName));
                    ++curDataIdx;

                    //  Setup XML Element Map
                    SetupMap(revitDoc);
                }
                else
                {
                    transDataList.Insert(curDataIdx + 1, new Sds2TransData(TransName, transDataList[curDataIdx]));
                    ++curDataIdx;
                }
            }

            /// <summary>
            /// Once a transaction commits, snapshots after the current one can no longer be redone,
            /// so they are removed. Example: five snapshots with index 2 leave three.
            /// </summary>
            public void CommitTransEntry(bool clearLocalProj)
            {
                if (curDataIdx + 1 < transDataList.Count)
                {
                    transDataList.RemoveRange(curDataIdx + 1, transDataList.Count - (curDataIdx + 1));
                }

                if (localProjectDoc != null && clearLocalProj)
                {
                    localProjectDoc.Close(false);
                    localProjectDoc.Dispose();
                    localProjectDoc = null;
                }
            }

            /// <summary>
            /// Returns the first symbol of the family whose parameters all match within
            /// MatchSymbolParms' tolerance, or null.
            /// </summary>
            private FamilySymbol SearchForSymbol(Family family, SortedList<string, double> parms)
            {
                foreach (ElementId eid in family.GetFamilySymbolIds())
                {
                    FamilySymbol symbol = family.Document.GetElement(eid) as FamilySymbol;
                    if (symbol != null)
                    {
                        if (RevitSentry.MatchSymbolParms(symbol, parms))
                        {
                            return symbol;
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Loads the family into the scratch project, opens it for editing, adds a type named
            /// ddElem.SectionSize with the given inch values, deletes all other types, loads the
            /// edited family into revitDoc and returns the symbol named SectionSize there. symbol
            /// stays null if no snapshot exists or any step yields nothing.
            /// </summary>
            public void CreateFamilySymbol(Autodesk.Revit.DB.Document revitDoc, FamilyItem familyItem, DDXmlElement ddElem,
                                            SortedList<string, double> parms, out FamilySymbol symbol)
            {
                symbol = null;
                if (curDataIdx == -1)
                {
                    return;
                }

                CreateLocalDocument(revitDoc.Application);
                if (localProjectDoc != null)
                {
                    Family family = null;
                    using (Transaction loadTrans = new Transaction(localProjectDoc, familyItem.FamilyName))
                    {
                        if (loadTrans.Start() == TransactionStatus.Started)
                        {
                            IgnoreFamilyLoadWarning opt = new IgnoreFamilyLoadWarning();
                            localProjectDoc.LoadFamily(familyItem.Filename, opt, out family);
                            loadTrans.Commit();
                        }
                    }

                    // A family that an earlier lookup loaded into the scratch project is not
                    // loaded again, so it is taken from there.
                    if (family == null)
                        family = new FilteredElementCollector(localProjectDoc).OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => f.Name == familyItem.FamilyName);

                    // If the load above did not start and no family was loaded before, family is
                    // null when this call is made.
                    Autodesk.Revit.DB.Document familyDoc = localProjectDoc.EditFamily(family);
                    // EditFamily returns a separate family document, which is closed without
                    // saving below whether or not a type was made.
                    if (familyDoc != null)
                    {
                        if (familyDoc.IsFamilyDocument == true)
                        {
                            FamilyManager fm = familyDoc.FamilyManager;

                            Family newFamily = null;
                            using (Transaction typeTrans = new Transaction(familyDoc, ddElem.SectionSize))
                            {
                                if (typeTrans.Start() == TransactionStatus.Started)
                                {
                                    ddElem.SetFailureHandler(typeTrans);

                                    fm.CurrentType = fm.NewType(ddElem.SectionSize);
                                    string typeName = fm.CurrentType.Name;
                                    foreach (KeyValuePair<string, double> parm in parms)
                                    {
                                        // A parameter name the family does not define is skipped,
                                        // so unknown keys leave the type's defaults in place.
                                        FamilyParameter familyParm = fm.get_Parameter(parm.Key);
                                        // this is only necessary because the tube family currently has a parameter with the wrong name
                                        if (familyParm == null && parm.Key == "OD")
                                        {
                                            familyParm = fm.get_Parameter("Diameter");
                                        }

                                        // Example: a value of 6.0 inches is set as 0.5 internal
                                        // feet.
                                        if (familyParm != null)
                                        {
                                            //  parm.Value is in inches - needs to be in feet to be Internal (Revit Feet)
                                            fm.Set(familyParm, parm.Value/12.0);
                                        }
                                    }

                                    // Guarantee we only have the one type
                                    FamilyTypeSetIterator typeItr = fm.Types.ForwardIterator();
                                    typeItr.Reset();
                                    while (typeItr.MoveNext())
                                    {
                                        fm.CurrentType = typeItr.Current as FamilyType;
                                        if (fm.CurrentType.Name != typeName)
                                        {
                                            // Deleting a type changes the type set, so the
                                            // iterator is rebuilt and the scan restarts; the loop
                                            // ends only after a full pass finds no type other than
                                            // the new one.
                                            fm.DeleteCurrentType();
                                            typeItr = fm.Types.ForwardIterator();
                                            typeItr.Reset();
                                        }
                                    }
                                    typeTrans.Commit();
                                    // The type changes must be committed in the family document
                                    // before it is loaded into the project.
                                    newFamily = familyDoc.LoadFamily(revitDoc, new IgnoreFamilyLoadWarning());
                                }
                            }

                            familyDoc.Close(false);
                            familyDoc.Dispose();
                            familyDoc = null;

                            if (newFamily != null)
                            {
                                foreach (ElementId eid in newFamily.GetFamilySymbolIds())
                                {
                                    FamilySymbol findSymbol = revitDoc.GetElement(eid) as FamilySymbol;
                                    // The new type was named SectionSize, so the symbol is picked
                                    // by that name rather than by parameter values.
                                    if (findSymbol != null && findSymbol.Name == ddElem.SectionSize)
                                    {
                                        symbol = findSymbol;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Looks first at families already loaded into the scratch project with the item's
            /// name, then loads the family file and searches it; returns the first matching
            /// symbol's name, or an empty string when there is no snapshot, no scratch project or
            /// no match.
            /// </summary>
            public string FindFamilySymbolName(Autodesk.Revit.DB.Document revitDoc, FamilyItem familyItem,
                                                SortedList<string, double> parms)
            {
                if (curDataIdx == -1)
                {
                    return String.Empty;
                }

                CreateLocalDocument(revitDoc.Application);
                if (localProjectDoc != null)
                {
                    FamilySymbol symbol = null;
                    using (FilteredElementCollector coll = new FilteredElementCollector(localProjectDoc))
                    {
                        coll.OfClass(typeof(Family));
                        foreach (Family fam in coll)
                        {
                            if (fam.Name == familyItem.FamilyName)
                            {
                                symbol = SearchForSymbol(fam, parms);
                                if (symbol != null)
                                {
                                    return symbol.Name;
                                }
                            }
                        }
                    }

                    // Reached only when no already loaded family had a matching symbol; if the
                    // family was loaded before, the out family stays null and the method returns
                    // empty.
                    using (Transaction loadTrans = new Transaction(localProjectDoc, familyItem.FamilyName))
                    {
                        Family family = null;
                        if (loadTrans.Start() == TransactionStatus.Started)
                        {
                            IgnoreFamilyLoadWarning opt = new IgnoreFamilyLoadWarning();
                            localProjectDoc.LoadFamily(familyItem.Filename, opt, out family);
                            loadTrans.Commit();
                        }

                        if (family != null)
                        {
                            symbol = SearchForSymbol(family, parms);
                            if (symbol != null)
                            {
                                return symbol.Name;
                            }
                        }
                    }
                }

                return String.Empty;
            }

            /// <summary>
            /// Clears the round-trip parameters on the current snapshot's elements, discards every
            /// snapshot, then empties the stored XML and GUID on the project information and resets
            /// the shared parameters; the document must be in an open transaction. The updater
            /// stays registered.
            /// </summary>
            public void Reset(Autodesk.Revit.DB.Document revitDoc)
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].ResetElements(revitDoc, ddSharedParms);
                    transDataList.Clear();
                    curDataIdx = -1;
                }

                Parameter parm = revitDoc.ProjectInformation.get_Parameter(ddSharedParms.Sds2ProjDef);
                if (parm != null)
                {
                    parm.Set(String.Empty);
                }

                parm = revitDoc.ProjectInformation.get_Parameter(ddSharedParms.Sds2GuidDef);
                if (parm != null)
                {
                    parm.Set(String.Empty);
                }

                ddSharedParms.Reset(revitDoc);
            }

            /// <summary>
            /// Pops the current snapshot only when its name matches, so a rollback of a transaction
            /// that never pushed one leaves the stack alone. The scratch project is closed in every
            /// case.
            /// </summary>
            public void RollbackTransEntry(string TransName, out bool isEmpty)
            {
                if (curDataIdx >= 0 && transDataList[curDataIdx].transName == TransName)
                {
                    transDataList.RemoveAt(curDataIdx);
                    --curDataIdx;
                }

                // True when no snapshot remains; the static caller then unregisters the updater
                // and forgets the document.
                isEmpty = (curDataIdx == -1);

                if(localProjectDoc != null)
                {
                    localProjectDoc.Close(false);
                    localProjectDoc.Dispose();
                    localProjectDoc = null;
                }
            }

            /// <summary>
            /// Finds the first snapshot whose name matches, from the current one on for undo and
            /// from the one after it for redo, since every export names its snapshot alike. Forward
            /// (redo) makes that snapshot current; backward (undo) makes the one before it current.
            /// If no name matches, the current index stays as it is.
            /// </summary>
            public void SetTransEntry(string TransName, bool forward, out bool isEmpty)
            {
                // Example with snapshots A, B, C and index 2: undo of C searches from index 2,
                // finds C and sets the index to 1; redo of C then searches from 3, finds nothing
                // and stays at 1. Undo of A at index 0 sets -1 and reports empty.
                isEmpty = false;
                // An undo with no snapshots has nothing to move; a redo may still find an entry.
                if (curDataIdx == -1 && forward != true)
                {
                    return;
                }

                int idx = 0;
                foreach (Sds2TransData data in transDataList)
                {
                    if (idx >= (forward ? curDataIdx + 1 : curDataIdx) && data.transName == TransName)
                    {
                        curDataIdx = idx;
                        if (forward != true)
                        {
                            --curDataIdx;
                        }
                        isEmpty = (curDataIdx == -1);
                        break;
                    }

                    ++idx;
                }
            }

            //  Used on a Delete operation
            public void DeleteElementSet(ICollection<ElementId> delElemSet)
            {
                // With no snapshot the deletion is not recorded anywhere.
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].DeleteElementSet(delElemSet);
                }
            }

            public void CleanupDeletedSet()
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].CleanupDeletedSet();
                }
            }

            public List<DeleteItem> GetDeletedSet()
            {
                if (curDataIdx >= 0)
                {
                    return transDataList[curDataIdx].GetDeletedSet();
                }

                return new List<DeleteItem>();
            }

            public void IncrementSequence()
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].IncrementSequence();
                }
            }

            public bool IsElementDeleted(string uniqueId)
            {
                if (curDataIdx < 0)
                {
                    return false;
                }

                return transDataList[curDataIdx].IsElementDeleted(uniqueId);
            }

            public void RemoveDeletedElement(ElementId eid)
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].RemoveDeletedElement(eid);
                }
            }

            public void SetElementSds2ID(ElementId eid, string Sds2Id)
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].SetElementSds2ID(eid, Sds2Id);
                }
            }

            public void SetElementSequence(ElementId eid, uint revitSeq)
            {
                if (curDataIdx >= 0)
                {
                    transDataList[curDataIdx].SetElementSequence(eid, revitSeq);
                }
            }

            #region Local Document
            /// <summary>
            /// Returns the cached scratch project, creating it on first use.
            /// </summary>
            internal Autodesk.Revit.DB.Document CreateLocalDocument(Autodesk.Revit.ApplicationServices.Application app)
            {
                if (localProjectDoc == null)
                {
                    localProjectDoc = RevitSentry.CreateLocalDocument(app);
                }

                return localProjectDoc;
            }
            #endregion

            /********** Revit XML Storage Map *********/
            #region Revit XML Storage Map

            //  Called after a "clean" load or a SetupTriggers success
            private void SetupMap(Autodesk.Revit.DB.Document revitDoc)
            {
                // Does nothing when the project information lacks the parameter or holds an empty
                // string; malformed text makes xmlDoc.Load throw XmlException to the caller. Must
                // run after a snapshot is current.
                Parameter parm = revitDoc.ProjectInformation.get_Parameter(ddSharedParms.Sds2ProjDef);
                if (parm != null)
                {
                    //  Retrieve data from XML to determine element status
                    string parmStr = parm.AsString();
                    if (!String.IsNullOrEmpty(parmStr))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        using (StringReader stringReader = new StringReader(parmStr))
                        {
                            using (XmlReader xmlReader = XmlReader.Create(stringReader))
                            {
                                xmlDoc.Load(xmlReader);
                            }
                        }

                        // The stored entries overwrite those collected from the model, and the
                        // stored Sequence replaces the start value of 1.
                        transDataList[curDataIdx].SetupMap(xmlDoc, revitDoc);
                    }
                }
            }

            //  Called on document save
            public void SaveMap(Autodesk.Revit.DB.Document revitDoc)
            {
                // Without the project information parameter nothing is written; Parameter.Set
                // needs the transaction that DocumentSaving and DocumentSavingAs open.
                Parameter parm = revitDoc.ProjectInformation.get_Parameter(ddSharedParms.Sds2ProjDef);
                if (parm == null)
                {
                    return;
                }

                XmlDocument xmlDoc = new XmlDocument();
                transDataList[curDataIdx].SaveMap(revitDoc, xmlDoc);

                //  Save the Document
                StringBuilder sb = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(sb))
                {
                    xmlDoc.Save(writer);
                    parm.Set(sb.ToString());
                }
            }
            #endregion


            /// <summary>
            /// Registers one optional updater per Sds2DocData on first call; if the registry
            /// already holds that updater id it returns false and adds no triggers. Triggers fire
            /// on addition, deletion and any change of structural columns and structural framing.
            /// </summary>
            internal bool SetupTriggers(Autodesk.Revit.DB.Document revitDoc)
            {
                if (updaterId == null)
                {
                    // add an updater
                    StructuralUpdater updater = new StructuralUpdater(s_addInId);
                    if (UpdaterRegistry.IsUpdaterRegistered(updater.GetUpdaterId()))
                    {
                        return false;
                    }

                    UpdaterRegistry.RegisterUpdater(updater, revitDoc);
                    updaterId = updater.GetUpdaterId();
                    // Optional, so Revit can open the document on a machine where the updater is
                    // absent.
                    UpdaterRegistry.SetIsUpdaterOptional(updaterId, true);
                }

                // ChangeType.ConcatenateChangeTypes combines the kinds so one trigger per category
                // covers additions, deletions and any other change.
                ChangeType triggerChanges = ChangeType.ConcatenateChangeTypes(Element.GetChangeTypeElementAddition(),
                                                                                Element.GetChangeTypeElementDeletion());
                triggerChanges = ChangeType.ConcatenateChangeTypes(triggerChanges, Element.GetChangeTypeAny());

                // add a trigger for Category - Structural Columns
                ElementCategoryFilter framingFilter = new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns);
                UpdaterRegistry.AddTrigger(updaterId, revitDoc, framingFilter, triggerChanges);

                // add a trigger for Category - Framing Elements
                ElementCategoryFilter connFilter = new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming);
                UpdaterRegistry.AddTrigger(updaterId, revitDoc, connFilter, triggerChanges);

                return true;
            }

            /// <summary>
            /// Safe to call repeatedly: after the first call updaterId is null and later calls do
            /// nothing.
            /// </summary>
            public void RemoveTriggers()
            {
                if (updaterId != null)
                {
                    if (UpdaterRegistry.IsUpdaterRegistered(updaterId))
                    {
                        UpdaterRegistry.UnregisterUpdater(updaterId);
                    }
                    updaterId.Dispose();
                    updaterId = null;
                }
            }
        }

        internal static SDS2HeaderData Sds2HeaderParms
        {
            get { return s_curSds2DocParms == null ? null : s_curSds2DocParms.Sds2HeaderParms; }
            // Ignored when no document is current.
            set { if (s_curSds2DocParms != null) s_curSds2DocParms.Sds2HeaderParms = value; }
        }

        internal static uint CurSequence
        {
            get
            {
                return s_curSds2DocParms == null ? 1 : s_curSds2DocParms.CurSequence;
            }
        }

        internal static bool IsConnDesignInstalled
        {
            get
            {
                return ConnDesignClass != null;
            }
        }

        /// <summary>
        /// Scans the loaded assemblies for one whose simple name is DormeNex and takes its
        /// RoundTripConnection type; when several match, the last one found wins. If none is loaded
        /// the result stays null and the scan runs again next time, so a later load is picked up.
        /// </summary>
        internal static Type ConnDesignClass
        {
            get
            {
                if (s_ConnDesignClass == null)
                {
                    AppDomain appDomain = AppDomain.CurrentDomain;
                    Assembly[] assemblies = appDomain.GetAssemblies();
                    foreach (var asm in assemblies)
                    {
                        AssemblyName asmName = new AssemblyName(asm.FullName);
                        if (asmName.Name == "DormeNex")
                        {
                            s_ConnDesignClass = asm.GetType("DormeNex.RoundTripConnection");
                        }
                    }
                }

                return s_ConnDesignClass;
            }
        }

        /// <summary>
        /// This and the following static methods forward to the current document and return
        /// defaults or do nothing when none is current.
        /// </summary>
        public static void AddElementSet(Autodesk.Revit.DB.Document revitDoc, ICollection<ElementId> addedElemSet)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.AddElementSet(revitDoc, addedElemSet);
            }
        }

        public static void DeleteElementSet(ICollection<ElementId> delElemSet)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.DeleteElementSet(delElemSet);
            }
        }

        public static void CleanupDeletedSet()
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.CleanupDeletedSet();
            }
        }

        public static void CreateFamilySymbol(Autodesk.Revit.DB.Document revitDoc, FamilyItem familyItem, DDXmlElement ddElem,
                                                SortedList<string, double> parms, out FamilySymbol symbol)
        {
            symbol = null;
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.CreateFamilySymbol(revitDoc, familyItem, ddElem, parms, out symbol);
            }
        }

        public static string FindFamilySymbolName(Autodesk.Revit.DB.Document revitDoc, FamilyItem familyItem,
                                                    SortedList<string, double> parms)
        {
            if (s_curSds2DocParms != null)
            {
                return s_curSds2DocParms.FindFamilySymbolName(revitDoc, familyItem, parms);
            }
            return String.Empty;
        }

        public static bool IsElementDeleted(string uniqueId)
        {
            return (s_curSds2DocParms == null ? false : s_curSds2DocParms.IsElementDeleted(uniqueId));
        }

        public static List<DeleteItem> GetDeletedSet()
        {
            return (s_curSds2DocParms == null ? new List<DeleteItem>() : s_curSds2DocParms.GetDeletedSet());
        }

        public static void RemoveDeletedElement(ElementId eid)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.RemoveDeletedElement(eid);
            }
        }

        public static void SetElementSds2ID(ElementId eid, string Sds2Id)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.SetElementSds2ID(eid, Sds2Id);
            }
        }

        public static void SetElementSequence(ElementId eid, uint revitSeq)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.SetElementSequence(eid, revitSeq);
            }
        }

        /// <summary>
        /// The static state is reset before the host version check, so it exists even when Failed
        /// is returned; in that case no ribbon items or event handlers are added.
        /// </summary>
        internal static Result Setup(UIControlledApplication application)
        {
            s_addInId = application.ActiveAddInId;
            s_Sds2DocParms = new SortedList<string, Sds2DocData>();
            s_basenameFamilyMap = new BasenameFamily();
            s_curSds2DocParms = null;
            s_ConnDesignClass = null;

            string version = application.ControlledApplication.VersionNumber;
            // Any host version number other than the one string compared here makes the add-in
            // fail to load.
            if (version != "2022")
            {
                return Result.Failed;
            }

            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            try
            {
                application.CreateRibbonTab("SDS2");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException){} // the SDS2 ribbon tab was already created, so no need to try creating it again. 

            RibbonPanel panel = application.CreateRibbonPanel("SDS2", RevitRoundtrip.SdsByDormeNex);
            PulldownButton exportToSDS2Button = panel.AddItem(new PulldownButtonData("ExportToSDS2", RevitRoundtrip.RevitToSds)) as PulldownButton;
            exportToSDS2Button.LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/SyncToSDS2.png"));
            exportToSDS2Button.Image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/SyncToSDS2_16x16.png"));
            exportToSDS2Button.ToolTip = RevitRoundtrip.ExportToolTip;

            PushButton exportModifiedButton = exportToSDS2Button.AddPushButton(new PushButtonData("ExportAllModifiedToSDS2",                    //  Internal ID
                                                                                                        RevitRoundtrip.AllModifiedStructuralElements,   //  UI Text
                                                                                                        assemblyPath,                                   //  path to the assembly containing command
                                                                                                        "CalreDex.RevitExportAllModified"));        //  Command class
            // The named class decides when Revit enables this button.
            exportModifiedButton.AvailabilityClassName = "CalreDex.RevitExportAllAccessibilityCheck";
            exportModifiedButton.ToolTip = RevitRoundtrip.ExportModifiedToolTip;

            PushButton exportSelectedModifiedButton = exportToSDS2Button.AddPushButton(new PushButtonData("ExportSelectedModifiedToSDS2",     //  Internal ID
                                                                                                            RevitRoundtrip.SelectedModifiedStructuralElements, //  UI Text
                                                                                                            assemblyPath,                                 //  path to the assembly containing command
                                                                                                            "CalreDex.RevitExportSelectedModified"));    //  Command class
            exportSelectedModifiedButton.AvailabilityClassName = "CalreDex.RevitExportSelectedAccessibilityCheck";
            exportSelectedModifiedButton.ToolTip = RevitRoundtrip.ExportSelectedModifiedToolTip;

            PushButton exportAllButton = exportToSDS2Button.AddPushButton(new PushButtonData("ExportAllToSDS2", 
                                                           RevitRoundtrip.AllStructuralElements, 
                                                           assemblyPath, 
                                                           "CalreDex.RevitExportAll"));
            exportAllButton.AvailabilityClassName = "CalreDex.RevitExportAllAccessibilityCheck";
            exportAllButton.ToolTip = RevitRoundtrip.ExportAllToolTip;

            PushButton exportSelectedButton = exportToSDS2Button.AddPushButton(new PushButtonData("ExportSelectedToSDS2",
                                                            RevitRoundtrip.SelectedStructuralElements,
                                                            assemblyPath,
                                                            "CalreDex.RevitExportSelected"));
            exportSelectedButton.AvailabilityClassName = "CalreDex.RevitExportSelectedAccessibilityCheck";
            exportSelectedButton.ToolTip = RevitRoundtrip.ExportSelectToolTip;

            PushButton exportResetButton = exportToSDS2Button.AddPushButton(new PushButtonData("ExportAllResetToSDS2",
                                                            RevitRoundtrip.AllStructuralElementsToNewJob,
                                                            assemblyPath,
                                                            "CalreDex.RevitExportAllReset"));
            exportResetButton.AvailabilityClassName = "CalreDex.RevitExportAllAccessibilityCheck";
            exportResetButton.ToolTip = RevitRoundtrip.ExportResetToolTip;

            // The About button is added only when the flag is set.
            if (GitVersion.ShowGitVersionInfo)
            {
                exportToSDS2Button.AddPushButton(new PushButtonData("About",  //  Internal ID
                                                                    "About", //  UI Text
                                                                    assemblyPath, //  path to the assembly containing command
                                                                    "CalreDex.RevitAbout"));         //  Command class
            }

            PushButton importFromSDS2Button = panel.AddItem(new PushButtonData("ImportAllToSDS2",
                                                            RevitRoundtrip.SdsToRevit,
                                                            assemblyPath,
                                                            "CalreDex.RevitImport")) as PushButton;
            importFromSDS2Button.LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/SyncFromSDS2.png"));
            importFromSDS2Button.Image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/SyncFromSDS2_16x16.png"));
            importFromSDS2Button.ToolTip = RevitRoundtrip.ImportToolTip;
            importFromSDS2Button.AvailabilityClassName = "CalreDex.RevitImportAccessibilityCheck";

            PushButton materialSetupButton = panel.AddItem(new PushButtonData("SetupMtrlMapping",
                                                             RevitRoundtrip.SetupMaterials,
                                                            assemblyPath,
                                                             "CalreDex.RevitMtrlSetup")) as PushButton;
            materialSetupButton.LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/Options_32.png"));
            materialSetupButton.Image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/CalreDex;component/Resources/Options_16.png"));
            materialSetupButton.ToolTip = RevitRoundtrip.SetupToolTip;
            materialSetupButton.AvailabilityClassName = "CalreDex.RevitMtrlSetupAccessibilityCheck";

                //  Setup Revit event handlers
            application.ControlledApplication.DocumentOpened += new EventHandler<DocumentOpenedEventArgs>(DocumentOpened);
            // These handlers maintain s_Sds2DocParms and s_curSds2DocParms; without them snapshots
            // would never be created on open, saved on save or removed on close.
            application.ControlledApplication.DocumentCreated += new EventHandler<DocumentCreatedEventArgs>(DocumentCreated);
            application.ControlledApplication.DocumentChanged += new EventHandler<DocumentChangedEventArgs>(DocumentChanged);
            application.ControlledApplication.DocumentSavingAs += new EventHandler<DocumentSavingAsEventArgs>(DocumentSavingAs);
            application.ControlledApplication.DocumentSaving += new EventHandler<DocumentSavingEventArgs>(DocumentSaving);
            application.ControlledApplication.DocumentClosing += new EventHandler<DocumentClosingEventArgs>(DocumentClosing);
            application.ControlledApplication.DocumentClosed += new EventHandler<DocumentClosedEventArgs>(DocumentClosed);
            return Result.Succeeded;
        }

        internal static void Shutdown(UIControlledApplication application)
        {
            //  Remove Revit event handlers
            application.ControlledApplication.DocumentOpened -= new EventHandler<DocumentOpenedEventArgs>(DocumentOpened);
            // Removing with a new delegate works because delegates compare equal when their target
            // and method match; the static fields are cleared only after every handler is
            // detached.
            application.ControlledApplication.DocumentCreated -= new EventHandler<DocumentCreatedEventArgs>(DocumentCreated);
            application.ControlledApplication.DocumentChanged -= new EventHandler<DocumentChangedEventArgs>(DocumentChanged);
            application.ControlledApplication.DocumentSaving -= new EventHandler<DocumentSavingEventArgs>(DocumentSaving);
            application.ControlledApplication.DocumentSavingAs -= new EventHandler<DocumentSavingAsEventArgs>(DocumentSavingAs);
            application.ControlledApplication.DocumentClosing -= new EventHandler<DocumentClosingEventArgs>(DocumentClosing);
            application.ControlledApplication.DocumentClosed -= new EventHandler<DocumentClosedEventArgs>(DocumentClosed);

            s_curSds2DocParms = null;
            s_Sds2DocParms = null;
            s_basenameFamilyMap = null;
            s_ConnDesignClass = null;
            s_addInId = null;
        }

        /// <summary>
        /// The caller owns the returned document and must close and dispose it, as Sds2DocData
        /// does.
        /// </summary>
        internal static Autodesk.Revit.DB.Document CreateLocalDocument(Autodesk.Revit.ApplicationServices.Application app)
        {
            return app.NewProjectDocument(app.DefaultProjectTemplate);
        }

        /// <summary>
        /// After SetCurSds2DocParms s_curSds2DocParms is never null, so the dereference here cannot
        /// see null.
        /// </summary>
        public static void SetupConnectionRoundTripParms(Autodesk.Revit.DB.Document revitDoc)
        {
            SetCurSds2DocParms(revitDoc);

            s_curSds2DocParms.ddSharedParms.SetupConnectionRoundTripParms(revitDoc);
        }

        /// <summary>
        /// The first call for a document creates its Sds2DocData and registers triggers before
        /// pushing a snapshot.
        /// </summary>
        public static void AddTransEntry(Autodesk.Revit.DB.Document revitDoc, string TransName, bool useConnDesign)
        {
            SetCurSds2DocParms(revitDoc);

            s_curSds2DocParms.AddTransEntry(revitDoc, TransName);
        }

        /// <summary>
        /// Reuses a stored entry for the document's key; otherwise creates one and stores it only
        /// when SetupTriggers succeeds. If it fails, the new object is still made current but is
        /// not kept in the map for later lookups.
        /// </summary>
        private static void SetCurSds2DocParms(Autodesk.Revit.DB.Document revitDoc)
        {
            //  Setup ExternalResourceMap for document
            string uniqueId = revitDoc.ProjectInformation.UniqueId;

            if (String.IsNullOrEmpty(uniqueId))
            {
                //  Happens on an unsaved document
                uniqueId = revitDoc.Title;
            }

            if (s_Sds2DocParms.ContainsKey(uniqueId))
            {
                s_curSds2DocParms = s_Sds2DocParms[uniqueId];
            }
            else
            {
                s_curSds2DocParms = new Sds2DocData();
                if (s_curSds2DocParms.SetupTriggers(revitDoc))
                {
                    s_Sds2DocParms[uniqueId] = s_curSds2DocParms;
                }
                else
                {
                    //  We may have been swapped out
                    foreach (var p in s_Sds2DocParms)
                    {
                        if (p.Equals(s_curSds2DocParms))
                        {
                            s_curSds2DocParms = p.Value;
                            break;
                        }
                    }
                }
            }
        }

        public static void CommitTransEntry(bool clearLocalProj)
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.CommitTransEntry(clearLocalProj);
            }
        }

        /// <summary>
        /// Compares each wanted value in inches against the symbol's parameter, converted from
        /// internal feet. Example: 0.5 ft gives 6.0 in, which matches 6.0005 since the gap 0.0005
        /// is under 0.001. A missing parameter fails the match; an empty parms list matches any
        /// symbol.
        /// </summary>
        internal static bool MatchSymbolParms(FamilySymbol sym, SortedList<string, double> parms)
        {
            bool match = true;
            foreach (var parm in parms)
            {
                Parameter p = sym.LookupParameter(parm.Key);
                if (p == null)
                {
                    match = false;
                    break;
                }

                double pValue = p.AsDouble() * 12.0;
                if (Math.Abs(pValue - parm.Value) > 1.0e-3)
                {
                    match = false;
                    break;
                }
            }

            return (match);
        }

        //  Modeled on code for Start command
        internal static bool ResetToBeginning(Autodesk.Revit.DB.Document revitDoc)
        {
            // With no current document there is nothing to reset, so the caller may proceed.
            if (s_curSds2DocParms == null)
            {
                return true;
            }

            string uniqueId = revitDoc.ProjectInformation.UniqueId;

            if (String.IsNullOrEmpty(uniqueId))
            {
                //  Happens on an unsaved document
                uniqueId = revitDoc.Title;
            }

            if (s_Sds2DocParms.ContainsKey(uniqueId))
            {
                // Only resets when this document's entry is the current one; otherwise it returns
                // true without asking.
                if (s_curSds2DocParms == s_Sds2DocParms[uniqueId])
                {
                    TaskDialogResult dlgResponse = TaskDialog.Show(RevitRoundtrip.ResetRoundtripping,
                                                                    RevitRoundtrip.ResetRoundtripQuestion,
                                                                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);

                    if (dlgResponse == TaskDialogResult.No)
                    {
                        return false;
                    }

                    // The user agreed, so all snapshots and stored round-trip data for the
                    // document are cleared.
                    s_curSds2DocParms.Reset(revitDoc);
                }
            }

            return true;
        }

        /// <summary>
        /// Acts only when the document's entry is current; if the rollback empties its stack, the
        /// updater is unregistered and the entry forgotten, so the next AddTransEntry starts again
        /// from the model.
        /// </summary>
        public static void RollbackTransEntry(Autodesk.Revit.DB.Document revitDoc, string TransName)
        {
            string uniqueId = revitDoc.ProjectInformation.UniqueId;

            if (String.IsNullOrEmpty(uniqueId))
            {
                //  Happens on an unsaved document
                uniqueId = revitDoc.Title;
            }

            if (s_Sds2DocParms.ContainsKey(uniqueId) == true)
            {
                if (s_curSds2DocParms == s_Sds2DocParms[uniqueId])
                {
                    bool isEmpty;
                    s_curSds2DocParms.RollbackTransEntry(TransName, out isEmpty);
                    if (isEmpty == true)
                    {
                        s_curSds2DocParms.RemoveTriggers();
                        s_curSds2DocParms = null;
                        s_Sds2DocParms.Remove(uniqueId);
                    }
                }
            }
        }

        /// <summary>
        /// Works on s_curSds2DocParms, not on the entry looked up by key; the key is used only to
        /// drop the entry when its stack empties.
        /// </summary>
        public static void DocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            /*
                This document change reponder is needed to determine where elements were added to or deleted
                from with an undo or redo.  Without the ability to retrieve a modified element list from the
                document, manage our list with help from the transaction entries.
             */
            if (args.GetDocument().IsFamilyDocument == true)
            {
                return;
            }

            if (args.Operation != UndoOperation.TransactionUndone && args.Operation != UndoOperation.TransactionRedone)
            {
                return;
            }

            if (s_curSds2DocParms == null)
            {
                return;
            }

            try
            {
                string uniqueId = args.GetDocument().ProjectInformation.UniqueId;

                if (String.IsNullOrEmpty(uniqueId))
                {
                    //  Happens on an unsaved document
                    uniqueId = args.GetDocument().Title;
                }

                // Each undone or redone transaction name moves the snapshot index in turn; the
                // loop stops once the stack is empty since the current entry is then gone.
                IList<string> names = args.GetTransactionNames();
                foreach (var name in names)
                {
                    bool isEmpty;
                    s_curSds2DocParms.SetTransEntry(name, (args.Operation == UndoOperation.TransactionRedone), out isEmpty);
                    if (isEmpty == true)
                    {
                        s_curSds2DocParms.RemoveTriggers();
                        s_curSds2DocParms = null;
                        s_Sds2DocParms.Remove(uniqueId);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                    // Errors are shown in a message box so they do not propagate out of the Revit
                    // event handler.
                    MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }

        }

        public static void DocumentCreated(object sender, Autodesk.Revit.DB.Events.DocumentCreatedEventArgs args)
        {
            // A new project with an active view has no tracking until it is opened or exported, so
            // the current pointer is cleared.
            if (args.Document.IsFamilyDocument == false && args.Document.ActiveView != null)
            {
                s_curSds2DocParms = null;
            }
        }

        public static void DocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs args)
        {
            if (args.Document == null || args.Document.IsFamilyDocument == true)
            {
                return;
            }

            try
            {
                //  Check if we are using DormeNexSharedParameters - if not, don't bother setting up triggers
                DormeNexSharedParameters ddParms = new DormeNexSharedParameters();
                // Documents without any of the shared parameters get no entry and clear the
                // current pointer.
                var parmState = ddParms.HasParameters(args.Document);

                if (parmState != DormeNexSharedParameters.ParmState.None) 
                {
                    string uniqueId = args.Document.ProjectInformation.UniqueId;

                    if (String.IsNullOrEmpty(uniqueId))
                    {
                        //  Happens on an unsaved document
                        uniqueId = args.Document.Title;
                    }

                    if (s_Sds2DocParms.ContainsKey(uniqueId) == false)
                    {
                        //  Setup ExternalResourceMap for document
                        s_curSds2DocParms = new Sds2DocData();
                        // If registration fails the entry is not stored, but it is still current
                        // and its first snapshot is still built.
                        if (s_curSds2DocParms.SetupTriggers(args.Document))
                        {
                            //  Triggers are setup, so will listen for element changes
                            s_Sds2DocParms[uniqueId] = s_curSds2DocParms;
                        }

                        if (parmState == DormeNexSharedParameters.ParmState.Basic)
                        {
                            //  This is really kind of a trick - it sets the DesignId to the minimal parameter set,
                            //  even though RoundTripConnection is there.  Need better way to cylce back and add in 
                            //  ConnDesign if they turn on integration.
                            using (Transaction trans = new Transaction(args.Document, "Parameter Updates"))
                            {
                                // In the Basic state the setup writes to the document, which needs
                                // this transaction.
                                if (trans.Start() == TransactionStatus.Started)
                                {
                                    s_curSds2DocParms.AddTransEntry(args.Document, String.Empty);
                                    trans.Commit();
                                }
                            }
                        }
                        else
                        {
                            // Here AddTransEntry runs without a transaction of its own.
                            s_curSds2DocParms.AddTransEntry(args.Document, String.Empty);
                        }
                    }
                    else
                    {
                        //  Empty document (after "New Project") shows as a DocumentOpen event
                        s_curSds2DocParms = s_Sds2DocParms[uniqueId];
                    }
                }
                else
                {
                    s_curSds2DocParms = null;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }
        }

        public static void DocumentSaving(object sender, Autodesk.Revit.DB.Events.DocumentSavingEventArgs args)
        {
            /*  If we're a Family document, then in-line document editting is going 
             *  on - any map is done at the end.
             */
            if (args.Document.IsFamilyDocument == true)
            {
                return;
            }

            try
            {
                string uniqueId = args.Document.ProjectInformation.UniqueId;

                if (String.IsNullOrEmpty(uniqueId))
                {
                    //  Happens on an unsaved document
                    uniqueId = args.Document.Title;
                }

                if (s_Sds2DocParms.ContainsKey(uniqueId))
                {
                    // The map is written in its own transaction during the saving event so the
                    // stored XML is included in the file being saved.
                    using (Transaction trans = new Transaction(args.Document))
                    {
                        if (trans.Start(RevitRoundtrip.SavingReferenceInfo) == TransactionStatus.Started)
                        {
                            s_Sds2DocParms[uniqueId].SaveMap(args.Document);
                            trans.Commit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }
        }

        public static void DocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs args)
        {
            /*  If we're a Family document, then in-line document editting is going 
             *  on - any map is done at the end.
             */
            if (args.Document.IsFamilyDocument == true)
            {
                return;
            }

            try
            {
                string uniqueId = args.Document.ProjectInformation.UniqueId;

                if (String.IsNullOrEmpty(uniqueId))
                {
                    //  Happens on an unsaved document
                    uniqueId = args.Document.Title;
                }

                if (s_Sds2DocParms.ContainsKey(uniqueId))
                {
                    using (Transaction trans = new Transaction(args.Document))
                    {
                        if (trans.Start(RevitRoundtrip.SavingReferenceInfo) == TransactionStatus.Started)
                        {
                            s_Sds2DocParms[uniqueId].SaveMap(args.Document);
                            trans.Commit();
                        }
                    }

                    // The entry stays under the project's unique id, which Save As does not change.
                }
            }
            catch (Exception e)
            {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace);
            }
        }

        public static void DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
        {
            if (args.Document.IsFamilyDocument == true || s_Sds2DocParms == null)
            {
                return;
            }

            string uniqueId = args.Document.ProjectInformation.UniqueId;

            if (String.IsNullOrEmpty(uniqueId))
            {
                //  Happens on an unsaved document
                uniqueId = args.Document.Title;
            }

            if (s_Sds2DocParms.ContainsKey(uniqueId))
            {
                // DocumentClosed only receives an id, so it is recorded here while the document
                // can still be read.
                s_Sds2DocParms[uniqueId].DocumentId = args.DocumentId;
            }
        }

        public static void DocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs args)
        {
            if (s_Sds2DocParms == null)
            {
                return;
            }

            // A cancelled or failed close leaves the entry in place.
            if (args.Status == Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded)
            {
                foreach (var mapEntry in s_Sds2DocParms)
                {
                    if (mapEntry.Value.DocumentId == args.DocumentId)
                    {
                        if (s_curSds2DocParms == mapEntry.Value)
                        {
                            s_curSds2DocParms = null;
                        }

                        mapEntry.Value.RemoveTriggers();
                        // Removing an entry invalidates the enumeration, so the loop must break
                        // right after; at most one entry is removed.
                        s_Sds2DocParms.Remove(mapEntry.Key);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Later additions and deletions in the current snapshot are stamped with the new value,
        /// which CleanupDeletedSet compares against the header's m_revitSequence.
        /// </summary>
        public static void IncrementSequence()
        {
            if (s_curSds2DocParms != null)
            {
                s_curSds2DocParms.IncrementSequence();
            }
        }
    }
}
