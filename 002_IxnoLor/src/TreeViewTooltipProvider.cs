/*
 * Supplies tree-node tooltips by forwarding each request to a function given at construction.
 */
using System;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor
{
    internal class TreeViewToolTipProvider : IToolTipProvider
    {
        private readonly Func<TreeNodeAdv, string> _getToolTip;

        public TreeViewToolTipProvider(Func<TreeNodeAdv, string> getToolTip)
        {
            _getToolTip = getToolTip;
        }

        /// <summary>
        /// The node control argument is ignored; the text depends on the node alone.
        /// </summary>
        public string GetToolTip(TreeNodeAdv node, NodeControl control) => _getToolTip(node);
    }
}
