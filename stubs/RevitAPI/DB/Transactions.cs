// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Transaction : IDisposable
    {
        private readonly Document m_doc;
        private string m_name;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;
        private DocumentState m_before;
        private FailureHandlingOptions m_options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, string.Empty) { }

        public Transaction(Document document, string name)
        {
            m_doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            m_name = name ?? string.Empty;
        }

        public bool HasStarted() => m_status == TransactionStatus.Started;

        public FailureHandlingOptions GetFailureHandlingOptions() => m_options.Copy();

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => m_options = options.Copy();

        public TransactionStatus Start() => Start(m_name);

        public TransactionStatus Start(string name)
        {
            if (m_status == TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction's name must be set before it is started.");
            }
            if (m_doc.m_transaction != null || m_doc.m_closed)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet, or the document is in a state in which it cannot start a new transaction.");
            }
            m_name = name;
            m_before = m_doc.Capture();
            m_doc.ResetChanges();
            m_doc.m_transaction = this;
            m_status = TransactionStatus.Started;
            return m_status;
        }

        public TransactionStatus Commit()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            }
            if (m_doc.m_subTransactions.Count > 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open.");
            }

            // Updaters run inside the transaction, and what they change is kept.
            UpdaterRegistry.ExecuteUpdaters(m_doc);
            m_doc.CheckForWarnings();

            bool rollBack = false;
            IFailuresPreprocessor preprocessor = m_options.m_preprocessor;
            // When no preprocessor is set, Revit hands the pending failures to its own failure
            // processing, which can show them to the user in a dialog; this stub shows nothing and
            // goes straight on to the error check below.
            if (preprocessor != null)
            {
                FailuresAccessor accessor = new FailuresAccessor(m_doc, m_name);
                FailureProcessingResult result = preprocessor.PreprocessFailures(accessor);
                rollBack = result == FailureProcessingResult.ProceedWithRollBack || accessor.m_rollBackRequested;
            }
            // Errors nobody resolved make the transaction roll back.
            if (m_doc.m_failures.Any(f => f.GetSeverity() == FailureSeverity.Error))
            {
                rollBack = true;
            }
            if (rollBack)
            {
                RollBackInternal();
                return m_status;
            }

            List<ElementId> added = m_doc.m_added.Select(i => new ElementId(i)).ToList();
            List<ElementId> deleted = m_doc.m_deleted.Keys.Select(i => new ElementId(i)).ToList();
            List<ElementId> modified = m_doc.m_modifiedIds.Select(i => new ElementId(i)).ToList();
            m_doc.m_transaction = null;
            m_doc.ResetChanges();
            m_doc.AddUndoStep(new UndoStep { Names = new List<string> { m_name }, Before = m_before, After = m_doc.Capture() });
            m_before = null;
            m_status = TransactionStatus.Committed;
            m_doc.RaiseDocumentChanged(UndoOperation.TransactionCommitted, new List<string> { m_name }, added, deleted, modified);
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            }
            RollBackInternal();
            return m_status;
        }

        private void RollBackInternal()
        {
            m_doc.Restore(m_before);
            m_doc.m_subTransactions.Clear();
            m_doc.m_transaction = null;
            m_doc.ResetChanges();
            m_before = null;
            m_status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            // A started transaction that is disposed without being finished is rolled back.
            if (m_status == TransactionStatus.Started)
            {
                RollBackInternal();
            }
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document m_doc;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;
        private DocumentState m_before;
        private HashSet<int> m_added;
        private Dictionary<int, Element> m_deleted;
        private HashSet<int> m_modified;

        public SubTransaction(Document document)
        {
            m_doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
        }

        public TransactionStatus Start()
        {
            if (m_status == TransactionStatus.Started || m_doc.m_transaction == null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            }
            m_before = m_doc.Capture();
            m_added = new HashSet<int>(m_doc.m_added);
            m_deleted = new Dictionary<int, Element>(m_doc.m_deleted);
            m_modified = new HashSet<int>(m_doc.m_modifiedIds);
            m_doc.m_subTransactions.Add(this);
            m_status = TransactionStatus.Started;
            return m_status;
        }

        public TransactionStatus Commit()
        {
            CheckInnermost();
            m_doc.m_subTransactions.Remove(this);
            m_before = null;
            m_status = TransactionStatus.Committed;
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            CheckInnermost();
            m_doc.Restore(m_before);
            m_doc.m_added = m_added;
            m_doc.m_deleted = m_deleted;
            m_doc.m_modifiedIds = m_modified;
            m_doc.m_subTransactions.Remove(this);
            m_before = null;
            m_status = TransactionStatus.RolledBack;
            return m_status;
        }

        private void CheckInnermost()
        {
            if (m_status != TransactionStatus.Started || m_doc.m_subTransactions.LastOrDefault() != this)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not the innermost open one.");
            }
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started && m_doc.m_subTransactions.Contains(this))
            {
                RollBack();
            }
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document m_doc;
        private string m_name;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;
        private DocumentState m_before;
        internal readonly List<UndoStep> m_steps = new List<UndoStep>();

        public TransactionGroup(Document document) : this(document, string.Empty) { }

        public TransactionGroup(Document document, string name)
        {
            m_doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            m_name = name ?? string.Empty;
        }

        public TransactionStatus Start() => Start(m_name);

        public TransactionStatus Start(string name)
        {
            if (m_status == TransactionStatus.Started || m_doc.m_transaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group cannot be started now.");
            }
            m_name = name ?? string.Empty;
            m_before = m_doc.Capture();
            m_steps.Clear();
            m_doc.m_groups.Add(this);
            m_status = TransactionStatus.Started;
            return m_status;
        }

        // The transactions committed in the group become one undo step named after the group (a
        // group without a name keeps the names of its transactions).
        public TransactionStatus Assimilate()
        {
            End();
            if (m_steps.Count > 0)
            {
                List<string> names = string.IsNullOrEmpty(m_name) ? m_steps.SelectMany(s => s.Names).ToList() : new List<string> { m_name };
                m_doc.AddUndoStep(new UndoStep { Names = names, Before = m_before, After = m_doc.Capture() });
            }
            m_status = TransactionStatus.Committed;
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            End();
            HashSet<int> before = new HashSet<int>(m_doc.m_elements.Keys);
            m_doc.Restore(m_before);
            m_status = TransactionStatus.RolledBack;
            if (m_steps.Count > 0)
            {
                List<ElementId> added = m_doc.m_elements.Keys.Where(k => !before.Contains(k)).Select(k => new ElementId(k)).ToList();
                List<ElementId> deleted = before.Where(k => !m_doc.m_elements.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
                m_doc.RaiseDocumentChanged(UndoOperation.TransactionGroupRolledBack, m_steps.SelectMany(s => s.Names).ToList(),
                                           added, deleted, new List<ElementId>());
            }
            return m_status;
        }

        private void End()
        {
            if (m_status != TransactionStatus.Started || m_doc.m_groups.LastOrDefault() != this || m_doc.m_transaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group is not the innermost open one, or a transaction is still open.");
            }
            m_doc.m_groups.RemoveAt(m_doc.m_groups.Count - 1);
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started && m_doc.m_groups.LastOrDefault() == this && m_doc.m_transaction == null)
            {
                RollBack();
            }
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor m_preprocessor;

        internal FailureHandlingOptions() { }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            m_preprocessor = preprocessor;
            return this;
        }

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailuresAccessor
    {
        private readonly Document m_doc;
        private readonly string m_transactionName;
        internal bool m_rollBackRequested;

        internal FailuresAccessor(Document doc, string transactionName)
        {
            m_doc = doc;
            m_transactionName = transactionName;
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => m_doc.m_failures.ToList();

        public FailureSeverity GetSeverity()
        {
            return m_doc.m_failures.Count == 0 ? FailureSeverity.None : m_doc.m_failures.Max(f => f.GetSeverity());
        }

        public void DeleteAllWarnings()
        {
            m_doc.m_failures.RemoveAll(f => f.GetSeverity() == FailureSeverity.Warning);
        }

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!m_doc.m_failures.Contains(failure))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure is not pending in this document.", "failure");
            }
            if (failure.GetSeverity() == FailureSeverity.Error && !failure.HasResolutionOfType(failure.GetCurrentResolutionType()))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure has no resolution of the current type.");
            }
            failure.ApplyResolution(m_doc);
            m_doc.m_failures.Remove(failure);
        }

        /// <summary>
        /// Empty in this stub, so nothing is recorded; in Revit this adds the given failures to the
        /// journal.
        /// </summary>
        public void JournalFailures(IList<FailureMessageAccessor> failures)
        {
        }

        /// <summary>
        /// Always true in this stub, whereas Revit reports whether the pending transaction can in
        /// fact be rolled back at that point.
        /// </summary>
        public bool CanRollBackPendingTransaction() => true;

        public TransactionStatus RollBackPendingTransaction()
        {
            m_rollBackRequested = true;
            return TransactionStatus.RolledBack;
        }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity m_severity;
        private readonly string m_description;
        private readonly List<ElementId> m_failing;
        private readonly List<FailureResolutionType> m_resolutions;
        private FailureResolutionType m_current;

        internal FailureMessageAccessor(FailureSeverity severity, string description, IEnumerable<ElementId> failing,
                                        IEnumerable<FailureResolutionType> resolutions)
        {
            m_severity = severity;
            m_description = description;
            m_failing = failing.ToList();
            m_resolutions = resolutions.ToList();
            m_current = m_resolutions.Count > 0 ? m_resolutions[0] : FailureResolutionType.Invalid;
        }

        public FailureSeverity GetSeverity() => m_severity;

        public string GetDescriptionText() => m_description;

        public bool HasResolutionOfType(FailureResolutionType type) => m_resolutions.Contains(type);

        public FailureResolutionType GetCurrentResolutionType() => m_current;

        public void SetCurrentResolutionType(FailureResolutionType resolutionType)
        {
            if (!m_resolutions.Contains(resolutionType))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution of this type.", "resolutionType");
            }
            m_current = resolutionType;
        }

        // DeleteElements removes the failing elements after the first.
        internal void ApplyResolution(Document doc)
        {
            if (m_current == FailureResolutionType.DeleteElements && m_failing.Count > 1)
            {
                doc.Delete(m_failing.Skip(1).Where(id => doc.GetElement(id) != null).ToList());
            }
        }
    }
}
