/*
 * Adapters that let a delegate act as an undo step (SimpleUndoAction) or as a named repeat action
 * (SimpleRepeatAction).
 */
using System;

namespace Lormevia.Common
{
    public class SimpleUndoAction : UndoAction
    {
        private readonly Action _action;

        public SimpleUndoAction(Action action)
        {
            _action = action;
        }

        public override void Run()
        {
            _action();
        }
    }

    public class SimpleRepeatAction : IRepeatAction
    {
        public Action<UndoStack> Run { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The explicit interface method forwards to the Run delegate, and does nothing while the
        /// delegate is null.
        /// </summary>
        void IRepeatAction.Run(UndoStack stack)
        {
            Run?.Invoke(stack);
        }
    }
}
