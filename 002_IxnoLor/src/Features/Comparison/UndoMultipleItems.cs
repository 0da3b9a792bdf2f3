#pragma warning disable IDE0010 // Add missing cases to switch statement
using System;
using System.Collections.Generic;
using System.Threading;
using Lormevia.Common;

namespace IxnoLor.Features.Comparison {
    /// <summary>Collects the undo items of one action and tracks all affected cells and worksheets, to restore them together.</summary>
    /// <remarks>Use this for actions that can potentially affect the entire model and could potentially break if only a single item is restored.</remarks>
    internal class UndoMultipleItems : UndoAction {

        private readonly StateFlags? _flags;
        private readonly string _progressMessage;
        private readonly List<UndoSingleItem> _items = new List<UndoSingleItem>();

        /// <summary>Creates an empty undo action that restores its items together when run.</summary>
        public UndoMultipleItems(string progressMessage = null, StateFlags? flags = null) {
            // A null message falls back to the default text.
            _progressMessage = progressMessage ?? "Restoring cells...";
            _flags = flags;
            // Items are prepared when the action is pushed, so only items added before the push
            // are prepared here.
            OnPushed += () => {
                foreach (var item in _items) {
                    item.PrepareToRun();
                }
            };
        }

        /// <summary>
        /// Adds an item to the list of undo actions.
        /// </summary>
        public void AddItem(UndoSingleItem item) {
            _items.Add(item);
        }

        /// <summary>True if InvalidateModel was called for this instance.</summary>
        public bool ModelInvalidated { get; private set; }

        /// <summary>Invalidates the model handle, e.g. if we have manually modified a model.</summary>
        public void InvalidateModel() {
            foreach (var item in _items) {
                item.InvalidateModel();
            }
            // The flag is set even when there are no items.
            ModelInvalidated = true;
        }

        /// <summary>Executes the collected actions.</summary>
        public override void Run() {
            // All items are restored in one batch that shares a dirty set and a cancellation
            // token.
            Model.UpdateMultipleItems(_progressMessage, _items, (UndoSingleItem item, HashSet<TreeItem> dirty, ref UndoSingleItem undo, CancellationToken ct) => {
                item.Run(dirty, ct);
            }, stateFlags: _flags);
            // Emptying the list makes CanRun false, so a successful Run cannot repeat. If
            // UpdateMultipleItems throws, the items stay and the action can run again.
            _items.Clear();
        }

        /// <summary>Returns true if we have items to undo</summary>
        public override bool CanRun => _items.Count > 0;

        public int Count => _items.Count;
    }
}
