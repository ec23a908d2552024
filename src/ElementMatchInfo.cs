/*
 * Pairs a Revit element id with a list of recorded changes, which starts empty.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace CalreDex;

public class ElementMatchInfo
{
    public ElementId ElemId;
    public List<string> ChangeList;

    /// <summary>
    /// True once any change entry is added; throws if ChangeList is set to null.
    /// </summary>
    public bool HasChanged => ChangeList.Count() > 0;

    public ElementMatchInfo(ElementId elemId)
    {
        ElemId = elemId;
        ChangeList = [];
    }
}
