// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted = 0,
        TransactionUndone = 1,
        TransactionRedone = 2,
        TransactionGroupRolledBack = 4,
    }

    public enum RevitAPIEventStatus
    {
        Succeeded = 0,
        Failed = 1,
    }

    public class RevitAPIEventArgs : EventArgs
    {
    }

    /// <summary>
    /// This stub stores the added, deleted and modified ids but does not expose them, whereas Revit
    /// offers GetAddedElementIds, GetDeletedElementIds and GetModifiedElementIds.
    /// </summary>
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document m_doc;
        private readonly IList<string> m_names;
        private readonly ICollection<ElementId> m_added;
        private readonly ICollection<ElementId> m_deleted;
        private readonly ICollection<ElementId> m_modified;

        internal DocumentChangedEventArgs(Document doc, UndoOperation operation, IList<string> names, ICollection<ElementId> added,
                                          ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_doc = doc;
            Operation = operation;
            m_names = names;
            m_added = added;
            m_deleted = deleted;
            m_modified = modified;
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() => m_doc;

        public IList<string> GetTransactionNames() => m_names.ToList();
    }

    public class DocumentCreatedEventArgs : RevitAPIEventArgs
    {
        internal DocumentCreatedEventArgs(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; }
    }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        internal DocumentOpenedEventArgs(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; }
    }

    public class DocumentSavingEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavingEventArgs(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; }
    }

    public class DocumentSavedEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavedEventArgs(Document doc, RevitAPIEventStatus status)
        {
            Document = doc;
            Status = status;
        }

        public Document Document { get; }

        public RevitAPIEventStatus Status { get; }
    }

    public class DocumentSavingAsEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavingAsEventArgs(Document doc, string pathName)
        {
            Document = doc;
            PathName = pathName;
        }

        public Document Document { get; }

        public string PathName { get; }
    }

    public class DocumentSavedAsEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavedAsEventArgs(Document doc, string originalPath, RevitAPIEventStatus status)
        {
            Document = doc;
            OriginalPath = originalPath;
            Status = status;
        }

        public Document Document { get; }

        public string OriginalPath { get; }

        public RevitAPIEventStatus Status { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosingEventArgs(Document doc)
        {
            Document = doc;
            DocumentId = doc.m_documentId;
        }

        public Document Document { get; }

        public int DocumentId { get; }
    }

    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosedEventArgs(int documentId, RevitAPIEventStatus status)
        {
            DocumentId = documentId;
            Status = status;
        }

        public int DocumentId { get; }

        public RevitAPIEventStatus Status { get; }
    }
}
