/*
 * A tree node that holds one sheet object per side and builds its label and difference count from
 * the two sheet names; replacing one side recounts and passes the change up to the parent.
 */
using Lormevia.Common;
using System;

namespace IxnoLor.Features.Comparison
{
    class SheetItem : TreeItem
    {
        Sided<object> _sheet;
        public override Sided<object> ExcelSheetOrBook => _sheet;

        public override string DisplayCount => DiffCount == 1 ? "" : DiffCountString(DiffCount);

        public SheetItem(TreeItem parent, int index, Sided<object> sheet) : base(parent, index)
        {
            Title = parent.Title;
            _sheet = sheet;
            UpdateLabels();
        }

        public void UpdateSheet(Side s, object sheet)
        {
            _sheet[s] = sheet;
            var oldDiff = DiffCount;
            UpdateLabels();
            // Adding only the delta (a count going from 0 to 1 adds one) keeps the parent's total
            // in step without a recount.
            Parent.DiffCount += DiffCount - oldDiff;
        }

        public override void UpdateLabels()
        {
            var t = _sheet.Select<string>((dynamic s) => s == null ? null
                : !ExcelSheet.IsValidSheet(s) ? "<missing sheet>"
                : (string)s.Name);
            if (t.Left == t.Right)
            {
                Label = t.Left ?? "";
                DiffCount = 0;
            }
            else
            {
                // If only one side has a name, the label is that name alone.
                Label = t.Left == null || t.Right == null ? t.Left ?? t.Right : $"{t.Left} vs. {t.Right}";
                DiffCount = 1;
            }
        }

    }
}
