using System;

namespace IxnoLor
{
    /// <summary>
    /// A class to hold the undo actions
    /// </summary>
    internal class UndoHolder
    {
        /// <summary>
        /// The holder of an undo action and a chain of undo actions
        /// </summary>
        private class UndoBox
        {
            /// <summary>
            /// The UndoAction object
            /// </summary>
            public UndoAction Undo { get; }

            /// <summary>
            /// The previous UndoAction chain object
            /// </summary>
            public UndoBox Previous { get; }

            /// <summary>
            /// The UndoHolder object that created this
            /// </summary>
            public UndoHolder Owner => _owner.Target as UndoHolder;

            /// <summary>
            /// A reference to the creator of this box
            /// </summary>
            private readonly WeakReference _owner;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="owner">The UndoHolder that created this.</param>
            /// <param name="undo">The UndoAction object</param>
            /// <param name="previous">The previous UndoBox in the chain</param>
            public UndoBox(UndoHolder owner, UndoAction undo, UndoBox previous)
            {
                // Held weakly so a box handed to another holder through TakeHold does not keep its
                // creator alive; Owner is null once the creator is collected.
                _owner = new WeakReference(owner);
                Undo = undo;
                Previous = previous;
            }
        }

        /// <summary>
        /// The current holder of the undo action and chain
        /// </summary>
        private UndoBox _box;

        /// <summary>
        /// The current RepeatAction
        /// </summary>
        private IRepeatAction _repeatAction;

        /// <summary>
        /// When set to a runnable undo action, it will be stored in this holder
        /// </summary>
        public UndoAction Undo { set {
                if (value != null && value.CanRun)
                {
                    // Without chaining the previous box is dropped, so only the latest undo
                    // remains; storing an undo also clears the repeat action.
                    _box = new UndoBox(this, value, SupportsChaining ? _box : null);
                    _repeatAction = null;
                    try
                    {
                        // Exceptions from handlers are swallowed, so the undo stays stored even
                        // when a handler fails.
                        OnUndoSet?.Invoke(this, value);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// When set to a non-null value, an repeat action will be stored in this holder
        /// </summary>
        public IRepeatAction Repeat
        {
            set
            {
                // A null value is ignored and the current repeat action is kept.
                if (value != null)
                {
                    _repeatAction = value;
                    OnRepeatSet?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Undo method
        /// </summary>
        public void RunUndo()
        {
            var box = _box;
            // A non-runnable top box blocks the whole chain; earlier boxes are not reached.
            if (box == null || !box.Undo.CanRun)
                return;

            try
            {
                box.Undo.Run();
            }
            catch (Exception ex)
            {
                // The box is popped only after Run succeeds, so a failed undo stays in place.
                throw new Common.MessageException(Common.ErrorHandler.JoinErrorMessages("Unable to restore cells.", ex.Message));
            }
            // OnUndo is raised on the holder that created the box, falling back to this holder if
            // the creator was collected.
            var owner = box.Owner ?? this;
            owner.InvokeOnUndo(box.Undo);
            owner._box = owner.SupportsChaining ? box.Previous : null;
            // Both the creator and this holder step back, so holders sharing the chain through
            // TakeHold stay in step.
            _box = SupportsChaining ? box.Previous : null;
        }

        /// <summary>
        /// Repeat method
        /// </summary>
        public void RunRepeat()
        {
            var action = _repeatAction;
            if (action == null)
                return;
            action.Run(this);
            // Run receives this holder and may store an undo, which clears the repeat action, so
            // it is put back afterwards.
            _repeatAction = action;
        }

        /// <summary>
        /// Raises the undo event
        /// </summary>
        /// <param name="undo">The UndoAction requested to be performed</param>
        private void InvokeOnUndo(UndoAction undo)
        {
            OnUndo?.Invoke(this, undo);
        }

        /// <summary>
        /// Clears any undo state
        /// </summary>
        public void Clear()
        {
            // Only the undo chain is cleared; the repeat action is kept.
            _box = null;
        }

        /// <summary>
        /// Takes the runnable undo and the repeat from another holder
        /// </summary>
        /// <param name="prevHolder">The holder with the original state</param>
        public void TakeHold(UndoHolder prevHolder)
        {
            var prevBox = prevHolder._box;
            if (prevBox != null && prevBox.Undo.CanRun) 
            {
                // The same box is shared, not copied, so both holders point at one chain.
                _box = prevBox;
                _repeatAction = null;
                OnUndoSet?.Invoke(prevHolder, prevBox.Undo);
            }
            // Going through the setter ignores a null repeat action and raises OnRepeatSet.
            Repeat = prevHolder._repeatAction;
        }

        /// <summary>
        /// Whether the undo needs to remember the previous undo events or only the last undo event
        /// </summary>
        public bool SupportsChaining { get; set; }

        /// <summary>
        /// An event for when the undo action is being run
        /// </summary>
        public event UndoHandler OnUndo;

        /// <summary>
        /// An event for when the undo action is to be set
        /// </summary>
        public event UndoHandler OnUndoSet;

        /// <summary>
        /// An event for when the repeat action is to be set
        /// </summary>
        public event RepeatHandler OnRepeatSet;

        /// <summary>
        /// A delegate for the undo events
        /// </summary>
        /// <param name="holder">The object that invoked this event</param>
        /// <param name="action">The UndoAction</param>
        public delegate void UndoHandler(UndoHolder holder, UndoAction action);

        /// <summary>
        /// A delegate for the repeat events
        /// </summary>
        /// <param name="holder">The object that invoked this event</param>
        /// <param name="action">The IRepeatAction</param>
        public delegate void RepeatHandler(UndoHolder holder, IRepeatAction action);
    }
}
