/*
 * Base class for one undoable step: a subclass supplies Run, and RollBack runs it at most once and
 * then disposes the action. The tag and the notification handler are held through WeakReference,
 * so the action does not keep them alive, and their getters return null once the target has been
 * collected.
 */
using System;
using System.Reflection;
using log4net;

namespace Lormevia.Common
{
    public abstract class UndoAction : IDisposable
    {
        private WeakReference _weakTag;
        private WeakReference _handler;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        public abstract void Run();

        public virtual bool IncludesFormulaChanges { get; set; } = false;

        public bool IsDisposed { get; private set; } = false;

        public virtual void Dispose()
        {
            IsDisposed = true;
        }

        public object WeakTag
        {
            get { return _weakTag?.Target; }
            set { _weakTag = value != null ? new WeakReference(value) : null; }
        }

        public IUndoNotificationHandler NotificationHandler
        {
            get { return _handler?.Target as IUndoNotificationHandler; }
            set { _handler = value != null ? new WeakReference(value) : null; }
        }

        public Action OnPushed { get; protected set; }

        /// <summary>
        /// Undo action for the Undo History panel. "Edit cells", etc.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Whether or not the action runs, CanRun ends up false and Dispose is called, so one
        /// action can only be rolled back once. A queue is rolled back child by child, so each
        /// child's own CanRun is checked and each child is disposed. If a child throws, the
        /// exception is logged rather than rethrown, and the virtual Dispose of the queue disposes
        /// the children still left in it.
        /// </summary>
        public void RollBack()
        {
            if (CanRun)
            {
                try
                {
                    switch (this)
                    {
                        case UndoActionQueue queue:
                        {
                            while (queue.Count > 0)
                            {
                                var item = queue.Dequeue();
                                item.RollBack();
                            }

                            break;
                        }
                        default:
                            Run();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to roll back changes '" + Name + "'", ex);
                }
            }

            CanRun = false;
            Dispose();
        }

        /// <summary>
        /// The same flag is checked by RollBack, by UndoStack.Push and by UndoActionQueue.Run.
        /// </summary>
        public virtual bool CanRun { get; set; } = true;
    }
}
