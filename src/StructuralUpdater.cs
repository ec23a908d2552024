using System;
using Autodesk.Revit.DB;

namespace CalreDex
{
    /// <summary>
    /// Records structural columns and framing added to or deleted from a tracked document.
    /// Each instance has its own id, so every open document can register its own updater.
    /// </summary>
    internal class StructuralUpdater : IUpdater
    {
        private UpdaterId m_updaterId;

        internal StructuralUpdater(AddInId addInId)
        {
            m_updaterId = new UpdaterId(addInId, Guid.NewGuid());
        }

        public void Execute(UpdaterData data)
        {
            // Added elements get the current sequence; Revit runs no updater on undo or redo.
            RevitSentry.AddElementSet(data.GetDocument(), data.GetAddedElementIds());
            RevitSentry.DeleteElementSet(data.GetDeletedElementIds());
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Structure;
        }

        public string GetUpdaterName()
        {
            return "CalreDex structural updater";
        }

        public string GetAdditionalInformation()
        {
            return "Records structural columns and framing added or deleted since the last transfer.";
        }
    }
}
