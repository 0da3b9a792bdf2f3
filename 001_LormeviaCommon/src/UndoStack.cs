/*
 * Undo history kept as a LIFO of UndoAction, optionally chained to a previous stack that RunUndo
 * falls back to once this one is empty. Push filters incoming actions and raises events.
 * CombineLastActions and MoveAllInto merge entries into one UndoActionQueue, and a single-item
 * stack keeps only the newest action. The _running flag makes Push, Clear, MoveAllInto and a
 * nested RunUndo return early while an undo executes, so actions produced by the undo itself are
 * not recorded. A repeat action is stored next to the history and is dropped by each push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Lormevia.Common
{
    public class UndoStack
    {
        private readonly Stack<UndoAction> _actions;
        private IRepeatAction _repeatAction;
        private readonly bool _singleItem;
        private bool _running;
        private UndoStack _previous;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        public UndoStack(UndoStack previous, bool singleItem = false)
        {
            _actions = new Stack<UndoAction>();
            _singleItem = singleItem;
            _previous = previous;
        }

        public event Action<UndoAction> OnUndoPushed;
        public event Action<IRepeatAction> OnRepeatSet;

        public int Count => _actions.Count;

        /// <summary>
        /// Null, non-runnable and disposed actions are ignored, as are pushes made during an undo.
        /// A single-item stack clears first, which disposes the earlier actions and drops the
        /// previous stack. Pushing drops the repeat action without raising OnRepeatSet. Exceptions
        /// from the callbacks are swallowed, and the action stays on the stack.
        /// </summary>
        public void Push(UndoAction action)
        {
            if (action == null || !action.CanRun || action.IsDisposed || _running)
                return;
            if (_singleItem)
                Clear();
            _actions.Push(action);
            _repeatAction = null;
            try
            {
                action.OnPushed?.Invoke();
                OnUndoPushed?.Invoke(action);
            }
            catch
            {}
        }

        /// <summary>
        /// Popping newest first keeps undo order inside the queue. Example: with A, B, C pushed in
        /// that order and number 2, the queue holds [C, B] on top of A, and undo runs C and then B.
        /// A number above Count is clamped, and below 2 nothing changes.
        /// </summary>
        public void CombineLastActions(int number)
        {
            number = Math.Min(number, _actions.Count);
            if (number < 2)
                return;
            var queue = new UndoActionQueue();
            for (int i = 0; i < number; i++)
                queue.Enqueue(_actions.Pop());
            _actions.Push(queue);
        }

        public IRepeatAction Repeat
        {
            set
            {
                _repeatAction = value;
                OnRepeatSet?.Invoke(value);
            }
        }

        /// <summary>
        /// The repeat action is restored after it runs because the repeat may call Push, which
        /// would otherwise clear it.
        /// </summary>
        public void RunRepeat()
        {
            var repeat = _repeatAction;
            repeat?.Run(this);
            _repeatAction = repeat;
        }


        /// <summary>
        /// The action leaves the stack only after Run succeeds. If Run throws, _running is still
        /// true, so the filter wraps the error and finally just resets the flag; the action stays
        /// on top, undisposed, for another try. On success the flag is cleared before the
        /// notification, and finally disposes the popped action even if OnUndo throws; that
        /// exception is not wrapped. Only the action's own handler is notified.
        /// </summary>
        public void RunUndo()
        {
            if (_running)
                return;
            if (_actions.Count > 0)
            {
                var undoItem = _actions.Peek();
                _running = true;
                try
                {
                    undoItem.Run();
                    _running = false;
                    _actions.Pop();
                    undoItem.NotificationHandler?.OnUndo(undoItem);
                }
                catch (Exception ex) when (_running)
                {
                    throw new MessageException(ErrorHandler.JoinErrorMessages("Unable to restore cells.", ex.Message));
                }
                finally
                {
                    if (_running)
                        _running = false;
                    else
                        undoItem.Dispose();
                }
            }
            else
                _previous?.RunUndo();
        }

        /// <summary>
        /// Nothing happens during an undo. A failed dispose is logged and the loop goes on with the
        /// remaining actions.
        /// </summary>
        public void Clear()
        {
            if (_running)
                return;
            // the Dispose() is to clear references to Excel objects, so they can be correctly collected,
            // without this the Excel process often remains running
            _previous = null;
            while (_actions.Count > 0)
            {
                var item = _actions.Pop();
                try
                {
                    item.Dispose();
                }
                catch (Exception ex)
                {
                    log.Error("Failed to dispose undo action " + item.Name, ex);
                }
            }
        }

        /// <summary>
        /// Each stack in the chain is emptied newest first and then unlinked, so the queue runs
        /// this stack top to bottom and then each previous stack the same way, newest to oldest
        /// overall. A single action is pushed unwrapped, and an empty chain pushes nothing. The
        /// repeat action is set after the push because Push clears it; this stack keeps its own
        /// copy.
        /// </summary>
        public void MoveAllInto(UndoStack destination)
        {
            if (_running)
                return;
            var queue = new UndoActionQueue { Name = "multiple changes" };
            UndoStack stack = this;
            do
            {
                while (stack._actions.Count > 0)
                    queue.Enqueue(stack._actions.Pop());
                var next = stack._previous;
                stack._previous = null;
                stack = next;
            } while (stack != null);
            if (queue.Count > 1)
                destination.Push(queue);
            else if (queue.Count == 1)
                destination.Push(queue.Dequeue());
            if (_repeatAction != null)
                destination.Repeat = _repeatAction;
        }

        /// <summary>
        /// Stack enumeration starts at the top, so the actions come newest first, with any queues
        /// expanded into their children in place.
        /// </summary>
        public IEnumerable<UndoAction> AllActions()
        {
            return FlattenQueues(_actions);
        }

        private static IEnumerable<UndoAction> FlattenQueues(IEnumerable<UndoAction> actions)
        {
            foreach (var action in actions)
            {
                if (action is UndoActionQueue queue)
                {
                    foreach (var item in FlattenQueues(queue))
                        yield return item;
                }
                else
                    yield return action;
            }
        }
    }
}
