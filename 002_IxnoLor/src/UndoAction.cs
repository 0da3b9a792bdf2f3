/*
 * Undo and repeat entries. The abstract UndoAction holds a name, a CanRun flag that starts true
 * and a weakly held tag. SimpleUndoAction and SimpleRepeatAction each run a delegate when invoked.
 */
using System;

namespace IxnoLor
{
    // Represents an undo action.
    abstract class UndoAction
    {
        /// <summary>
        /// Held weakly so the tagged object can still be garbage-collected. After that, Tag returns
        /// null.
        /// </summary>
        private WeakReference _tag;
        public virtual bool CanRun
        {
            get;
            set;
        } = true;// Indicates if this undo is still valid and can be reverted.
        public string Name
        {
            get;
            set;
        }
        public object Tag
        {
            get { return _tag?.Target; }
            // Assigning null clears the reference instead of wrapping null.
            set { _tag = value != null ? new WeakReference(value) : null; }
        }
        public abstract void Run();
    }
    class SimpleUndoAction : UndoAction
    {
        public Action Action
        {
            get;
            set;
        }
        public override void Run()
        {
            // A null Action makes Run do nothing.
            Action?.Invoke();
        }
    }
    class SimpleRepeatAction : IRepeatAction
    {
        public Action<UndoHolder> Run
        {
            get;
            set;
        }

        /// <summary>
        /// The explicit interface method forwards to the delegate property of the same name. A null
        /// delegate makes it do nothing.
        /// </summary>
        void IRepeatAction.Run(UndoHolder holder)
        {
            Run?.Invoke(holder);
        }

        public string Name
        {
            get;
            set;
        }
    }
}
