// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private static int s_nextDocumentId = 1;

        internal readonly Autodesk.Revit.ApplicationServices.Application m_app;
        internal readonly int m_documentId;
        internal SortedDictionary<int, Element> m_elements = new SortedDictionary<int, Element>();
        internal int m_nextElementId = 1000;
        internal BindingMap m_bindings;
        internal Units m_units = new Units(UnitSystem.Imperial);
        internal readonly Settings m_settings = new Settings();
        internal string m_pathName = string.Empty;
        internal string m_title;
        internal bool m_isFamilyDocument;
        internal FamilyManager m_familyManager;
        internal int m_projectInfoId = -1;
        internal View m_activeView;
        internal bool m_closed;
        internal bool m_modified;
        internal List<ElementId> m_selection = new List<ElementId>();
        internal List<ElementId> m_shownElements = new List<ElementId>();

        // Transactions in progress and the undo history.
        internal Transaction m_transaction;
        internal readonly List<SubTransaction> m_subTransactions = new List<SubTransaction>();
        internal readonly List<TransactionGroup> m_groups = new List<TransactionGroup>();
        internal readonly List<UndoStep> m_undo = new List<UndoStep>();
        internal readonly List<UndoStep> m_redo = new List<UndoStep>();

        // What the open transaction changed so far.
        internal HashSet<int> m_added = new HashSet<int>();
        internal Dictionary<int, Element> m_deleted = new Dictionary<int, Element>();
        internal HashSet<int> m_modifiedIds = new HashSet<int>();
        internal List<FailureMessageAccessor> m_failures = new List<FailureMessageAccessor>();

        internal Document(Autodesk.Revit.ApplicationServices.Application app, bool isFamilyDocument, string title)
        {
            m_app = app;
            m_documentId = s_nextDocumentId++;
            m_isFamilyDocument = isFamilyDocument;
            m_title = title;
            m_bindings = new BindingMap(this);
            Create = new Autodesk.Revit.Creation.Document(this);
        }

        // A new project as a default template gives it: project information and two phases.
        internal static Document NewProject(Autodesk.Revit.ApplicationServices.Application app, string title)
        {
            Document doc = new Document(app, false, title);
            ProjectInfo info = new ProjectInfo(doc) { m_name = "Project Information" };
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.PROJECT_NAME)] = "Project Name";
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.PROJECT_NUMBER)] = "Project Number";
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.PROJECT_ADDRESS)] = "Enter address here";
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.CLIENT_NAME)] = "Owner";
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.PROJECT_STATUS)] = "Project Status";
            info.m_values[ParamSpec.KeyOf(BuiltInParameter.PROJECT_ISSUE_DATE)] = "Issue Date";
            doc.AddLoaded(info);
            doc.m_projectInfoId = info.m_id;
            doc.AddLoaded(new Phase(doc) { m_name = "Existing" });
            doc.AddLoaded(new Phase(doc) { m_name = "New Construction" });
            return doc;
        }

        public Autodesk.Revit.ApplicationServices.Application Application => m_app;

        public Autodesk.Revit.Creation.Document Create { get; }

        public string Title => m_title;

        public string PathName => m_pathName;

        public bool IsFamilyDocument => m_isFamilyDocument;

        /// <summary>
        /// Fixed at false in this stub, whereas Revit reports whether worksharing is enabled for
        /// the document. As a result, GetWorksharingCentralModelPath below always throws here.
        /// </summary>
        public bool IsWorkshared => false;

        public bool IsModifiable => m_transaction != null;

        public Settings Settings => m_settings;

        public BindingMap ParameterBindings => m_isFamilyDocument ? null : m_bindings;

        public ProjectInfo ProjectInformation => m_isFamilyDocument ? null : GetElement(new ElementId(m_projectInfoId)) as ProjectInfo;

        public PhaseArray Phases
        {
            get
            {
                PhaseArray phases = new PhaseArray();
                foreach (Phase phase in m_elements.Values.OfType<Phase>())
                {
                    phases.Append(phase);
                }
                return phases;
            }
        }

        public View ActiveView => m_activeView;

        public FamilyManager FamilyManager => m_familyManager;

        public Family OwnerFamily => m_isFamilyDocument ? m_elements.Values.OfType<Family>().FirstOrDefault() : null;

        public Units GetUnits() => m_units.Copy();

        public void SetUnits(Units units)
        {
            EnsureModifiable();
            m_units = units.Copy();
        }

        public ModelPath GetWorksharingCentralModelPath()
        {
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
        }

        /// <summary>
        /// Empty in this stub. Revit's Regenerate updates the elements of the model to reflect
        /// pending changes, but here nothing is recomputed.
        /// </summary>
        public void Regenerate()
        {
        }

        public Element GetElement(ElementId id)
        {
            if (id == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            }
            m_elements.TryGetValue(id.IntegerValue, out Element e);
            return e;
        }

        public Element GetElement(string uniqueId)
        {
            if (uniqueId == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("uniqueId");
            }
            return m_elements.Values.FirstOrDefault(e => e.m_uniqueId == uniqueId);
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            return Delete(new List<ElementId> { elementId });
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            List<int> toDelete = new List<int>();
            foreach (ElementId id in elementIds)
            {
                if (!m_elements.ContainsKey(id.IntegerValue))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.", "elementId");
                }
                // Only the dependencies that CollectDependents follows are deleted along with an
                // element. Revit also deletes other dependents, such as the views of a deleted
                // level and the elements hosted by a deleted host.
                CollectDependents(id.IntegerValue, toDelete);
            }
            foreach (int id in toDelete)
            {
                Element e = m_elements[id];
                m_elements.Remove(id);
                if (!m_added.Remove(id))
                {
                    m_deleted[id] = e;
                }
                m_modifiedIds.Remove(id);
            }
            m_modified = true;
            return toDelete.Select(i => new ElementId(i)).ToList();
        }

        // An element goes together with what depends on it: a family with its types, a type with
        // its instances, a level with the instances on it.
        private void CollectDependents(int id, List<int> result)
        {
            if (result.Contains(id))
            {
                return;
            }
            result.Add(id);
            foreach (Element e in m_elements.Values.ToList())
            {
                if (e is FamilySymbol symbol && symbol.m_familyId == id)
                {
                    CollectDependents(e.m_id, result);
                }
                else if (e is FamilyInstance inst && (inst.m_symbolId == id || inst.DependsOnLevel(id)))
                {
                    CollectDependents(e.m_id, result);
                }
            }
        }

        public void Dispose()
        {
        }

        // Element store.

        internal void AddElement(Element e)
        {
            EnsureModifiable();
            AddLoaded(e);
            m_added.Add(e.m_id);
            m_modified = true;
        }

        internal void AddLoaded(Element e)
        {
            if (e.m_id < 0)
            {
                e.m_id = m_nextElementId++;
            }
            else if (e.m_id >= m_nextElementId)
            {
                m_nextElementId = e.m_id + 1;
            }
            if (e.m_uniqueId == null)
            {
                e.m_uniqueId = Guid.NewGuid().ToString("D") + "-" + e.m_id.ToString("x8");
            }
            m_elements[e.m_id] = e;
        }

        internal IEnumerable<T> ElementsOf<T>() where T : Element => m_elements.Values.OfType<T>();

        internal ElementId LastPhaseId()
        {
            Phase last = m_elements.Values.OfType<Phase>().LastOrDefault();
            return last != null ? last.Id : ElementId.InvalidElementId;
        }

        // Changing a document needs an open transaction, as in Revit.
        internal void EnsureModifiable()
        {
            if (m_closed)
            {
                throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document has been closed.");
            }
            if (m_transaction == null)
            {
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            }
        }

        internal void NoteModified(Element e)
        {
            EnsureModifiable();
            if (!m_added.Contains(e.m_id))
            {
                m_modifiedIds.Add(e.m_id);
            }
            m_modified = true;
        }

        internal void PostFailure(FailureMessageAccessor failure)
        {
            m_failures.Add(failure);
        }

        // Snapshots of the whole document for roll back and undo.

        internal DocumentState Capture()
        {
            return new DocumentState
            {
                Elements = m_elements.Values.Select(e => new KeyValuePair<Element, Element>(e, e.CaptureState())).ToList(),
                Bindings = m_bindings.m_entries,
                Units = m_units.Copy(),
                Family = m_familyManager?.Capture(),
            };
        }

        internal void Restore(DocumentState state)
        {
            m_elements = new SortedDictionary<int, Element>();
            foreach (KeyValuePair<Element, Element> pair in state.Elements)
            {
                pair.Key.RestoreState(pair.Value);
                m_elements[pair.Key.m_id] = pair.Key;
            }
            m_bindings.m_entries = state.Bindings;
            m_units = state.Units.Copy();
            if (state.Family != null)
            {
                m_familyManager.Restore(state.Family);
            }
        }

        internal void ResetChanges()
        {
            m_added = new HashSet<int>();
            m_deleted = new Dictionary<int, Element>();
            m_modifiedIds = new HashSet<int>();
            m_failures = new List<FailureMessageAccessor>();
        }

        internal void AddUndoStep(UndoStep step)
        {
            if (m_groups.Count > 0)
            {
                m_groups[m_groups.Count - 1].m_steps.Add(step);
            }
            else
            {
                m_undo.Add(step);
                m_redo.Clear();
            }
        }

        internal void RaiseDocumentChanged(UndoOperation operation, IList<string> names, ICollection<ElementId> added,
                                           ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_app.RaiseDocumentChanged(new DocumentChangedEventArgs(this, operation, names, added, deleted, modified));
        }

        // stand-in only: undoes the last undo step (a committed transaction or an assimilated
        // group), as Revit's Undo command does, and raises DocumentChanged with TransactionUndone.
        public void Undo()
        {
            CheckNoTransaction();
            if (m_undo.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is nothing to undo.");
            }
            UndoStep step = m_undo[m_undo.Count - 1];
            m_undo.RemoveAt(m_undo.Count - 1);
            m_redo.Add(step);
            MoveTo(step.Before, UndoOperation.TransactionUndone, step.Names);
        }

        // stand-in only: redoes the last undone step and raises DocumentChanged with
        // TransactionRedone.
        public void Redo()
        {
            CheckNoTransaction();
            if (m_redo.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is nothing to redo.");
            }
            UndoStep step = m_redo[m_redo.Count - 1];
            m_redo.RemoveAt(m_redo.Count - 1);
            m_undo.Add(step);
            MoveTo(step.After, UndoOperation.TransactionRedone, step.Names);
        }

        // stand-in only: the names of the undo steps, oldest first.
        public IList<string> GetUndoNames() => m_undo.Select(s => string.Join(" + ", s.Names)).ToList();

        private void MoveTo(DocumentState state, UndoOperation operation, IList<string> names)
        {
            HashSet<int> before = new HashSet<int>(m_elements.Keys);
            Restore(state);
            List<ElementId> added = m_elements.Keys.Where(k => !before.Contains(k)).Select(k => new ElementId(k)).ToList();
            List<ElementId> deleted = before.Where(k => !m_elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            List<ElementId> modified = m_elements.Keys.Where(k => before.Contains(k)).Select(k => new ElementId(k)).ToList();
            m_modified = true;
            RaiseDocumentChanged(operation, names.ToList(), added, deleted, modified);
        }

        private void CheckNoTransaction()
        {
            if (m_transaction != null || m_groups.Count > 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction or transaction group is open.");
            }
        }
    }

    internal class DocumentState
    {
        public List<KeyValuePair<Element, Element>> Elements;
        public List<BindingEntry> Bindings;
        public Units Units;
        public object Family;
    }

    internal class UndoStep
    {
        public List<string> Names;
        public DocumentState Before;
        public DocumentState After;
    }

    public class ModelPath
    {
        public string CentralServerPath { get; }
    }

    public static class ModelPathUtils
    {
        /// <summary>
        /// Revit returns the user-visible form of the whole model path. This stub returns
        /// CentralServerPath, which ModelPath has no way to set, so the result is always null.
        /// </summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.CentralServerPath;
    }
}
