/*
 * Helpers for Revit structural framing and column instances: they classify members into type
 * names, measure nominal section sizes and justification offsets, build each member's work line
 * and rotation, fingerprint placement data with MD5, and create or match steel grade materials.
 * GenerateHash draws on GetGrade, GetMemberTypeName, GetRotation and GetWorkCurve. GetWorkCurve in
 * turn calls GetZOffset and GetYOffset, which read GetNominalDepth and GetNominalWidth. Section
 * base names come from RevitSentry.BasenameFamilyMap and steer most branches. On the grade side,
 * AddGrade uses SearchForGradeByName to pick a free name, SetGradeAttributes reads a material's
 * values back into XML, and SearchForGrade matches requested values within tolerances; all three
 * share one scale factor for strength and elasticity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace CalreDex
{
    /// <summary>
    /// Holds no instance state. Every member is static and works only on the document or member
    /// passed in, so the methods can be called in any order.
    /// </summary>
    class StructuralMember
    {
        /// <summary>
        /// Prefixed to every material name AddGrade creates. SearchForGradeByName accepts a name
        /// with or without it, so a bare grade name and its prefixed material count as the same
        /// grade.
        /// </summary>
        const string GRADE_PREFIX = "Steel ASTM ";


        /// <summary>
        /// Find the "best" level, which is the level which the member top is the lowest, but within level Resolution from the center line.
        /// </summary>
        /// <param name="revitDoc"></param>
        /// <param name="elev"></param>
        /// <returns></returns>
        internal static Level FindBestLevel(Document revitDoc, double elev, double res)
        {
            // Picks the level whose elevation is nearest to elev, counting only levels strictly
            // closer than res, and returns null when none qualifies. Example: elev 10, res 1 and
            // levels at 0, 9.5 and 10.8 give distances 10, 0.5 and 0.8, so the 9.5 level wins.
            // Because the comparison is strict, a tie keeps the level met first in collector
            // order.
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc);
            collector.OfClass(typeof(Level));
            Level bestLevel = null;
            foreach (Level level in collector)
            {
                double deltaElev = Math.Abs(elev - level.Elevation);
                if (deltaElev < res && (bestLevel == null || deltaElev < Math.Abs(elev - bestLevel.Elevation)))
                {
                    bestLevel = level;
                }
            }
            return bestLevel;
        }

        /// <summary>
        /// Result of GetWorkCurve. The constructor's unit line along X from the origin is only a
        /// placeholder, and GetWorkCurve replaces it for both curve- and point-based members.
        /// startOffset and endOffset stay 0 except for members whose base name is "Angle", and
        /// GetWorkCurve leaves isCentered false.
        /// </summary>
        internal class WorkCurve
        {
            public Curve workCurve;
            public bool isCentered;
            public double startOffset;
            public double endOffset;
            public WorkCurve()
            {
                this.workCurve = Line.CreateBound(XYZ.Zero, new XYZ(1.0, 0, 0));
                this.isCentered = false;
                this.startOffset = 0;
                this.endOffset = 0;
            }
        }

        /// <summary>
        /// Generates an MD5 hash of stuff that is intent on us re-placing a member
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        internal static string GenerateHash(FamilyInstance member)
        {
            // Feeds the MD5 in a fixed order: type name, family name, grade name, member type
            // name, rotation, beam system mark, cutting parameter string, centered flag, then both
            // work-curve end points. Reordering these steps yields different hashes for unchanged
            // members. Strings go in as two bytes per UTF-16 char with no separators, doubles as
            // eight bytes and the bool as one.
            MD5CryptoServiceProvider MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            Byte[] encoded;
            string buffer;

            buffer = member.Symbol.Name;
            for (int i = 0; i < buffer.Length; i++)
            {
                encoded = System.BitConverter.GetBytes(buffer[i]);
                MD5.TransformBlock(encoded, 0, 2, encoded, 0);
            }

            buffer = member.Symbol.Family.Name;
            for (int i = 0; i < buffer.Length; i++)
            {
                encoded = System.BitConverter.GetBytes(buffer[i]);
                MD5.TransformBlock(encoded, 0, 2, encoded, 0);
            }

            Autodesk.Revit.DB.Material grade = GetGrade(member);
            // A member with no grade contributes no bytes, the same as a grade whose name is
            // empty.
            buffer = (grade != null) ? grade.Name : String.Empty;
            for (int i = 0; i < buffer.Length; i++)
            {
                encoded = System.BitConverter.GetBytes(buffer[i]);
                MD5.TransformBlock(encoded, 0, 2, encoded, 0);
            }

            buffer = GetMemberTypeName(member);
            for (int i = 0; i < buffer.Length; i++)
            {
                encoded = System.BitConverter.GetBytes(buffer[i]);
                MD5.TransformBlock(encoded, 0, 2, encoded, 0);
            }

            // Uses GetRotation's normalized radians, so rotations that differ by a full turn hash
            // alike.
            double angVal = GetRotation(member);
            encoded = System.BitConverter.GetBytes(angVal);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            // Both this parameter and the cutting one below are optional. When missing or empty
            // they add no bytes, so absence and an empty value hash the same.
            Parameter beamSys = member.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_SYSTEM_ASSEMBLY_MARK);
            if (beamSys != null)
            {
                buffer = beamSys.AsString();
                if (!String.IsNullOrEmpty(buffer))
                {
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        encoded = System.BitConverter.GetBytes(buffer[i]);
                        MD5.TransformBlock(encoded, 0, 2, encoded, 0);
                    }
                }
            }

            Parameter fabArea = member.get_Parameter(BuiltInParameter.ELEMENT_IS_CUTTING_ASSEMBLY);
            if (fabArea != null)
            {
                buffer = fabArea.AsString();
                if (!String.IsNullOrEmpty(buffer))
                {
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        encoded = System.BitConverter.GetBytes(buffer[i]);
                        MD5.TransformBlock(encoded, 0, 2, encoded, 0);
                    }
                }
            }

            // hasConnect is false, so horizontal-brace angles always take the default Z path. Only
            // the curve end points and isCentered are used from the result.
            StructuralMember.WorkCurve workCurve = GetWorkCurve(member, false);

            encoded = System.BitConverter.GetBytes(workCurve.isCentered);
            MD5.TransformBlock(encoded, 0, 1, encoded, 0);

            XYZ endPoint = workCurve.workCurve.GetEndPoint(0);

            // Scales from Revit's internal feet to inches, then truncates to four decimals so tiny
            // coordinate jitter does not change the hash. Example: X = 1.23456789 ft gives
            // 14.81481468; times 10000 and truncated that is 148148, which becomes 14.8148.
            endPoint = endPoint * 12.0;

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.X * 10000) / 10000.0);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.Y * 10000) / 10000.0);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.Z * 10000) / 10000.0);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            endPoint = workCurve.workCurve.GetEndPoint(1);

            endPoint = endPoint * 12.0;

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.X * 10000) / 10000.0);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.Y * 10000) / 10000.0);
            MD5.TransformBlock(encoded, 0, 8, encoded, 0);

            encoded = System.BitConverter.GetBytes(Math.Truncate(endPoint.Z * 10000) / 10000.0);
            // The last coordinate goes through TransformFinalBlock, which completes the hash. Hash
            // can only be read after that call.
            MD5.TransformFinalBlock(encoded, 0, 8);

            Byte[] hashData = MD5.Hash;
            MD5.Dispose();

            // Enumerate the data
            System.Text.StringBuilder strBuf = new StringBuilder();
            for (int i = 0; i < hashData.Length; i++)
            {
                // Two uppercase hex digits per byte, giving 32 characters for MD5's 16 bytes.
                strBuf.AppendFormat("{0:X2}", hashData[i]);
            }

            return strBuf.ToString();
        }

        /// <summary>
        /// Uses the same char-by-char UTF-16 feed for a single string and closes it with two zero
        /// bytes. Null or empty input returns an empty string instead of a hash.
        /// </summary>
        internal static string GenerateHash(string dataStr)
        {
            if (String.IsNullOrEmpty(dataStr))
            {
                return String.Empty;
            }

            MD5CryptoServiceProvider MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            for (int i = 0; i < dataStr.Length; i++)
            {
                Byte[] encoded = System.BitConverter.GetBytes(dataStr[i]);
                MD5.TransformBlock(encoded, 0, 2, encoded, 0);
            }

            Byte[] final = System.BitConverter.GetBytes(0);
            // GetBytes(0) yields four zero bytes, of which only the first two are hashed.
            MD5.TransformFinalBlock(final, 0, 2);

            Byte[] hashData = MD5.Hash;
            MD5.Dispose();

            // Enumerate the data
            StringBuilder strBuf = new StringBuilder();
            for (int i = 0; i < hashData.Length; i++)
            {
                strBuf.AppendFormat("{0:X2}", hashData[i]);
            }

            return strBuf.ToString();
        }

        /// <summary>
        /// Tries three sources in order: the instance's structural material id, then the steel
        /// structural material parameter, then the first id from GetMaterialIds(false) that
        /// resolves to a Material. Negative ids are skipped. As soon as either of the first two
        /// sources holds a non-negative id, that element cast to Material is returned, even when
        /// the cast gives null. Returns null when no source yields anything.
        /// </summary>
        internal static Autodesk.Revit.DB.Material GetGrade(FamilyInstance member)
        {
            if (member.StructuralMaterialId != null && member.StructuralMaterialId.IntegerValue >= 0)
            {
                return member.Document.GetElement(member.StructuralMaterialId) as Material;
            }

            Parameter param = member.get_Parameter(BuiltInParameter.STEEL_ELEM_STRUCTURAL_MATERIAL);
            if (param != null && param.StorageType == StorageType.ElementId)
            {
                ElementId matId = param.AsElementId();
                if (matId.IntegerValue >= 0)
                {
                    return member.Document.GetElement(matId) as Material;
                }
            }

            foreach (ElementId id in member.GetMaterialIds(false))
            {
                Material mtrl = member.Document.GetElement(id) as Material;
                if (mtrl != null)
                {
                    return mtrl;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps Revit's structural type and usage, plus the section's base name, to a type-name
        /// string. Examples: Girder usage with base name "Angle" gives "Horizontal_Brace", Joist
        /// usage with "Series Bar Joist" gives "Joist", and any Column gives "Column" whatever its
        /// base name. GetStructuralType maps these strings back.
        /// </summary>
        internal static string GetMemberTypeName(FamilyInstance member, string baseName)
        {
            string typeName;
            StructuralType structType = member.StructuralType;
            switch (structType)
            {
                case StructuralType.Beam:

                    Autodesk.Revit.DB.Structure.StructuralInstanceUsage u = member.StructuralUsage;
                    if (u == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Girder |
                        u == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Joist |
                        u == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Purlin)
                    {
                        // Under girder, joist or purlin usage, angle, round, tube and tee sections
                        // are reported as horizontal braces. Bar joists become "Joist" and every
                        // other base name becomes "Beam".
                        switch (baseName)
                        {
                            case "Angle":
                            case "Double Angle":
                            case "Pipe":
                            case "Round Hollow Structural Section":
                            case "Round Structural Tubing":
                            case "MT Structural Tee":
                            case "WT Structural Tee":
                            case "I-Beam Tee":
                            case "ST Structural Tee":
                                typeName = "Horizontal_Brace";
                                break;
                            case "Series Bar Joist":
                                typeName = "Joist";
                                break;
                            default:
                                typeName = "Beam";
                                break;
                        }
                    }
                    else if (u == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.HorizontalBracing)
                    {
                        typeName = baseName == "Series Bar Joist" ? "Joist" : "Horizontal_Brace";
                    }
                    else
                    {
                        typeName = baseName == "Series Bar Joist" ? "Joist" : "Beam";
                    }
                    break;
                case StructuralType.Column:
                    typeName = "Column";
                    break;
                case StructuralType.Brace:
                    typeName = "Brace";
                    break;
                default:
                    // UnknownFraming and other structural types land here, and only bar joist
                    // sections are kept out of "Other".
                    typeName = baseName == "Series Bar Joist" ? "Joist" : "Other";
                    break;
            }
            return typeName;
        }

        /// <summary>
        /// Looks up the base name through RevitSentry.BasenameFamilyMap. An unmapped symbol gets an
        /// empty base name, which the overload treats like any unlisted section.
        /// </summary>
        internal static string GetMemberTypeName(FamilyInstance member)
        {
            BasenameFamily.BaseItem baseItem = RevitSentry.BasenameFamilyMap.GetBaseMaterialName(member.Document, member.Symbol);
            string baseName = (baseItem != null) ? baseItem.baseItem.Name : string.Empty;
            return GetMemberTypeName(member, baseName);
        }

        /// <summary>
        /// Inverse of GetMemberTypeName: turns a type-name string into a StructuralType and sets
        /// the matching usage through the out parameter. "Beam" becomes Girder usage, and "Purlin"
        /// is accepted although GetMemberTypeName never returns it. Unknown strings, null included,
        /// give UnknownFraming with Undefined usage.
        /// </summary>
        internal static StructuralType GetStructuralType(string type, out Autodesk.Revit.DB.Structure.StructuralInstanceUsage structuralUsage)
        {
            StructuralType structType;
            switch (type)
            {
                case "Column":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Column;
                    structType = StructuralType.Column;
                    break;
                case "Brace":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Brace;
                    structType = StructuralType.Brace;
                    break;
                case "Beam":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Girder;
                    structType = StructuralType.Beam;
                    break;
                case "Horizontal_Brace":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.HorizontalBracing;
                    structType = StructuralType.Beam;
                    break;
                case "Purlin":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Purlin;
                    structType = StructuralType.Beam;
                    break;
                case "Joist":
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Joist;
                    structType = StructuralType.Beam;
                    break;
                default:
                    structuralUsage = Autodesk.Revit.DB.Structure.StructuralInstanceUsage.Undefined;
                    structType = StructuralType.UnknownFraming;
                    break;
            }
            return structType;
        }

        /// <summary>
        /// Returns one collector covering both structural framing and structural columns. The
        /// second collector exists only for the union and is disposed right after, so the caller
        /// owns just the returned one.
        /// </summary>
        internal static FilteredElementCollector GetStructuralFilter(Document revitDoc)
        {
            FilteredElementCollector filter = new FilteredElementCollector(revitDoc);
            filter.OfCategory(BuiltInCategory.OST_StructuralFraming);
            using(FilteredElementCollector filter1 = new FilteredElementCollector(revitDoc))
            {
                filter1.OfCategory(BuiltInCategory.OST_StructuralColumns);
                filter.UnionWith(filter1);
            }
            return filter;
        }

        /// <summary>
        /// Returns a nominal depth in Revit's internal feet. HSS reads "Ht" and round sections read
        /// "OD". Every other section first tries the number after the leading letters of the type
        /// name, read as inches and divided by 12; only when the name has no such number does it
        /// read "d", then "h". Returns 0 when nothing is found.
        /// </summary>
        internal static double GetNominalDepth(FamilyInstance member, string baseName)
        {
            double depthVal = 0;
            switch (baseName)
            {
                case "Hollow Structural Section":
                    Parameter depth = member.Symbol.LookupParameter("Ht");
                    depthVal = (depth != null) ? depth.AsDouble() : 0;
                    break;
                case "Pipe":
                case "Round Structural Tubing":
                case "Round Hollow Structural Section":
                    Parameter dia = member.Symbol.LookupParameter("OD");
                    depthVal = (dia != null) ? dia.AsDouble() : 0;
                    break;
                default:
                    // Pattern: an optional single digit, one or more non-digits, then captured
                    // digits. "W12X26" captures 12, giving 1.0, and "2L4X4X1/4" skips the leading
                    // 2 and captures 4, giving 0.333...
                    Match match = Regex.Match(member.Symbol.Name, @"\A\d?\D+(\d+)");
                    if (match.Success &&
                        match.Groups.Count > 1 &&
                        !String.IsNullOrEmpty(match.Groups[1].Value))
                    {
                        depthVal = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 12.0;
                    }
                    else
                    {
                        Parameter shapeDepth = member.Symbol.LookupParameter("d");
                        if (shapeDepth == null)
                        {
                            shapeDepth = member.Symbol.LookupParameter("h");
                        }
                        depthVal = (shapeDepth != null) ? shapeDepth.AsDouble() : 0;
                    }
                    break;
            }
            return depthVal;
        }

        /// <summary>
        /// Width used by GetYOffset: "OD" for pipe and round HSS, "b" for angles, otherwise "tf"
        /// then "t". Returns 0 when the parameter is missing.
        /// </summary>
        internal static double GetNominalWidth(FamilyInstance member, string baseName)
        {
            double widthVal = 0;
            switch (baseName)
            {
                case "Pipe":
                case "Round Hollow Structural Section":
                    Parameter dia = member.Symbol.LookupParameter("OD");
                    widthVal = (dia != null) ? dia.AsDouble() : 0;
                    break;
                case "Angle":
                    Parameter width = member.Symbol.LookupParameter("b");
                    widthVal = (width != null) ? width.AsDouble() : 0;
                    break;
                default:
                    Parameter shapeWidth = member.Symbol.LookupParameter("tf");
                    if (shapeWidth == null)
                    {
                        shapeWidth = member.Symbol.LookupParameter("t");
                    }
                    widthVal = (shapeWidth != null) ? shapeWidth.AsDouble() : 0;
                    break;
            }
            return widthVal;
        }

        /// <summary>
        /// Computes a Y offset from a justification code and an offset parameter. Code 0 leaves 0,
        /// 1 gives minus half the width, 3 minus the full width and 2 the symbol's "x" value; the
        /// offset parameter's value is then subtracted. A missing justification parameter returns 0
        /// with no offset applied. Example: width 0.5, code 1 and offset 0.1 give -0.25 - 0.1 =
        /// -0.35.
        /// </summary>
        private static double GetYOffset(FamilyInstance member,
                                            string baseName,
                                            BuiltInParameter just,
                                            BuiltInParameter off)
        {
            Parameter justWidth = member.get_Parameter(just);
            if (justWidth == null)
            {
                return 0;
            }
            double offset = 0;
            double familyWidth = StructuralMember.GetNominalWidth(member, baseName);
            switch (justWidth.AsInteger())
            {
                case 1: offset = -familyWidth / 2.0;
                    break;
                case 2:
                    double mult = 1;
                    bool isChannel = baseName == "C-Channel" || baseName == "Miscellaneous Channel";
                    // For channels the "x" value is negated unless the instance is mirrored, so
                    // mirroring decides the side. Other sections always use "x" as is.
                    if (isChannel && !member.Mirrored)
                    {
                        mult *= -1.0;
                    }
                    Parameter flangeOffset = member.Symbol.LookupParameter("x");
                    offset = (flangeOffset != null) ? flangeOffset.AsDouble() * mult : 0;
                    break;
                case 3: offset = -familyWidth;
                    break;
                case 0: break;
            }
            Parameter offsetParam = member.get_Parameter(off);
            offset += (offsetParam != null) ? -offsetParam.AsDouble() : 0;

            return offset;
        }

        /// <summary>
        /// Z counterpart of GetYOffset, using nominal depth and the symbol's "y". Default codes: 1
        /// gives -depth/2, 3 gives -depth, 2 gives minus "y" and 0 gives nothing; the offset
        /// parameter is then subtracted. Example: depth 1.0, code 1 and offset 0.25 give -0.75. A
        /// missing justification parameter returns 0.
        /// </summary>
        private static double GetZOffset(FamilyInstance member,
                                            string baseName,
                                            bool hasConnect,
                                            BuiltInParameter just,
                                            BuiltInParameter off)
        {
            Parameter jp = member.get_Parameter(just);
            if (jp == null)
            {
                return 0;
            }
            double offset = 0;
            bool isDefaultJustify = true;
            double familyDepth = StructuralMember.GetNominalDepth(member, baseName);
            if (member.StructuralUsage == Autodesk.Revit.DB.Structure.StructuralInstanceUsage.HorizontalBracing)
            {
                // Special handling for horizontal bracing so the location of the members matches the styles.
                switch (baseName)
                {
                    case "Hollow Structural Section":
                    case "Pipe":
                    case "Round Structural Tubing":
                    case "Round Hollow Structural Section":
                        {
                            // For these sections the signs are reversed. Code 0 gives +depth/2, 2
                            // gives -depth/2, 3 gives depth/2 minus the offset parameter, and any
                            // other code gives 0. The default block is skipped, so the offset
                            // parameter counts only for code 3.
                            switch (jp.AsInteger())
                            {
                                case 0:
                                    offset = familyDepth * 0.5;
                                    break;
                                case 2:
                                    offset = -familyDepth * 0.5;
                                    break;
                                case 3:
                                    Parameter vjos = member.get_Parameter(off);
                                    offset = familyDepth * 0.5 - ((vjos != null) ? vjos.AsDouble() : 0);
                                    break;
                            }
                            isDefaultJustify = false;
                        }
                        break;
                    case "Angle":
                    case "Double Angle":
                        // With hasConnect, angle braces justified with code 3 get no offset at
                        // all. Without hasConnect, or with other codes, the default rules apply.
                        if (hasConnect)
                        {
                            isDefaultJustify = jp.AsInteger() != 3;
                        }
                        break;
                    default:
                        break;
                }
            }
            if (isDefaultJustify)
            {
                switch (jp.AsInteger())
                {
                    case 1: offset = -familyDepth / 2.0;
                        break;
                    case 3: offset = -familyDepth;
                        break;
                    case 2:
                        Parameter flangeOffset = member.Symbol.LookupParameter("y");
                        offset = (flangeOffset != null) ? -flangeOffset.AsDouble() : 0;
                        break;
                    case 0: break;
                }
                Parameter offsetParam = member.get_Parameter(off);
                offset += (offsetParam != null) ? -offsetParam.AsDouble() : 0;

            }
            
            return offset;
        }

        /// <summary>
        /// Builds the member's work line. Curve-based members keep their location curve, and Z and
        /// Y justification offsets are computed per end when YZ_JUSTIFICATION is 1, or once for
        /// both ends otherwise; only "Angle" sections have their Y offsets stored. Point-based
        /// members get a vertical line at their XY, from base level plus base offset to top level
        /// plus top offset. Example: base level 0 with offset 0 and top level 12 with offset -0.5
        /// give Z 0 to 11.5.
        /// </summary>
        internal static StructuralMember.WorkCurve GetWorkCurve(FamilyInstance member, bool hasConnect)
        {
            StructuralMember.WorkCurve workCurve = new StructuralMember.WorkCurve();
            if (member.Location is LocationCurve)
            {
                workCurve.workCurve = (member.Location as LocationCurve).Curve;
                double startY = 0;
                double endY = 0;
                double startZ = 0;
                double endZ = 0;
                BasenameFamily.BaseItem baseItem = RevitSentry.BasenameFamilyMap.GetBaseMaterialName(member.Document, member.Symbol);
                string baseName = (baseItem != null) ? baseItem.baseItem.Name : String.Empty;

                bool doAllOffSets = true;

                Parameter onTop = member.get_Parameter(BuiltInParameter.YZ_JUSTIFICATION);

                if (doAllOffSets)
                {
                    if (onTop != null && onTop.AsInteger() == 1)
                    {
                        startZ = GetZOffset(member, baseName, hasConnect, BuiltInParameter.START_Z_JUSTIFICATION,
                                                                     BuiltInParameter.START_Z_OFFSET_VALUE);
                        endZ = GetZOffset(member, baseName, hasConnect, BuiltInParameter.END_Z_JUSTIFICATION,
                                                                       BuiltInParameter.END_Z_OFFSET_VALUE);
                    }
                    else
                    {
                        startZ = endZ = GetZOffset(member, baseName, hasConnect, BuiltInParameter.Z_JUSTIFICATION,
                                                                             BuiltInParameter.Z_OFFSET_VALUE);
                    }
                }


                Parameter level = member.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                if (level != null)
                {
                    ElementId lvlId = level.AsElementId();
                    Level lvl = member.Document.GetElement(lvlId) as Level;
                    if (lvl != null)
                    {
                        // Both Z offsets are reduced by the gap between the level's Elevation and
                        // ProjectElevation. Example: 10.5 and 10.0 subtract 0.5 from each end.
                        double elevDiff = lvl.Elevation - lvl.ProjectElevation;
                        startZ -= elevDiff;
                        endZ -= elevDiff;
                    }

                }


                if (onTop != null && onTop.AsInteger() == 1)
                {
                    startY = GetYOffset(member, baseName, BuiltInParameter.START_Y_JUSTIFICATION,
                                                          BuiltInParameter.START_Y_OFFSET_VALUE);
                    endY = GetYOffset(member, baseName, BuiltInParameter.END_Y_JUSTIFICATION,
                                                        BuiltInParameter.END_Y_OFFSET_VALUE);
                }
                else
                {
                    startY = endY = GetYOffset(member, baseName, BuiltInParameter.Y_JUSTIFICATION,
                                                                 BuiltInParameter.Y_OFFSET_VALUE);
                }


                if (baseName == "Angle")
                {
                    workCurve.startOffset = startY;
                    workCurve.endOffset = endY;
                }
            }
            else
            {
                // Precondition: a member without a location curve must have a LocationPoint and
                // base and top level parameters that resolve to Level elements.
                LocationPoint locPt = member.Location as LocationPoint;
                XYZ pt = locPt.Point;
                Parameter baseOffset = member.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
                ElementId levelId = baseOffset.AsElementId();
                Level levelBase = member.Document.GetElement(levelId) as Level;
                baseOffset = member.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                XYZ pt1 = new XYZ(pt.X, pt.Y, levelBase.ProjectElevation + baseOffset.AsDouble());
                Parameter topOffset = member.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                levelId = topOffset.AsElementId();
                Level levelTop = member.Document.GetElement(levelId) as Level;
                topOffset = member.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                XYZ pt2 = new XYZ(pt.X, pt.Y, levelTop.ProjectElevation + topOffset.AsDouble());
                workCurve.workCurve = Line.CreateBound(pt1, pt2);
            }
            return workCurve;
        }

        /// <summary>
        /// Returns the reference cross direction for an axis. rotX is the plan angle of the axis
        /// minus 90 degrees, x is the horizontal unit vector at that angle, and the result is axis
        /// × x. An axis along +X gives x = (0,-1,0) and the result (0,0,-1); a vertical axis, whose
        /// plan angle is taken as 0, gives (1,0,0).
        /// </summary>
        private static XYZ get_unrotated_y(XYZ axis)
        {
            XYZ z = axis.Normalize();
            double rotX = ((Math.Abs(z.X) > 0.0001 || Math.Abs(z.Y) > 0.0001) ? Math.Atan2(z.Y, z.X) : 0.0) - (Math.PI / 2.0);
            XYZ x = new XYZ(Math.Cos(rotX), Math.Sin(rotX), 0.0);
            return z.CrossProduct(x);
        }

        /// <summary>
        /// Signed angle from u to v in (-π, π], positive when u × v points along N. It equals the
        /// true angle when N is a unit normal of the u, v plane.
        /// </summary>
        private static double get_angle(XYZ N, XYZ u, XYZ v)
        {
            return Math.Atan2(N.DotProduct(u.CrossProduct(v)), u.DotProduct(v));
        }

        /// <summary>
        /// Facing is negated when flipped, before the axis facing × hand is formed. Columns measure
        /// from hand to the reference about that axis; other members measure from the axis to the
        /// reference about hand. The reference is get_unrotated_y of the start-to-end vector.
        /// </summary>
        private static double get_cross_rotation(FamilyInstance member, XYZ left, XYZ right, bool column)
        {
            XYZ facing = member.FacingOrientation;
            if (member.FacingFlipped)
            {
                facing = facing * -1.0;
            }
            XYZ hand = member.HandOrientation;
            XYZ axisVec = facing.CrossProduct(hand);

            if (column)
            {
                return get_angle(axisVec, hand, get_unrotated_y(right - left));
            }
            else
            {
                return get_angle(hand, axisVec, get_unrotated_y(right - left));
            }
        }

        /// <summary>
        /// Rotation in radians. Point-located members use Rotation minus π/2. Curve members use
        /// get_cross_rotation, minus π/2 for Columns and plus π when mirrored but not
        /// facing-flipped. A vertical brace is measured like a column but without the π/2 shift.
        /// Members with neither location read the bend direction parameter, else 0.
        /// </summary>
        internal static double GetRotation(FamilyInstance member)
        {
            LocationPoint locPt = member.Location as LocationPoint;
            LocationCurve locCr = member.Location as LocationCurve;

            double angle = 0;
            if (locPt != null)
            {
                angle = locPt.Rotation - (Math.PI / 2.0);
            }
            else if (locCr != null)
            {
                XYZ startPt = locCr.Curve.GetEndPoint(0);
                XYZ endPt = locCr.Curve.GetEndPoint(1);
                XYZ dirVector = endPt - startPt;

                bool isVertical = Math.Abs(dirVector.X) < 0.0001 && Math.Abs(dirVector.Y) < 0.0001;

                bool isColumn = (member.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Brace && isVertical)
                    || member.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Column;

                double offset = (member.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Column ? (Math.PI / 2.0) : 0.0);

                angle = get_cross_rotation(member, startPt, endPt, isColumn);

                angle -= offset;

                if (member.Mirrored && !member.FacingFlipped)
                {
                    angle += Math.PI;
                }
            }
            else
            {
                Parameter para = member.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                if (para != null)
                {
                    angle = para.AsDouble();
                }
            }
            // Wraps once into range; curve results stay above -2π, so one addition is enough.
            // Example: -π/2 becomes 3π/2. Because of the 0.0001 tolerance, a value just under 2π
            // wraps to a tiny negative, and one just under 0 stays as is.
            if (angle < -0.0001)
            {
                angle += 2 * Math.PI;
            }
            if (angle - 2 * Math.PI > -0.0001)
            {
                angle -= 2 * Math.PI;
            }
            return angle;
        }

        /// <summary>
        /// Decides whether the ends are in reverse order. Coordinates are rounded to the nearest
        /// 1/16, then compared Z, X, Y for columns or X, Y, Z otherwise. Returns true when the left
        /// point is greater on the first axis that differs, and false when all three are equal.
        /// Example: a beam from (10,5,0) to (2,5,0) returns true; 3.01 and 3.02 both round to 3.0
        /// and count as equal.
        /// </summary>
        internal static bool IsSDS2Swapped(XYZ leftPt, XYZ rightPt, bool isColumn)
        {
            if (isColumn)
            {
                double left = Math.Round(leftPt.Z * 16.0) / 16.0;
                double right = Math.Round(rightPt.Z * 16.0) / 16.0;
                switch (Math.Sign(left - right))
                {
                    case -1: return false; 
                    case 1: return true; 
                    case 0:
                        double left1 = Math.Round(leftPt.X * 16.0) / 16.0;
                        double right1 = Math.Round(rightPt.X * 16.0) / 16.0;
                        switch (Math.Sign(left1 - right1))
                        {
                            case -1: return false; 
                            case 1: return true; 
                            case 0:
                                double left2 = Math.Round(leftPt.Y * 16.0) / 16.0;
                                double right2 = Math.Round(rightPt.Y * 16.0) / 16.0;
                                return Math.Sign(left2 - right2) == 1;
                        }
                        break;
                }
            }
            else
            {
                double left = Math.Round(leftPt.X * 16.0) / 16.0;
                double right = Math.Round(rightPt.X * 16.0) / 16.0;
                switch (Math.Sign(left - right))
                {
                    case -1: return false; 
                    case 1: return true; 
                    case 0:
                        double left1 = Math.Round(leftPt.Y * 16.0) / 16.0;
                        double right1 = Math.Round(rightPt.Y * 16.0) / 16.0;
                        switch (Math.Sign(left1 - right1))
                        {
                            case -1: return false; 
                            case 1: return true; 
                            case 0:
                                double left2 = Math.Round(leftPt.Z * 16.0) / 16.0;
                                double right2 = Math.Round(rightPt.Z * 16.0) / 16.0;
                                return Math.Sign(left2 - right2) == 1;
                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the work curve ends scaled by 12, so the 1/16 rounding acts on inches. Only
        /// StructuralType.Column takes the column axis order here.
        /// </summary>
        internal static bool IsSDS2Swapped(FamilyInstance member)
        {
            StructuralMember.WorkCurve workCurve = GetWorkCurve(member, false);
            XYZ startPt = workCurve.workCurve.GetEndPoint(0) * 12.0;
            XYZ endPt = workCurve.workCurve.GetEndPoint(1) * 12.0;
            return IsSDS2Swapped(startPt, endPt, member.StructuralType == StructuralType.Column);
        }

        /// <summary>
        /// Creates a steel grade material and returns its id. Returns null when fewer than four
        /// attributes are given or the new element is not a Material. The four values are read by
        /// key, so four entries that lack any of "Fu", "Fy", "poisson" or "elasticity" throw
        /// KeyNotFoundException. Like any document change, this must run inside an open
        /// transaction.
        /// </summary>
        internal static ElementId AddGrade(Document revitDoc,
                                          string gradeName,
                                          System.Collections.Generic.SortedList<string, double> gradeAttribs,
                                          bool isMetric)
        {
            /*
             * Double:              Fu                     
             * Double:              Fy                     
             * Double:              poisson                
             * Double:              elasticity             
             */
            if (gradeAttribs.Count < 4)
            {
                return null;
            }

            if (String.IsNullOrEmpty(gradeName))
            {
                gradeName = "SDS2 No Name " + System.Guid.NewGuid().ToString();
            }

            string nm = "";
            int nameCntr = 0;
            // Appends " #1", " #2" and so on until no material carries the name, with or without
            // the prefix. Example: if "A36" exists the grade becomes "A36 #1".
            while(SearchForGradeByName(revitDoc,gradeName + nm))
            {
                nameCntr++;
                nm = string.Format(" #{0}",nameCntr);
            }
            gradeName += nm;

            PropertySetElement pse;
            using (StructuralAsset sa = new StructuralAsset(gradeName, StructuralAssetClass.Metal))
            {
                sa.SetPoissonRatio(gradeAttribs["poisson"]);
                // Fu, Fy and elasticity are multiplied by the same factor that SetGradeAttributes
                // and SearchForGrade divide by, so values read back match what was passed in.
                sa.SetYoungModulus(gradeAttribs["elasticity"] * 2.10152202E+06);
                sa.SetShearModulus(2.36211075380447E+10);
                sa.SetThermalExpansionCoefficient(0.0000117);
                sa.MinimumTensileStrength = gradeAttribs["Fu"] * 2.10152202E+06;
                sa.MinimumYieldStress = gradeAttribs["Fy"] * 2.10152202E+06;
                sa.MetalReductionFactor = 1.66;
                sa.Density = 490;
                sa.Behavior = StructuralBehavior.Isotropic;
                // The property set is created while the asset is live; the using block then
                // disposes only the asset.
                pse = PropertySetElement.Create(revitDoc, sa);
            }
            // The material name gets GRADE_PREFIX, while the structural asset keeps the unprefixed
            // name that SearchForGrade's A992/A572 check reads.
            ElementId eid = Material.Create(revitDoc, GRADE_PREFIX + gradeName);
            Material ms = revitDoc.GetElement(eid) as Material;
            if (ms == null)
            {
                return null;
            }
            ms.SetMaterialAspectByPropertySet(MaterialAspect.Structural, pse.Id);
            ms.MaterialClass = "Metal";
            ms.MaterialCategory = "Metal";
            ms.Shininess = 64;
            ms.Smoothness = 50;
            ms.Color = new Color(199, 199, 199);
            FillPatternElement fillPattern = FillPatternElement.GetFillPatternElementByName(revitDoc, FillPatternTarget.Model, "Steel");
            if (fillPattern != null)
            {
                ms.CutForegroundPatternId = fillPattern.Id;
            }
            return ms.Id;
        }

        /// <summary>
        /// Writes Fu, Fy, poisson and elasticity back as XML attributes, undoing AddGrade's
        /// scaling. Format "R" with invariant info gives strings that parse back to the same
        /// double. Only the X component of the Poisson ratio and Young modulus vectors is written.
        /// The element is left untouched when the material has no structural asset or the asset is
        /// not a PropertySetElement.
        /// </summary>
        internal static void SetGradeAttributes(XmlElement gradeEntry, Material ms)
        {
            if (ms.StructuralAssetId == ElementId.InvalidElementId)
            {
                return;
            }

            PropertySetElement pse = ms.Document.GetElement(ms.StructuralAssetId) as PropertySetElement;
            if (pse == null)
            {
                return;
            }

            StructuralAsset sa = pse.GetStructuralAsset();

            gradeEntry.SetAttribute("Fu", (sa.MinimumTensileStrength / 2.10152202E+06).ToString("R",
                System.Globalization.NumberFormatInfo.InvariantInfo));
            gradeEntry.SetAttribute("Fy", (sa.MinimumYieldStress / 2.10152202E+06).ToString("R",
                System.Globalization.NumberFormatInfo.InvariantInfo));
            gradeEntry.SetAttribute("poisson", sa.PoissonRatio.X.ToString("R",
                System.Globalization.NumberFormatInfo.InvariantInfo));
            gradeEntry.SetAttribute("elasticity", (sa.YoungModulus.X / 2.10152202E+06).ToString("R",
                System.Globalization.NumberFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Returns the first metal material, in list order, whose asset matches every attribute
        /// present, or null. Fu and Fy must be within 0.01 after unscaling, Poisson within 0.04 and
        /// elasticity within 10; absent keys are not checked. An empty attribute list returns null
        /// at once.
        /// </summary>
        internal static ElementId SearchForGrade(List<Material> mtrlList,
                                string gradeName,
                                System.Collections.Generic.SortedList<string, double> gradeAttribs)
        {
            if (gradeAttribs.Count == 0)
            {
                return null;
            }

            bool matchA992 = (gradeName.IndexOf(@"A992") >= 0);
            bool matchA572 = (gradeName.IndexOf(@"A572") >= 0);
            foreach (Material ms in mtrlList)
            {
                if (ms == null || ms.StructuralAssetId == ElementId.InvalidElementId)
                {
                    continue;
                }

                PropertySetElement pse = ms.Document.GetElement(ms.StructuralAssetId) as PropertySetElement;
                if (pse == null)
                {
                    continue;
                }

                StructuralAsset sa = pse.GetStructuralAsset();
                if (sa.StructuralAssetClass != StructuralAssetClass.Metal)
                {
                    continue;
                }

                double gFu = 0;
                double gFy = 0;

                if (gradeAttribs.ContainsKey("Fu"))
                {
                    gFu = gradeAttribs["Fu"];
                    if (Math.Abs((sa.MinimumTensileStrength / 2.10152202E+06) - gFu) >= 0.01)
                    {
                        continue;
                    }
                }

                if (gradeAttribs.ContainsKey("Fy"))
                {
                    gFy = gradeAttribs["Fy"];
                    if (Math.Abs((sa.MinimumYieldStress / 2.10152202E+06) - gFy) >= 0.01)
                    {
                        continue;
                    }
                }

                if (gradeAttribs.ContainsKey("poisson"))
                {
                    double gPoi = gradeAttribs["poisson"];
                    if (Math.Abs(sa.PoissonRatio.X - gPoi) >= 0.04)
                    {
                        continue;
                    }
                }

                if (gradeAttribs.ContainsKey("elasticity"))
                {
                    double gElas = gradeAttribs["elasticity"];
                    if (Math.Abs((sa.YoungModulus.X / 2.10152202E+06) - gElas) >= 10)
                    {
                        continue;
                    }
                }

                // If these grades are selected the name must also be checked.
                if (Math.Abs(gFu - 65) < 0.01 &&
                    Math.Abs(gFy - 50) < 0.01)
                {
                    // gFu and gFy stay 0 when their keys are absent, so this name rule applies
                    // only when both are given as 65 and 50. A request naming neither A992 nor
                    // A572 takes the first numeric match. A request naming either needs the asset
                    // name to contain the same token: "A992" skips an asset named "A572 Gr 50" and
                    // keeps looking.
                    if (matchA992 == false && matchA572 == false)
                    {
                        return ms.Id;
                    }
                    string revitName = sa.Name;
                    if ((matchA992 && revitName.IndexOf(@"A992") >= 0) ||
                        (matchA572 && revitName.IndexOf(@"A572") >= 0))
                    {
                        return ms.Id;
                    }
                    continue;
                }

                return ms.Id;
            }
            return null;
        }

        /// <summary>
        /// Gathers every Material in the document and delegates to the list overload. Returns null
        /// when there are no attributes or no materials.
        /// </summary>
        internal static ElementId SearchForGrade(Document revitDoc,
                                                string gradeName,
                                                System.Collections.Generic.SortedList<string, double> gradeAttribs)
        {
            if (gradeAttribs.Count == 0)
            {
                return null;
            }

            FilteredElementCollector collector = new FilteredElementCollector(revitDoc);
            collector.OfCategory(BuiltInCategory.OST_Materials);
            IList<Element> mtrlElems = collector.ToElements();
            List<Material> mtrlList = new List<Autodesk.Revit.DB.Material>();
            foreach (Element e in mtrlElems)
            {
                Material mtrl = e as Material;
                if (mtrl != null)
                {
                    mtrlList.Add(mtrl);
                }
            }
            if (mtrlList.Count > 0)
            {
                return SearchForGrade(mtrlList, gradeName, gradeAttribs);
            }
            return null;
        }

        /// <summary>
        /// Returns true when any material's name equals gradeName exactly or with GRADE_PREFIX in
        /// front. The comparison is ordinal and case-sensitive, so "a36" does not match "A36".
        /// </summary>
        internal static bool SearchForGradeByName(Document revitDoc,
                                                string gradeName)
        {
            FilteredElementCollector collector = new FilteredElementCollector(revitDoc);
            collector.OfCategory(BuiltInCategory.OST_Materials);
            IList<Element> mtrlElems = collector.ToElements();
            foreach (Element e in mtrlElems)
            {
                Material mtrl = e as Material;
                if (mtrl != null)
                {
                    if (mtrl.Name == gradeName || mtrl.Name == GRADE_PREFIX + gradeName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
