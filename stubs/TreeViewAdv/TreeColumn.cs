// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Aga.Controls.Tree
{
    /// <summary>A column of a TreeViewAdv with UseColumns set; node controls name it as ParentColumn.</summary>
    public class TreeColumn
    {
        private int _width = 50;
        private int _minColumnWidth;
        private string _header = "";
        private HorizontalAlignment _textAlign = HorizontalAlignment.Left;

        internal TreeViewAdv Owner;

        public string Header
        {
            get => _header;
            set { _header = value ?? ""; Owner?.FullUpdate(); }
        }

        public string TooltipText { get; set; }

        /// <summary>Kept for the callers; the stand-in draws no sort mark.</summary>
        public SortOrder SortOrder { get; set; }

        public int MinColumnWidth
        {
            get => _minColumnWidth;
            set { _minColumnWidth = Math.Max(0, value); Width = _width; }
        }

        /// <summary>Never less than MinColumnWidth.</summary>
        public int Width
        {
            get => _width;
            set
            {
                value = Math.Max(value, _minColumnWidth);
                if (value == _width)
                    return;
                _width = value;
                Owner?.FullUpdate();
            }
        }

        /// <summary>Alignment of the header text; node controls have their own TextAlign.</summary>
        public HorizontalAlignment TextAlign
        {
            get => _textAlign;
            set { _textAlign = value; Owner?.FullUpdate(); }
        }

        /// <summary>Position in the owner's Columns, or -1 when the column is in none.</summary>
        public int Index => Owner?.Columns.IndexOf(this) ?? -1;

        public override string ToString() => Header;
    }

    public sealed class TreeColumnCollection : Collection<TreeColumn>
    {
        private readonly TreeViewAdv _owner;

        internal TreeColumnCollection(TreeViewAdv owner) => _owner = owner;

        protected override void InsertItem(int index, TreeColumn item)
        {
            base.InsertItem(index, item ?? throw new ArgumentNullException(nameof(item)));
            item.Owner = _owner;
            _owner.FullUpdate();
        }

        protected override void SetItem(int index, TreeColumn item)
        {
            this[index].Owner = null;
            base.SetItem(index, item ?? throw new ArgumentNullException(nameof(item)));
            item.Owner = _owner;
            _owner.FullUpdate();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            _owner.FullUpdate();
        }

        protected override void ClearItems()
        {
            foreach (var column in this)
                column.Owner = null;
            base.ClearItems();
            _owner.FullUpdate();
        }
    }
}
