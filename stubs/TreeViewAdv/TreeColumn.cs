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

    /// <summary>Columns and NodeControls of a tree: tells each item its tree and updates the tree on change.</summary>
    internal sealed class OwnedCollection<T> : Collection<T> where T : class
    {
        private readonly Action<T, bool> _attach;
        private readonly Action _changed;

        internal OwnedCollection(Action<T, bool> attach, Action changed)
        {
            _attach = attach;
            _changed = changed;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item ?? throw new ArgumentNullException(nameof(item)));
            _attach(item, true);
            _changed();
        }

        protected override void SetItem(int index, T item)
        {
            _attach(this[index], false);
            base.SetItem(index, item ?? throw new ArgumentNullException(nameof(item)));
            _attach(item, true);
            _changed();
        }

        protected override void RemoveItem(int index)
        {
            _attach(this[index], false);
            base.RemoveItem(index);
            _changed();
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                _attach(item, false);
            base.ClearItems();
            _changed();
        }
    }
}
