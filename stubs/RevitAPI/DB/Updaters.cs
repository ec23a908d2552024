// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId : IEquatable<AddInId>
    {
        private readonly Guid m_guid;

        public AddInId(Guid val)
        {
            m_guid = val;
        }

        public bool Equals(AddInId other) => !ReferenceEquals(other, null) && other.m_guid == m_guid;

        public override bool Equals(object obj) => Equals(obj as AddInId);

        public override int GetHashCode() => m_guid.GetHashCode();
    }

    public class UpdaterId : IEquatable<UpdaterId>, IDisposable
    {
        private readonly AddInId m_addInId;
        private readonly Guid m_guid;

        public UpdaterId(AddInId addInId, Guid updaterGuid)
        {
            m_addInId = addInId ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("addInId");
            m_guid = updaterGuid;
        }

        public bool Equals(UpdaterId other) => !ReferenceEquals(other, null) && other.m_guid == m_guid && other.m_addInId.Equals(m_addInId);

        public override bool Equals(object obj) => Equals(obj as UpdaterId);

        public override int GetHashCode() => m_guid.GetHashCode();

        public void Dispose() { }
    }

    public class ChangeType
    {
        internal const int Addition = 1;
        internal const int Deletion = 2;
        internal const int Modification = 4;

        internal readonly int m_kinds;

        internal ChangeType(int kinds)
        {
            m_kinds = kinds;
        }

        public static ChangeType ConcatenateChangeTypes(ChangeType changeType1, ChangeType changeType2)
        {
            return new ChangeType(changeType1.m_kinds | changeType2.m_kinds);
        }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        UpdaterId GetUpdaterId();

        ChangePriority GetChangePriority();

        string GetUpdaterName();

        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document m_doc;
        private readonly List<ElementId> m_added;
        private readonly List<ElementId> m_deleted;
        private readonly List<ElementId> m_modified;

        internal UpdaterData(Document doc, List<ElementId> added, List<ElementId> deleted, List<ElementId> modified)
        {
            m_doc = doc;
            m_added = added;
            m_deleted = deleted;
            m_modified = modified;
        }

        public Document GetDocument() => m_doc;

        public ICollection<ElementId> GetAddedElementIds() => m_added.ToList();

        /// <summary>
        /// This stub keeps the modified ids it is given but exposes no getter for them, unlike
        /// Revit's UpdaterData, which also has GetModifiedElementIds.
        /// </summary>
        public ICollection<ElementId> GetDeletedElementIds() => m_deleted.ToList();
    }

    public static class UpdaterRegistry
    {
        private class Trigger
        {
            public Document Document;
            public ElementFilter Filter;
            public ChangeType Change;
        }

        private class Registration
        {
            public IUpdater Updater;
            public Document Document;
            public bool Optional;
            public bool Enabled = true;
            public readonly List<Trigger> Triggers = new List<Trigger>();
        }

        private static readonly List<Registration> s_registrations = new List<Registration>();

        private static Registration Find(UpdaterId id) => s_registrations.FirstOrDefault(r => r.Updater.GetUpdaterId().Equals(id));

        public static bool IsUpdaterRegistered(UpdaterId id) => Find(id) != null;

        public static void RegisterUpdater(IUpdater updater, Document document) => Register(updater, document, false);

        private static void Register(IUpdater updater, Document document, bool isOptional)
        {
            if (updater == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("updater");
            }
            if (Find(updater.GetUpdaterId()) != null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An updater with this id is already registered.", "updater");
            }
            s_registrations.Add(new Registration { Updater = updater, Document = document, Optional = isOptional });
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            Registration reg = Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.", "id");
            s_registrations.Remove(reg);
        }

        public static void SetIsUpdaterOptional(UpdaterId id, bool isOptional)
        {
            Registration reg = Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.", "id");
            reg.Optional = isOptional;
        }

        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change)
        {
            Registration reg = Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.", "id");
            reg.Triggers.Add(new Trigger { Document = document, Filter = filter, Change = change });
        }

        // Called when a transaction commits: each updater whose triggers match what the
        // transaction changed is executed inside it.
        internal static void ExecuteUpdaters(Document doc)
        {
            List<int> added = doc.m_added.ToList();
            List<Element> deleted = doc.m_deleted.Values.ToList();
            List<int> modified = doc.m_modifiedIds.ToList();
            // Updaters run here in the order they were registered, and GetChangePriority is never
            // consulted, whereas Revit orders updater execution by change priority.
            foreach (Registration reg in s_registrations.ToList())
            {
                if (!reg.Enabled || (reg.Document != null && reg.Document != doc))
                {
                    continue;
                }
                HashSet<int> a = new HashSet<int>();
                HashSet<int> d = new HashSet<int>();
                HashSet<int> m = new HashSet<int>();
                foreach (Trigger trigger in reg.Triggers.Where(t => t.Document == null || t.Document == doc))
                {
                    if ((trigger.Change.m_kinds & ChangeType.Addition) != 0)
                    {
                        a.UnionWith(added.Where(i => doc.m_elements.TryGetValue(i, out Element e) && trigger.Filter.Passes(e)));
                    }
                    if ((trigger.Change.m_kinds & ChangeType.Deletion) != 0)
                    {
                        d.UnionWith(deleted.Where(e => trigger.Filter.Passes(e)).Select(e => e.m_id));
                    }
                    if ((trigger.Change.m_kinds & ChangeType.Modification) != 0)
                    {
                        m.UnionWith(modified.Where(i => doc.m_elements.TryGetValue(i, out Element e) && trigger.Filter.Passes(e)));
                    }
                }
                if (a.Count + d.Count + m.Count > 0)
                {
                    reg.Updater.Execute(new UpdaterData(doc, a.OrderBy(i => i).Select(i => new ElementId(i)).ToList(),
                                                        d.OrderBy(i => i).Select(i => new ElementId(i)).ToList(),
                                                        m.OrderBy(i => i).Select(i => new ElementId(i)).ToList()));
                }
            }
        }
    }
}
