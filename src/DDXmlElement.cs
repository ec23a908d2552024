using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using CalreDex.ImportAtoms;

namespace CalreDex
{
    /// <summary>
    /// One Element of the transfer file's Model and all the import decides and does for it: read
    /// it, match it with the Revit member(s), describe the changes for the dialog, apply them in a
    /// transaction and keep the errors for the error list. Points and lengths from the file are in
    /// inches.
    /// </summary>
    internal class DDXmlElement
    {
        // work points closer than this, in inches, are the same point
        const double c_pointTolerance = 0.001;

        bool m_isMember;            // the node is an Element of type member
        bool m_isDeletedInFile;     // state="deleted"
        bool m_isAddedInFile;       // state="added"
        bool m_hasWorkPoint;        // the file gives the work line
        bool m_hasMember;           // the file gives the Member data
        XYZ m_midArcPt;             // arc mid point, null for straight members
        string m_sectionType;       // material type of the section size
        string m_phase;             // created phase name
        SortedList<string, double> m_dimensions;  // section dimensions, inches
        string m_memberOptions;     // connection design strings, null when not imported
        string m_connLeft;
        string m_connRight;
        string m_errorString;
        DormeNexSharedParameters m_ddsp;

        internal DDXmlElement()
        {
            ElementState = DDElemState.NoChange;
            Sds2ID = Guid.Empty;
            UniqueID = string.Empty;
            SectionSize = string.Empty;
            MemberType = string.Empty;
            FoundElementList = new List<ElementMatchInfo>();
            FailureType = FailureResolutionType.Invalid;
            LeftPt = XYZ.Zero;
            RightPt = XYZ.Zero;
            // NaN marks a camber the file does not give.
            XmlCamber = double.NaN;
            XmlGrade = string.Empty;
            XmlGradeAtribs = new SortedList<string, double>();
            XmlRollType = RollType.Rotation0;
            // int.MaxValue marks a stud count the file does not give.
            XmlStudCount = int.MaxValue;
            m_sectionType = string.Empty;
            m_phase = string.Empty;
            m_dimensions = new SortedList<string, double>();
            m_errorString = string.Empty;
        }

        internal DDElemState ElementState { get; private set; }
        internal Guid Sds2ID { get; private set; }
        internal string UniqueID { get; private set; }
        internal string SectionSize { get; private set; }
        internal string MemberType { get; private set; }
        internal uint Sequence { get; private set; }
        internal List<ElementMatchInfo> FoundElementList { get; private set; }
        internal bool ReplaceElement { get; set; }
        internal ElementId ElementModified { get; private set; }
        internal FailureResolutionType FailureType { get; set; }
        internal bool WarningOnImport { get; set; }
        internal string ErrorString { get { return m_errorString; } }

        // values the import atoms read
        internal XYZ LeftPt { get; private set; }
        internal XYZ RightPt { get; private set; }
        internal double XmlLeftSetback { get; private set; }
        internal double XmlRightSetback { get; private set; }
        internal RollType XmlRollType { get; private set; }
        internal bool XmlIsMetricType { get; private set; }
        internal string XmlGrade { get; private set; }
        internal SortedList<string, double> XmlGradeAtribs { get; private set; }
        internal bool XmlIsMirrored { get; private set; }
        internal int XmlStudCount { get; private set; }
        internal double XmlCamber { get; private set; }
        internal double XmlRotation { get; private set; }
        internal bool XmlSwapEnds { get; private set; }

        /// <summary>
        /// Appends, since one element can fail in several transactions.
        /// </summary>
        internal void SetErrorString(string error)
        {
            // Callers end each message with "\n".
            m_errorString += error;
        }

        internal void SetFailureHandler(Transaction trans)
        {
            FailureHandlingOptions options = trans.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new UpdateElementResolver(this));
            trans.SetFailureHandlingOptions(options);
        }

        #region Read

