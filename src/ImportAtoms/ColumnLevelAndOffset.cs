/*
 * Brings the base or top of a structural column to the elevation of the matching XML end point, by
 * choosing a level and an offset from that level. One routine, check_level_offsets, decides what
 * must change and reports each decision through three delegates. Setup passes delegates that only
 * record what would change and build the description, while __ModifyElement passes delegates that
 * create levels and set parameters. The top flag, fixed at construction, picks the level, offset
 * and attachment parameters and the end point that are used.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CalreDex.ImportAtoms;

internal class ColumnLevelAndOffset : ImportAtom
{
    private readonly bool top;
    private readonly List<string> description;

    public ColumnLevelAndOffset(Document revitDoc, DDXmlElement element, Element revit_element, bool top) : base(revitDoc, element, revit_element)
    {
        description = new List<string>();
        this.top = top;
    }

    private BuiltInParameter LevelParam => top ? BuiltInParameter.FAMILY_TOP_LEVEL_PARAM : BuiltInParameter.FAMILY_BASE_LEVEL_PARAM;
    private BuiltInParameter LevelOffsetParam => top ? BuiltInParameter.SCHEDULE_TOP_LEVEL_OFFSET_PARAM : BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM;
    private BuiltInParameter AttachmentOffsetParam => top ? BuiltInParameter.COLUMN_TOP_ATTACHMENT_OFFSET_PARAM : BuiltInParameter.COLUMN_BASE_ATTACHMENT_OFFSET_PARAM;


    protected override void Setup(out bool has_changed)
    {
        description.Clear();

        if (Element is not FamilyInstance fInstance)
        {
            has_changed = false;
            return;
        }

        var para = fInstance.get_Parameter(LevelOffsetParam);
        // This stays 0 when the offset parameter is missing, and it is used only in the
        // description.
        var previous_offset = 0.0;
        if (para != null)
            previous_offset = para.AsDouble();
        var level_changed = false;
        var offset_changed = false;

        var new_offset = 0.0;
        var new_level = "<Unknown>";

        check_level_offsets(
            delegate(double elev)
            {
                //    make new level
                level_changed = true;
                // Returning InvalidElementId means no level is created while checking, so the
                // current level is kept and the offset is computed against it. The name uses the
                // floored elevation, so 12.7 becomes 12.
                new_level = string.Format(RevitRoundtrip.SdsLevel, ((int)Math.Floor(checkPt.Z)).ToString());
                return ElementId.InvalidElementId;
            },
            delegate(Parameter para1, ElementId level_id)
            {
                //    change level
                if (level_changed == false)
                {
                    level_changed = true;
                    new_level = "To be determined";
                }

                // After make_level the id passed in is invalid, so the name make_level built is
                // kept; otherwise the placeholder is replaced by the chosen level's name when that
                // level exists.
                if (level_id != ElementId.InvalidElementId)
                {
                    var level = RevitDocument.GetElement(level_id);
                    if (level != null)
                        new_level = level.Name;
                }
            },
            delegate(Parameter para2, double offset)
            {
                //    change offset
                offset_changed = true;
                new_offset = offset;
            });

        has_changed = offset_changed | level_changed;

        if (offset_changed)
        {
            description.Add(string.Format(top ? RevitRoundtrip.ColumnTopSetbackChange : RevitRoundtrip.ColumnBaseSetbackChange,
                previous_offset.ToString(), new_offset.ToString()));
        }

        if (level_changed)
        {
            description.Add(string.Format(top ? "Changing top level to {0}" : "Changing base level to {0}", new_level));
        }
    }

    public override bool MustBeUnPinned => true;

    protected override string[] __ChangeDescription => description.ToArray();

    /// <summary>
    /// XML points are divided by 12 before they are compared with Revit elevations. With swapped
    /// ends the right point serves as the left, and the top check uses the right point while the
    /// base check uses the left.
    /// </summary>
    private XYZ checkLeftPt => !XmlElement.XmlSwapEnds ? XmlElement.LeftPt / 12.0 : XmlElement.RightPt / 12.0;
    public XYZ checkRightPt => !XmlElement.XmlSwapEnds ? XmlElement.RightPt / 12.0 : XmlElement.LeftPt / 12.0;
    private XYZ checkPt => !top ? checkLeftPt : checkRightPt;

    private double Setback
    {
        get
        {
            // With connection design installed the setback is ignored, so the column end goes
            // exactly to the point's elevation.
            if (RevitSentry.IsConnDesignInstalled)
                return 0.0;
            return !top ? XmlElement.XmlLeftSetback : XmlElement.XmlRightSetback;
        }
    }

    private delegate ElementId new_level(double elevation);

    private delegate void set_level(Parameter p, ElementId new_level);

    private delegate void set_offset(Parameter p, double value);

    /// <summary>
    /// Works in two passes. It first moves to a better level when the current elevation is off the
    /// target (checkPt.Z minus Setback/12, within 0.0001), then recomputes the elevation and fixes
    /// the offset if it is still off.
    /// </summary>
    private void check_level_offsets(new_level make_level, set_level set_level, set_offset set_offset)
    {
        if (Element is not FamilyInstance fInstance)
            return;

        // Instances of any other structural type are left alone.
        if (fInstance.StructuralType != StructuralType.Column)
            return;

        //==---------
        //    check for column swap
        var is_swapped = (StructuralMember.IsSDS2Swapped(fInstance) ^ XmlElement.XmlSwapEnds);
        //    There is a bug in Revit 2013, the level and offset elaments are cross connected.
        //    Correcting for this bug here to all levels and offsets of a changing column use the parameter that will later be changed.
        var level_para = fInstance.get_Parameter(LevelParam);
        var level_id = level_para.AsElementId();
        // The level comes from the base or top level parameter, and its elevation plus the offset
        // gives the end's current elevation.
        var level = fInstance.Document.GetElement(level_id) as Level;
        var offset_para = fInstance.get_Parameter(LevelOffsetParam);
        var elev = level.Elevation + offset_para.AsDouble();
        //    Checking the level
        if (Math.Abs(elev - checkPt.Z + Setback / 12.0) > 0.0001)
        {
            //    First find the correct level
            var pt_dist = checkLeftPt.DistanceTo(checkRightPt) / 2.0;
            // Half the distance between the two ends is passed along with the elevation when
            // choosing among levels.
            var use_level = StructuralMember.FindBestLevel(RevitDocument, checkPt.Z, pt_dist);
            if (use_level == null)
            {
                //    This could happend if a column top or base is above/below the highest/lowest level
                //    Must create a new level
                var new_level_id = make_level(checkPt.Z);
                set_level(level_para, new_level_id);
                //    If the user function returns InvalidElementId, it implies that this funciton needs to make the new_level
                //    if new_level_id != InvalidElementId, the new level was made by the user function
                if (new_level_id != ElementId.InvalidElementId)
                {
                    use_level = fInstance.Document.GetElement(new_level_id) as Level;
                    if (use_level != null)
                        level = use_level;
                }
            }
            else
            {
                //    set new level
                if (!use_level.Equals(level))
                {
                    set_level(level_para, use_level.Id);
                    level = use_level;
                }
            }
        }
        //    update the elevation in case it changed during resetting of the level
        elev = level.Elevation + offset_para.AsDouble();
        //    Checking the level offsets
        if (Math.Abs(elev - checkPt.Z + Setback / 12.0) > 0.0001)
        {
            // Example: a level at 10, checkPt.Z 11 and a setback of 0 give an offset of 1.0, while
            // a setback of 6 gives 0.5.
            var new_offset = checkPt.Z - level.Elevation - Setback / 12.0;
            if (offset_para.IsReadOnly)
            {
                //    Need to add the offset, and change the atachment offset
                var attachment_offset = new_offset - offset_para.AsDouble();
                var att_para = fInstance.get_Parameter(AttachmentOffsetParam);
                if (att_para == null)
                    throw new Exception(top ? "Unexpected condition, top offset is read only and top attachment offset is missing"
                                            : "Unexpected condition, base offset is read only and base attachment offset is missing");
                set_offset(att_para, attachment_offset);
            }
            else
            {
                //    just need to set the offset
                set_offset(offset_para, new_offset);
            }
        }
    }

    protected override void __ModifyElement()
    {
        check_level_offsets(
            delegate(double elev)
            {
                //    make new level

                var new_level = Level.Create(RevitDocument, checkPt.Z);

                // A name Revit rejects throws ArgumentException and the next suffix is tried, so
                // names run plain, then with a space, an apostrophe and 1, 2 and so on up to 255.
                // If every name is rejected, the level keeps its default name and is still
                // returned.
                for (var suffix = 0; suffix < 256; suffix++)
                {
                    try
                    {
                        var LevelName = string.Format(RevitRoundtrip.SdsLevel, ((int)Math.Floor(checkPt.Z)).ToString());
                        if (suffix > 0)
                            LevelName += " '" + suffix.ToString();
                        new_level.Name = LevelName;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        continue;
                    }
                    break;
                }
                return new_level.Id;
            },
            delegate(Parameter para, ElementId new_level)
            {
                //    change level
                para.Set(new_level);
            },
            delegate(Parameter para, double offset)
            {
                //    change offset
                para.Set(offset);
            });
    }
}
