using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.UI.Selection;

namespace CalreDex;

#region DDChangeState & DDElemState

/// <summary>
///     Used by the CalreDex to describe what has changed and how.
///     The description of the original enum was:
///     This enum is used when annotating member state to indicate whether needs
///     to be added, modified or deleted when refreshing the Revit project.
///     DELETE		- member must be deleted
///     ADDED		- member must be added
///     MODIFIED	- member must be modified
///     STAYS		- member remains unmodified
///     GUIDED		- member is guided (and has changed)
/// </summary>
public enum DDChangeState
{
    /// <summary>
    /// The order of members sets their numeric values; any stored or compared integers rely on it.
    /// </summary>
    None, Added, Modified, Deleted, Guided, Unmodified
}

/// <summary>
///     Used by the CalreDex to describe what has changed and how.
///     The description of the original enum was:
///     This enum determines what processing needs to be done with an element
///     UNSPECIFIED		- it shouldnt be, for internal use only
///     NOCHANGE		- member has not changed since last refresh
///     UNDELETE		- member was deleted, now it exists
///     DELETED			- member was deleted since last refreshing
///     MODIFIED		- member was modified since last refreshing
///     MATCHCHANGED	- member match-number has changed, likes members were changed
///     ADDED			- new member was added since last refreshing
///     UPDATESDSGUID	- member updates the SdsGuid field
///     SELECTFROMSET	- Multiple matching members, questions to ask the user
///     ERROR			- unexpected error occured
/// </summary>
public enum DDElemState
{
    /// <summary>
    /// Numeric values follow this order, so inserting members shifts any values already stored.
    /// </summary>
    NoChange, Deleted, Undelete, Modified, MatchChanged, Added, UpdateSdsGuid, SelectFromSet, Error
}

#endregion