        /// <summary>
        /// Reads one child of the Model node; any node that is not a member Element is kept as a
        /// no-change element.
        /// </summary>
        internal void ReadElement(XmlNode node, bool isConnDesignInstalled)
        {
            XmlElement elem = node as XmlElement;
            // Non-member nodes keep m_isMember false, so DetermineStatus always leaves them
            // NoChange.
            if (elem == null || elem.Name != "Element" || elem.GetAttribute("type") != "member")
                return;
            m_isMember = true;

            switch (elem.GetAttribute("state"))
            {
                case "added":
                    m_isAddedInFile = true;
                    break;
                case "deleted":
                    m_isDeletedInFile = true;
                    break;
                case "modified":
                case "unmodified":
                case "guided":
                    break;
                default:
                    // Any other state value aborts reading the file.
                    throw new InvalidElementStateException();
            }

            UniqueID = InnerText(elem, "UniqueID");
            Guid sds2Id;
            if (Guid.TryParse(InnerText(elem, "SDS2_GUID"), out sds2Id))
                Sds2ID = sds2Id;
            uint sequence;
            if (uint.TryParse(InnerText(elem, "Sequence"), NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence))
                Sequence = sequence;

            XmlElement memberEl = elem["Member"];
            if (memberEl != null)
            {
                m_hasMember = true;
                ReadMember(memberEl);
            }

            // columns write Bottom and Top, other members Left and Right
            XmlElement workPointEl = elem["WorkPoint"];
            if (workPointEl != null)
            {
                m_hasWorkPoint = true;
                double setback;
                // A missing end makes ReadPoint throw, because it rejects null.
                LeftPt = ReadPoint(workPointEl["Left"] ?? workPointEl["Bottom"], out setback);
                XmlLeftSetback = setback;
                RightPt = ReadPoint(workPointEl["Right"] ?? workPointEl["Top"], out setback);
                XmlRightSetback = setback;
                if (workPointEl["MidArcPoint"] != null)
                    m_midArcPt = ReadPoint(workPointEl["MidArcPoint"], out setback);
                RollType rollType;
                // Enum.TryParse accepts the RollType names or their numbers. Anything else keeps
                // Rotation0.
                if (Enum.TryParse(InnerText(workPointEl, "RollType"), out rollType))
                    XmlRollType = rollType;
            }

            XmlElement connDesignEl = elem["ConnDesign"];
            // Without connection design all three stay null, which keeps HasConnData false.
            if (isConnDesignInstalled && connDesignEl != null)
            {
                m_memberOptions = ReadConnection(connDesignEl["MemberOptions"]);
                m_connLeft = ReadConnection(connDesignEl["ConnectionLeft"]);
                m_connRight = ReadConnection(connDesignEl["ConnectionRight"]);
            }
        }

