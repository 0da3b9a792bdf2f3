/*
 * An undo step that deletes a copied sheet if it is still reachable, then clears that side of its
 * sheet item.
 */
using System.Collections.Generic;
using System.Threading;

namespace IxnoLor.Features.Comparison
{
    class UndoCopySheet : UndoSingleItem
    {
        readonly Lormevia.Common.Side _side;
        /// <summary>
        /// A weak reference, so the undo record does not keep the sheet alive; Target becomes null
        /// once it is collected.
        /// </summary>
        System.WeakReference _sheet;
        public UndoCopySheet(SheetItem item, Lormevia.Common.Side side, object sheet) : base(item)
        {
            _side = side;
            _sheet = new System.WeakReference(sheet);
        }

        public override void Run(HashSet<TreeItem> dirty, CancellationToken ct)
        {
            dynamic sheet = _sheet.Target;
            sheet?.Delete();
            var item = Item as SheetItem;
            item?.UpdateSheet(_side, null);
        }
    }
}
