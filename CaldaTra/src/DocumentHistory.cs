using System;
using System.Collections.Generic;

namespace CaldaTra
{
    /// <summary>
    /// The states of a document, from the one it was opened with to the latest edit. Undo and redo
    /// move between them; Reset adds a state that holds the opening data again, so it can be
    /// undone. Every state has its own id.
    /// </summary>
    public class DocumentHistory<T> : INativeXfaHistory
    {
        public class State
        {
            public State(int id, T dataSpecific)
            {
                Id = id;
                DataSpecific = dataSpecific;
            }

            public int Id { get; }
            public T DataSpecific { get; }
        }

        private readonly IDocumentWithHistory<T> document;
        private readonly List<State> states = new List<State>();
        private readonly PendingUpdate pendingUpdate = new PendingUpdate();
        private int current;
        private int nextId;

        public event EventHandler<DocumentHistoryChangedEventArgs<T>> DocumentHistoryChanged;

        public DocumentHistory(IDocumentWithHistory<T> document, T initialState)
        {
            this.document = document;
            states.Add(new State(nextId++, initialState));
        }

        public State CurrentState => states[current];

        public PendingUpdate PendingUpdate() => pendingUpdate;

        /// <summary>
        /// Records the document's data as the newest state; states that could have been redone
        /// are dropped.
        /// </summary>
        public void OnDocumentChanged()
        {
            Push(document.GetData());
            Raise(DocumentHistoryAction.Update);
        }

        public bool Undo() => Move(-1, DocumentHistoryAction.Undo);

        public bool Redo() => Move(1, DocumentHistoryAction.Redo);

        public void Reset()
        {
            pendingUpdate.FinishUpdate();
            Push(states[0].DataSpecific);
            Raise(DocumentHistoryAction.Reset);
        }

        /// <summary>
        /// Forgets every state but the current one.
        /// </summary>
        public void Clear()
        {
            var state = CurrentState;
            states.Clear();
            states.Add(state);
            current = 0;
        }

        public bool CanUndo() => current > 0;

        public bool CanRedo() => current < states.Count - 1;

        public int GetStateId() => CurrentState.Id;

        public bool HasPendingUpdate() => pendingUpdate.HasPendingUpdate;

        /// <summary>
        /// A held edit is applied first, so that it is part of what is undone or redone.
        /// </summary>
        private bool Move(int step, DocumentHistoryAction action)
        {
            pendingUpdate.FinishUpdate();
            if (step < 0 ? !CanUndo() : !CanRedo())
            {
                return false;
            }
            current += step;
            Raise(action);
            return true;
        }

        private void Push(T data)
        {
            states.RemoveRange(current + 1, states.Count - current - 1);
            states.Add(new State(nextId++, data));
            current = states.Count - 1;
        }

        private void Raise(DocumentHistoryAction action)
            => DocumentHistoryChanged?.Invoke(this, new DocumentHistoryChangedEventArgs<T>(action, CurrentState));
    }

    /// <summary>
    /// Holds the edit that the user is still typing. The next edit of another field, a final edit
    /// of the same field, or FinishUpdate ends it: a newer edit of the same field replaces it, and
    /// in every other case it is handed on, no longer pending, through PendingUpdateFinished.
    /// </summary>
    public class PendingUpdate
    {
        private XfaWidgetProperty? pending;

        public event EventHandler<PendingUpdateFinishedEventArgs> PendingUpdateFinished;

        public bool HasPendingUpdate => pending.HasValue;

        public void OnNewUpdate(XfaWidgetProperty property)
        {
            if (pending.HasValue && pending.Value.Name != property.Name)
            {
                FinishUpdate();
            }
            pending = property.IsPending ? property : null;
        }

        /// <summary>
        /// The held edit is cleared before it is handed on, so a handler may start a new one.
        /// </summary>
        public void FinishUpdate()
        {
            if (!pending.HasValue)
            {
                return;
            }
            var property = pending.Value;
            property.IsPending = false;
            pending = null;
            PendingUpdateFinished?.Invoke(this, new PendingUpdateFinishedEventArgs(property));
        }
    }
}