        private void ReadMember(XmlElement memberEl)
        {
            XmlElement sizeEl = memberEl["SectionSize"];
            if (sizeEl != null)
            {
                XmlIsMetricType = InnerText(sizeEl, "Units") == "Metric";
                m_sectionType = InnerText(sizeEl, "Type");
                SectionSize = InnerText(sizeEl, "Name");
                XmlElement dimEl = sizeEl["Dimensions"];
                if (dimEl != null)
                {
                    foreach (XmlAttribute attr in dimEl.Attributes)
                    {
                        double value;
                        if (double.TryParse(attr.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                            m_dimensions[attr.Name.Replace('_', ' ')] = value;
                    }
                }
            }

            XmlElement gradeEl = memberEl["Grade"];
            if (gradeEl != null)
            {
                // The Name attribute takes precedence over the element text.
                XmlGrade = gradeEl.HasAttribute("Name") ? gradeEl.GetAttribute("Name") : gradeEl.InnerText;
                // Missing or unparsable values are left out. With none parsed, BuildAtoms adds no
                // Grade atom.
                foreach (string key in new[] { "Fu", "Fy", "poisson", "elasticity" })
                {
                    double value;
                    if (double.TryParse(gradeEl.GetAttribute(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        XmlGradeAtribs[key] = value;
                }
            }

            m_phase = InnerText(memberEl, "Phase");
            MemberType = InnerText(memberEl, "Type");
            // Only the text "1" counts as true.
            XmlIsMirrored = InnerText(memberEl, "Mirrored") == "1";
            XmlSwapEnds = InnerText(memberEl, "SwapEnds") == "1";

            int studCount;
            if (int.TryParse(InnerText(memberEl, "StudCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out studCount))
                XmlStudCount = studCount;
            double camber;
            if (double.TryParse(InnerText(memberEl, "Camber"), NumberStyles.Float, CultureInfo.InvariantCulture, out camber))
                XmlCamber = camber;
            double rotation;
            // An unparsable rotation leaves XmlRotation at 0. A beam rotation of 30 becomes -30.
            if (double.TryParse(InnerText(memberEl, "Rotation"), NumberStyles.Float, CultureInfo.InvariantCulture, out rotation))
            {
                // the export writes the rotation of members other than columns negated
                XmlRotation = MemberType == "Column" ? rotation : -rotation;
            }
        }

        private static XYZ ReadPoint(XmlElement pointEl, out double setback)
        {
            setback = 0.0;
            double x, y, z;
            if (pointEl == null ||
                !double.TryParse(pointEl.GetAttribute("x"), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !double.TryParse(pointEl.GetAttribute("y"), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !double.TryParse(pointEl.GetAttribute("z"), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                throw new InvalidWorkpointValuesException();
            // A setback that is present but unparsable throws instead of defaulting to 0.
            if (pointEl.HasAttribute("setback") &&
                !double.TryParse(pointEl.GetAttribute("setback"), NumberStyles.Float, CultureInfo.InvariantCulture, out setback))
                throw new InvalidWorkpointValuesException();
            return new XYZ(x, y, z);
        }

        /// <summary>
        /// A connection string is kept only when it is newer than the last import, as the setup
        /// strings are; null when there is none.
        /// </summary>
        private static string ReadConnection(XmlElement connEl)
        {
            // A missing or empty connection is null, so it never counts as connection data.
            if (connEl == null || string.IsNullOrEmpty(connEl.InnerText))
                return null;
            // A connection with no sequence, or sequence 0, is always kept, as is any connection
            // when no previous import header exists. Otherwise, with a header sequence of 7, a
            // connection with sequence 8 is kept and one with 7 is dropped.
            uint sequence = 0;
            if (connEl.HasAttribute("sequence"))
                sequence = uint.Parse(connEl.GetAttribute("sequence"), CultureInfo.InvariantCulture);
            if (sequence == 0
             || RevitSentry.Sds2HeaderParms == null
             || sequence > RevitSentry.Sds2HeaderParms.m_sequence)
                return connEl.InnerText;
            return null;
        }

        private static string InnerText(XmlElement parent, string name)
        {
            XmlElement child = parent[name];
            // A missing child gives an empty string, and text is trimmed.
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        private bool HasConnData
        {
            get { return m_memberOptions != null || m_connLeft != null || m_connRight != null; }
        }

        #endregion

        #region Status

        /// <summary>
        /// Finds the Revit member(s) by SDS2_GUID and UniqueID, sets ElementState and the default of
        /// ReplaceElement, and fills FoundElementList with the changes of each member. Changes
        /// nothing in the document. False when the element belongs to another project.
        /// </summary>
        internal bool DetermineStatus(Document revitDoc, List<DDXmlElement> all,
            DormeNexSharedParameters ddsp, ConnDesignUpdate cdu)
        {
            m_ddsp = ddsp;
            FoundElementList.Clear();
            ElementState = DDElemState.NoChange;
            ReplaceElement = false;
            if (!m_isMember)
                return true;

            // without either id the element cannot be mapped to a Revit member again
            if (Sds2ID == Guid.Empty && string.IsNullOrEmpty(UniqueID) && !m_isAddedInFile)
                throw new GuidSearchNotWorkingException();

            // the member the file names by its Revit unique id
            FamilyInstance byUniqueId = null;
            if (!string.IsNullOrEmpty(UniqueID))
            {
                // A unique id not in this document returns null and falls through to the guid
                // search.
                Element elem = revitDoc.GetElement(UniqueID);
                if (elem != null)
                {
                    byUniqueId = elem as FamilyInstance;
                    // A unique id that names anything other than a structural framing or column
                    // instance aborts the import.
                    if (byUniqueId == null || !IsStructuralMember(byUniqueId))
                        throw new InvalidTransferToProjectException();
                    Guid memberGuid = GetSds2Guid(byUniqueId);
                    // Both guids must agree when both are set. An empty guid on either side skips
                    // the check.
                    if (memberGuid != Guid.Empty && Sds2ID != Guid.Empty && memberGuid != Sds2ID)
                        throw new MismatchedSDSGuidsException();
                }
            }

            // the members that carry the element's SDS2_GUID
            List<FamilyInstance> byGuid = new List<FamilyInstance>();
            // The full scan runs only when the unique id found nothing. Copies can carry the same
            // guid, which yields several matches.
            if (byUniqueId == null && Sds2ID != Guid.Empty && ddsp.Sds2GuidDef != null)
            {
                using (FilteredElementCollector collector = StructuralMember.GetStructuralFilter(revitDoc))
                {
                    foreach (Element elem in collector)
                    {
                        FamilyInstance member = elem as FamilyInstance;
                        if (member != null && GetSds2Guid(member) == Sds2ID)
                            byGuid.Add(member);
                    }
                }
            }

            List<FamilyInstance> found = new List<FamilyInstance>();
            if (byUniqueId != null)
                found.Add(byUniqueId);
            else
                found.AddRange(byGuid);

            // A file deletion with no Revit member left stays NoChange, since there is nothing to
            // delete.
            if (m_isDeletedInFile)
            {
                foreach (FamilyInstance member in found)
                    FoundElementList.Add(new ElementMatchInfo(member.Id));
                if (found.Count > 0)
                {
                    ElementState = DDElemState.Deleted;
                    ReplaceElement = true;
                }
                return true;
            }

            if (found.Count == 0)
            {
                // No match and a unique id that Revit's tracking does not list as deleted: if the
                // element also has a guid and is not new in the file, it is taken to be another
                // project's member.
                bool deletedInRevit = !string.IsNullOrEmpty(UniqueID) && RevitSentry.IsElementDeleted(UniqueID);
                // a Revit member this project never had
                if (!deletedInRevit && !string.IsNullOrEmpty(UniqueID) && Sds2ID != Guid.Empty && !m_isAddedInFile)
                    return false;
                // a guided element carries no member data, so there is nothing to add
                if (!m_hasMember)
                    return true;
                if (!m_hasWorkPoint)
                    throw new InvalidWorkpointValuesException();
                // Undelete when the tracking lists the unique id as deleted, otherwise Added.
                ElementState = deletedInRevit ? DDElemState.Undelete : DDElemState.Added;
                ReplaceElement = true;
                return true;
            }

            bool hasChanges = false;
            foreach (FamilyInstance member in found)
            {
                ElementMatchInfo matchInfo = new ElementMatchInfo(member.Id);
                DescribeChanges(revitDoc, member, matchInfo.ChangeList, cdu);
                hasChanges |= matchInfo.HasChanged;
                FoundElementList.Add(matchInfo);
            }

            // The order of these tests sets the priority. Several matches always give
            // SelectFromSet. A single member found by guid while the file's UniqueID names nothing
            // gives MatchChanged, even with no other change. Only a member with no changes whose
            // stored guid differs gets UpdateSdsGuid.
            if (found.Count > 1)
                ElementState = DDElemState.SelectFromSet;
            else if (byUniqueId == null && !string.IsNullOrEmpty(UniqueID))
                ElementState = DDElemState.MatchChanged;
            else if (hasChanges)
                ElementState = DDElemState.Modified;
            else if (Sds2ID != Guid.Empty && GetSds2Guid(found[0]) != Sds2ID)
                ElementState = DDElemState.UpdateSdsGuid;

            // the user picks among several matches
            ReplaceElement = ElementState != DDElemState.NoChange && ElementState != DDElemState.SelectFromSet;
            return true;
        }

        private static bool IsStructuralMember(FamilyInstance member)
        {
            return member.Category != null &&
                (member.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralFraming ||
                 member.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralColumns);
        }

        private Guid GetSds2Guid(Element member)
        {
            if (m_ddsp.Sds2GuidDef == null)
                return Guid.Empty;
            Parameter p = member.get_Parameter(m_ddsp.Sds2GuidDef);
            Guid guid;
            if (p == null || !Guid.TryParse(p.AsString(), out guid))
                return Guid.Empty;
            return guid;
        }

        private void DescribeChanges(Document revitDoc, FamilyInstance member, List<string> changeList, ConnDesignUpdate cdu)
        {
            if (m_hasMember)
            {
                // Only the type name is compared, not the family.
                if (member.Symbol.Name != SectionSize)
                    changeList.Add(string.Format(RevitRoundtrip.ElemSizeChanged, member.Symbol.Name, SectionSize));
                string typeName = StructuralMember.GetMemberTypeName(member);
                if (typeName != MemberType)
                    changeList.Add(string.Format(RevitRoundtrip.ElemTypeChanged, typeName, MemberType));
            }

            if (m_hasWorkPoint && CheckWorkLine(member, false))
                changeList.Add(RevitRoundtrip.ElemWorklineMoved);

            // The rotation atom flips a mirrored member while it is set up, so that runs in a
            // transaction that is rolled back.
            using (Transaction trans = new Transaction(revitDoc, "DetermineStatus"))
            {
                // The transaction is started only for mirrored members and rolled back only if it
                // started, so nothing the atoms do here stays in the document.
                bool started = XmlIsMirrored && trans.Start() == TransactionStatus.Started;
                foreach (ImportAtom atom in BuildAtoms(revitDoc, member))
                {
                    if (atom.HasChanged())
                        changeList.AddRange(atom.ChangeDescription);
                }
                if (started)
                    trans.RollBack();
            }

            if (cdu.UseConnDesign && HasConnData)
            {
                if (m_memberOptions != null && m_ddsp.MemOpHashDef != null)
                {
                    Parameter p = member.get_Parameter(m_ddsp.MemOpHashDef);
                    // A missing parameter or a different stored hash counts as a change.
                    if (p == null || p.AsString() != StructuralMember.GenerateHash(m_memberOptions))
                        changeList.Add(RevitRoundtrip.ElemConnDesignChanged);
                }
                DescribeConnection(member, m_connLeft, 0, m_ddsp.ConnLeftHashDef, changeList, cdu,
                    RevitRoundtrip.ElemConnDesignLeftAdded, RevitRoundtrip.ElemConnDesignLeftChanged);
                DescribeConnection(member, m_connRight, 1, m_ddsp.ConnRightHashDef, changeList, cdu,
                    RevitRoundtrip.ElemConnDesignRightAdded, RevitRoundtrip.ElemConnDesignRightChanged);
            }
        }

        private void DescribeConnection(FamilyInstance member, string conn, int end, Definition hashDef,
            List<string> changeList, ConnDesignUpdate cdu, string addedStr, string changedStr)
        {
            if (conn == null || hashDef == null)
                return;
            Parameter p = member.get_Parameter(hashDef);
            // An empty stored hash means the connection is new. Otherwise the recomputed hash is
            // compared.
            if (p == null || string.IsNullOrEmpty(p.AsString()))
                changeList.Add(addedStr);
            else if (p.AsString() != cdu.MapAndComputeConnectionHash(m_memberOptions, conn, end))
                changeList.Add(changedStr);
        }

        private List<ImportAtom> BuildAtoms(Document revitDoc, FamilyInstance member)
        {
            List<ImportAtom> atoms = new List<ImportAtom>();
            if (m_hasMember)
            {
                atoms.Add(new Camber(revitDoc, this, member));
                // a grade with no name or no properties could be neither found nor made
                if (!string.IsNullOrEmpty(XmlGrade) && XmlGradeAtribs.Count > 0)
                    atoms.Add(new Grade(revitDoc, this, member));
                atoms.Add(new Rotation(revitDoc, this, member));
                atoms.Add(new StudCount(revitDoc, this, member));
            }
            // Level atoms exist only for columns with a work point.
            if (m_hasWorkPoint && member.StructuralType == StructuralType.Column)
            {
                atoms.Add(new ColumnLevelAndOffset(revitDoc, this, member, false));
                atoms.Add(new ColumnLevelAndOffset(revitDoc, this, member, true));
            }
            return atoms;
        }

        /// <summary>
        /// True when the member's work line is not the file's; with apply set the member is moved
        /// onto it. The elevations of a point-placed column are left to its level atoms.
        /// </summary>
        private bool CheckWorkLine(FamilyInstance member, bool apply)
        {
            // The file is in inches and Revit's internal length unit is feet, so points are
            // divided by 12 and distances are multiplied back by 12 before comparing with
            // c_pointTolerance. For example, (120, 0, 144) in becomes (10, 0, 12) ft.
            XYZ left = LeftPt / 12.0;
            XYZ right = RightPt / 12.0;
            LocationCurve locCurve = member.Location as LocationCurve;
            if (locCurve == null)
            {
                LocationPoint locPt = member.Location as LocationPoint;
                if (locPt == null)
                    return false;
                // Only X and Y are moved. For example, a column at (10,5,0) ft with a file point
                // at (10.05,5,12) ft moves by 0.05 ft, which is 0.6 in and over the tolerance,
                // while its Z stays as it is.
                XYZ moveBy = new XYZ(left.X - locPt.Point.X, left.Y - locPt.Point.Y, 0.0);
                if (moveBy.GetLength() * 12.0 < c_pointTolerance)
                    return false;
                if (apply)
                    locPt.Move(moveBy);
                return true;
            }

            Curve curve = locCurve.Curve;
            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            // the file may give the ends the other way round; the member keeps its direction
            if (left.DistanceTo(end) + right.DistanceTo(start) < left.DistanceTo(start) + right.DistanceTo(end))
            {
                XYZ swap = left;
                left = right;
                right = swap;
            }
            bool moved = left.DistanceTo(start) * 12.0 > c_pointTolerance || right.DistanceTo(end) * 12.0 > c_pointTolerance;
            // A file mid point needs the member to be an Arc whose normalized midpoint lies within
            // tolerance. A file without one reports a move when the Revit member is an arc, so
            // applying it turns the arc into a line.
            if (m_midArcPt != null)
                moved |= !(curve is Arc) || (m_midArcPt / 12.0).DistanceTo(curve.Evaluate(0.5, true)) * 12.0 > c_pointTolerance;
            else
                moved |= curve is Arc;

            if (moved && apply)
                locCurve.Curve = m_midArcPt != null ? (Curve)Arc.Create(left, right, m_midArcPt / 12.0) : Line.CreateBound(left, right);
            return moved;
        }

        #endregion

        #region Update

        /// <summary>
        /// Applies the element in trans, which it starts only when it changes something; false when
        /// it failed (the caller rolls back).
        /// </summary>
        internal bool UpdateElement(Document revitDoc, uint revitSequence, ConnDesignUpdate cdu, Transaction trans)
        {
            // An element not chosen for replacement still counts as success, so the import
            // continues.
            if (!ReplaceElement)
                return true;
            // The import sets the tracking up before it applies the elements.
            m_ddsp = RevitSentry.DormeNexParms ?? m_ddsp;

            try
            {
                bool ok;
                switch (ElementState)
                {
                    case DDElemState.Deleted:
                        ok = DeleteMembers(revitDoc, cdu, trans);
                        break;
                    case DDElemState.Added:
                    case DDElemState.Undelete:
                        ok = AddMember(revitDoc, revitSequence, cdu, trans);
                        break;
                    default:
                        ok = ModifyMembers(revitDoc, revitSequence, cdu, trans);
                        break;
                }
                if (!ok)
                    ElementState = DDElemState.Error;
                return ok;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                SetErrorString(ex.Message + "\n");
                ElementState = DDElemState.Error;
                ElementModified = null;
                return false;
            }
        }

        private void StartTransaction(Transaction trans)
        {
            // Several elements share one trans, so only the first to change something starts it
            // and attaches the failure handler. A transaction started elsewhere gets no handler
            // here.
            if (!trans.HasStarted())
            {
                trans.Start();
                SetFailureHandler(trans);
            }
        }

        private bool DeleteMembers(Document revitDoc, ConnDesignUpdate cdu, Transaction trans)
        {
            foreach (ElementMatchInfo matchInfo in FoundElementList)
            {
                Element member = revitDoc.GetElement(matchInfo.ElemId);
                if (member == null)
                    continue;
                // A pinned member stops the whole element. Members already deleted in this loop
                // stay deleted in trans until the caller rolls back.
                if (member.Pinned)
                {
                    SetErrorString(RevitRoundtrip.ElementIsPinnedCannotDelete + "\n");
                    return false;
                }
                // The transaction starts only when something is left to delete, so an element
                // whose members are all gone leaves trans untouched.
                StartTransaction(trans);
                // The connection design is told before Delete, while the element is still valid in
                // the document.
                if (cdu.UseConnDesign)
                    cdu.DeletingMember(member);
                revitDoc.Delete(matchInfo.ElemId);
                ElementModified = matchInfo.ElemId;
            }
            return true;
        }

        private bool AddMember(Document revitDoc, uint revitSequence, ConnDesignUpdate cdu, Transaction trans)
        {
            StructuralInstanceUsage usage;
            // usage applies to non-column members only.
            StructuralType structType = StructuralMember.GetStructuralType(MemberType, out usage);
            bool column = structType == StructuralType.Column;

            // a new type loads a family, which can't be done in a transaction
            FamilyItem familyItem;
            string loadName;
            FamilySymbol symbol = FindSymbol(revitDoc, column, null, out familyItem, out loadName);
            // A null symbol with an empty loadName means FindSymbol already recorded the error.
            // Returning here leaves trans unstarted for this element.
            if (symbol == null && string.IsNullOrEmpty(loadName))
                return false;

            StartTransaction(trans);
            // familyItem is non-null here, because loadName is only set after the family map
            // returned an item.
            if (symbol == null && !revitDoc.LoadFamilySymbol(familyItem.Filename, loadName, new IgnoreFamilyLoadWarning(), out symbol))
            {
                SetErrorString(RevitRoundtrip.MapFamilytoMaterialType + "\n");
                return false;
            }
            if (!symbol.IsActive)
                symbol.Activate();

            XYZ left = LeftPt / 12.0;
            XYZ right = RightPt / 12.0;
            FamilyInstance member;
            if (column)
            {
                // base and top levels are the closest ones; the level atoms set the offsets
                Level baseLevel = StructuralMember.FindBestLevel(revitDoc, left.Z, double.MaxValue);
                member = revitDoc.Create.NewFamilyInstance(left, symbol, baseLevel, structType);
                Level topLevel = StructuralMember.FindBestLevel(revitDoc, right.Z, double.MaxValue);
                Parameter topParm = member.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                if (topParm != null && topLevel != null)
                    topParm.Set(topLevel.Id);
            }
            else
            {
                Curve curve = m_midArcPt != null ? (Curve)Arc.Create(left, right, m_midArcPt / 12.0) : Line.CreateBound(left, right);
                // The level is the one best for the lower end.
                Level level = StructuralMember.FindBestLevel(revitDoc, Math.Min(left.Z, right.Z), double.MaxValue);
                member = revitDoc.Create.NewFamilyInstance(curve, symbol, level, structType);
                // Undefined leaves the usage Revit gives the new instance.
                if (usage != StructuralInstanceUsage.Undefined)
                    member.StructuralUsage = usage;
            }

            foreach (Phase phase in revitDoc.Phases)
            {
                // Phases are matched by name. With no match, including an empty name from the
                // file, the member keeps the phase Revit assigns.
                if (phase.Name == m_phase)
                {
                    member.CreatedPhaseId = phase.Id;
                    break;
                }
            }

            // The atoms read the placed member, so its values are computed before they run.
            revitDoc.Regenerate();
            foreach (ImportAtom atom in BuildAtoms(revitDoc, member))
                atom.ModifyElement();

            WriteParameters(revitDoc, member, revitSequence);
            if (cdu.UseConnDesign)
                cdu.MemberAdded(member);
            UpdateConnections(member, revitSequence, cdu);

            if (ElementState == DDElemState.Undelete)
            {
                // a Revit unique id ends with the element id in hex
                int dash = UniqueID.LastIndexOf('-');
                int oldId;
                if (dash >= 0 && int.TryParse(UniqueID.Substring(dash + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out oldId))
                    RevitSentry.RemoveDeletedElement(new ElementId(oldId));
            }

            ElementModified = member.Id;
            return true;
        }

        private bool ModifyMembers(Document revitDoc, uint revitSequence, ConnDesignUpdate cdu, Transaction trans)
        {
            foreach (ElementMatchInfo matchInfo in FoundElementList)
            {
                FamilyInstance member = revitDoc.GetElement(matchInfo.ElemId) as FamilyInstance;
                if (member == null)
                    continue;

                // a new size may load a family, which can't be done in a transaction
                FamilySymbol symbol = null;
                FamilyItem familyItem = null;
                string loadName = null;
                // Guided elements without Member data keep their type.
                bool sizeChanged = m_hasMember && member.Symbol.Name != SectionSize;
                if (sizeChanged)
                {
                    // The member's own family is preferred for the new size.
                    symbol = FindSymbol(revitDoc, member.StructuralType == StructuralType.Column, member.Symbol.Family.Name,
                        out familyItem, out loadName);
                    // This returns before the transaction starts for this member. Members earlier
                    // in the loop may already be changed in trans.
                    if (symbol == null && string.IsNullOrEmpty(loadName))
                        return false;
                }

                StartTransaction(trans);
                bool changed = false;
                if (sizeChanged)
                {
                    if (symbol == null && !revitDoc.LoadFamilySymbol(familyItem.Filename, loadName, new IgnoreFamilyLoadWarning(), out symbol))
                    {
                        SetErrorString(RevitRoundtrip.MapFamilytoMaterialType + "\n");
                        return false;
                    }
                    if (!symbol.IsActive)
                        symbol.Activate();
                    member.Symbol = symbol;
                    changed = true;
                }

                if (m_hasMember && StructuralMember.GetMemberTypeName(member) != MemberType)
                {
                    // only the usage can change; a beam can't become a column
                    StructuralInstanceUsage usage;
                    StructuralType structType = StructuralMember.GetStructuralType(MemberType, out usage);
                    if (structType == member.StructuralType && structType != StructuralType.Column)
                    {
                        member.StructuralUsage = usage;
                        changed = true;
                    }
                }

                // Testing first without applying means a pinned member is unpinned only when it
                // actually has to move.
                if (m_hasWorkPoint && CheckWorkLine(member, false))
                {
                    if (member.Pinned)
                        member.Pinned = false;
                    CheckWorkLine(member, true);
                    changed = true;
                }

                // Regenerate so the atoms compare against the new type, usage and work line rather
                // than the old ones.
                revitDoc.Regenerate();
                foreach (ImportAtom atom in BuildAtoms(revitDoc, member))
                {
                    if (atom.HasChanged())
                    {
                        if (atom.MustBeUnPinned && member.Pinned)
                            member.Pinned = false;
                        atom.ModifyElement();
                        changed = true;
                    }
                }

                // This second regenerate runs after all edits, so the hash that WriteParameters
                // stores describes the final member.
                revitDoc.Regenerate();
                WriteParameters(revitDoc, member, revitSequence);
                // This is recorded for every matched member, changed or not, which is what applies
                // an UpdateSdsGuid state.
                if (Sds2ID != Guid.Empty)
                    RevitSentry.SetElementSds2ID(member.Id, Sds2ID.ToString());
                // The connection design is told only of real changes, but parameters and
                // connections are written on every pass.
                if (changed && cdu.UseConnDesign)
                    cdu.MemberChanged(member);
                UpdateConnections(member, revitSequence, cdu);
                ElementModified = member.Id;
            }
            return true;
        }

        /// <summary>
        /// The type named SectionSize in the project (of familyName first), else a type of the family
        /// mapped to the material type: one whose dimensions match, named in loadName when it is
        /// still to be loaded, or a new one made from the file's dimensions. Null with an empty
        /// loadName when there is none.
        /// </summary>
        private FamilySymbol FindSymbol(Document revitDoc, bool column, string familyName,
            out FamilyItem familyItem, out string loadName)
        {
            familyItem = null;
            loadName = string.Empty;
            // A name match in familyName's family comes first, then the first name match in any
            // family.
            FamilySymbol symbol = FindProjectSymbol(revitDoc, SectionSize, column, familyName);
            if (symbol != null)
                return symbol;

            familyItem = RevitSentry.BasenameFamilyMap.GetFamilyItem(m_sectionType, XmlIsMetricType, column);
            if (familyItem == null)
            {
                SetErrorString(RevitRoundtrip.MapFamilytoMaterialType + "\n");
                return null;
            }

            // Without file dimensions there is nothing to match, so a new type is made.
            if (m_dimensions.Count > 0)
                loadName = RevitSentry.FindFamilySymbolName(revitDoc, familyItem, m_dimensions);
            if (!string.IsNullOrEmpty(loadName))
                return FindProjectSymbol(revitDoc, loadName, column, familyItem.FamilyName);

            RevitSentry.CreateFamilySymbol(revitDoc, familyItem, this, m_dimensions, out symbol);
            // Null from creation is recorded as a mapping error.
            if (symbol == null)
                SetErrorString(RevitRoundtrip.MapFamilytoMaterialType + "\n");
            return symbol;
        }

        private static FamilySymbol FindProjectSymbol(Document revitDoc, string name, bool column, string familyName)
        {
            FamilySymbol found = null;
            using (FilteredElementCollector collector = new FilteredElementCollector(revitDoc))
            {
                collector.OfClass(typeof(FamilySymbol));
                collector.OfCategory(column ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming);
                foreach (Element elem in collector)
                {
                    FamilySymbol symbol = elem as FamilySymbol;
                    if (symbol == null || symbol.Name != name)
                        continue;
                    // An exact family match returns at once. Otherwise the first type with the
                    // name in any family is returned, or null.
                    if (familyName == null || symbol.Family.Name == familyName)
                        return symbol;
                    if (found == null)
                        found = symbol;
                }
            }
            return found;
        }

        /// <summary>
        /// Stores the guid, the hash and the sequence the export compares, so the import is not sent
        /// back as a change.
        /// </summary>
        private void WriteParameters(Document revitDoc, FamilyInstance member, uint revitSequence)
        {
            if (Sds2ID != Guid.Empty)
                SetParameter(member, m_ddsp.Sds2GuidDef, Sds2ID.ToString());
            // The hash must be taken after every change and regenerate. Otherwise the next export
            // would report the imported values as a change.
            SetParameter(member, m_ddsp.Sds2HashDef, StructuralMember.GenerateHash(member));
            SetParameter(member, m_ddsp.RevitSeqDef, (int)revitSequence);
        }

        private void UpdateConnections(FamilyInstance member, uint revitSequence, ConnDesignUpdate cdu)
        {
            // Connections are written only with connection design in use, connection import on,
            // and file data newer than the last import.
            if (!cdu.UseConnDesign || !cdu.ImportConnections || !HasConnData)
                return;

            // MemberOptions are stored only when the schema exists.
            if (m_memberOptions != null && cdu.StorageSchemaForMemberInfo != null)
            {
                cdu.SetData<string>(member, "MemberOptions", m_memberOptions);
                cdu.MemberOptionsChanged(member);
                SetParameter(member, m_ddsp.MemOpHashDef, StructuralMember.GenerateHash(m_memberOptions));
                SetParameter(member, m_ddsp.MemOpSeqDef, (int)revitSequence);
            }
            if (m_connLeft != null)
            {
                cdu.SetConnectionFor(member, 0, cdu.TranslateConnection(m_connLeft, 1, 0));
                // This is the same hash DescribeConnection compares, from the file string and
                // m_memberOptions, so re-importing the same data shows no change.
                SetParameter(member, m_ddsp.ConnLeftHashDef, cdu.MapAndComputeConnectionHash(m_memberOptions, m_connLeft, 0));
                SetParameter(member, m_ddsp.ConnLeftSeqDef, (int)revitSequence);
            }
            if (m_connRight != null)
            {
                cdu.SetConnectionFor(member, 1, cdu.TranslateConnection(m_connRight, 1, 0));
                SetParameter(member, m_ddsp.ConnRightHashDef, cdu.MapAndComputeConnectionHash(m_memberOptions, m_connRight, 1));
                SetParameter(member, m_ddsp.ConnRightSeqDef, (int)revitSequence);
            }
        }

        private static void SetParameter(Element member, Definition def, string value)
        {
            // A missing definition or parameter is skipped without an error.
            Parameter p = def == null ? null : member.get_Parameter(def);
            if (p != null)
                p.Set(value);
        }

        private static void SetParameter(Element member, Definition def, int value)
        {
            Parameter p = def == null ? null : member.get_Parameter(def);
            if (p != null)
                p.Set(value);
        }

        #endregion
    }
}
