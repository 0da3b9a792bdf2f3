/*
 * A composite undo action that holds child actions in FIFO order and runs them as one step.
 * Enqueue (also reached through Add and the params constructor) flattens nested queues, so the
 * inner queue only ever receives actions that are not UndoActionQueue. UndoHolder is a settable
 * box for a single action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common
{
    public class UndoHolder
    {
        public UndoAction Action { get; set; }
    }

    public class UndoActionQueue : UndoAction, IReadOnlyCollection<UndoAction>
    {
        private readonly Queue<UndoAction> _queue = new Queue<UndoAction>();

        public UndoActionQueue()
        {
        }

        /// <summary>
        /// The value is derived from the children and is true if any child reports formula changes;
        /// an empty queue gives false.
        /// </summary>
        public override bool IncludesFormulaChanges
        {
            get => _queue.Any(a => a.IncludesFormulaChanges);
        }

        public UndoActionQueue(params UndoAction[] actions)
        {
            foreach (var item in actions)
                Enqueue(item);
        }

        public void Enqueue(UndoAction action)
        {
            // The other queue's children are copied, not moved: both queues then refer to the same
            // objects, and disposing either one disposes those children.
            if (action is UndoActionQueue queue)
            {
                foreach (var item in queue._queue)
                    Enqueue(item);
            }
            else
                _queue.Enqueue(action);
        }

        /// <summary>
        /// Enqueue, under the name a collection initializer calls.
        /// </summary>
        public void Add(UndoAction action) => Enqueue(action);

        public UndoAction Dequeue()
        {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Every child is dequeued and disposed, including those skipped because CanRun is false.
        /// The notification goes to the child's own handler, or else to the queue's handler. If a
        /// child throws, it stays at the head of the queue undisposed.
        /// </summary>
        public override void Run()
        {
            while (_queue.Count > 0)
            {
                UndoAction item = _queue.Peek();
                if (item.CanRun)
                {
                    item.Run();
                    if (item.NotificationHandler != null)
                        item.NotificationHandler.OnUndo(item);
                    else
                        NotificationHandler?.OnUndo(item);
                }

                _queue.Dequeue().Dispose();
            }
        }

        /// <summary>
        /// Remaining children are disposed first, then the queue marks itself disposed.
        /// </summary>
        public override void Dispose()
        {
            while (_queue.Count > 0)
                _queue.Dequeue().Dispose();
            base.Dispose();
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        public IEnumerator<UndoAction> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
