/*
 * Non-recursive depth-first walks over trees whose nodes expose Children lists and Parent links,
 * plus upward walks along Parent. DeepList and VerticalSearch track their position with a stack of
 * sibling indexes and return to the parent by following Parent. That means each child's Parent
 * must point to the node whose Children list holds it. ThisAndUp and GetRoot climb Parent links
 * until they reach null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lormevia.Common;

namespace IxnoLor
{
    static class TreeHelpers
    {
        /// <summary>
        /// Emits each node before its children by default, or after them when bottomUp is set.
        /// reverseOrder walks each Children list from last to first. A node for which
        /// ignoreChildren returns true is still yielded, but its subtree is skipped.
        /// </summary>
        public static IEnumerable<T> DeepList<T>(this T root, bool includeRoot = true, bool bottomUp = false, bool reverseOrder = false, Func<T, bool> ignoreChildren = null) where T : class, ITreeItem<T>
        {
            if (includeRoot && !bottomUp)
                yield return root;
            Stack<int> stack = new Stack<int>();
            T item = root;

            int step = reverseOrder ? -1 : 1;
            int i = reverseOrder ? item.Children.Count - 1 : 0;
            while (true)
            {
                while (i >= 0 && i < item.Children.Count)
                {
                    var child = item.Children[i];
                    // i is advanced before descending, so the pushed value is already the index of
                    // the next sibling to visit on return.
                    i += step;
                    if (child.Children.Count > 0 && (ignoreChildren == null || !ignoreChildren(child)))
                    {
                        // Nodes without children are yielded in the else branch, at the same point
                        // in both orders.
                        if (!bottomUp)
                            yield return child;
                        stack.Push(i);
                        i = reverseOrder ? child.Children.Count - 1 : 0;
                        item = child;
                    }
                    else
                        yield return child;
                }
                if (stack.Count == 0)
                    break;
                else
                {
                    i = stack.Pop();
                    // The stack only holds entries pushed below root, so this climb never goes
                    // above the root.
                    item = item.Parent;
                    if (bottomUp)
                        yield return item.Children[i - step];
                }
            }
            if (includeRoot && bottomUp)
                yield return root;
        }

        /// <summary>
        /// Yields each node that findWhat accepts, in depth-first order, without searching below a
        /// match; when root matches, only root is returned.
        /// </summary>
        public static IEnumerable<T> VerticalSearch<T>(this T root, Func<T, bool> findWhat, Func<T, bool> ignoreChildren = null) where T : class, ITreeItem<T>
        {
            if (findWhat.Invoke(root))
            {
                yield return root;
                yield break;
            }
            Stack<int> stack = null;
            T item = root;
            int i = 0;
            while (true)
            {
                while (i < item.Children.Count)
                {
                    var child = item.Children[i++];
                    if (findWhat.Invoke(child))
                        yield return child;
                    else if (child.Children.Count > 0 && (ignoreChildren == null || !ignoreChildren(child)))
                    {
                        // The stack is created only on the first descent, so a search that never
                        // goes deeper than one level allocates none.
                        if (stack == null)
                            stack = new Stack<int>();
                        stack.Push(i);
                        i = 0;
                        item = child;
                    }
                }
                if (stack == null || stack.Count == 0)
                    break;
                else
                {
                    i = stack.Pop();
                    item = item.Parent;
                }
            }
        }


        public static IEnumerable<T> ThisAndUp<T>(this T start) where T : class, IChildItem<T>
        {
            while (start != null)
            {
                yield return start;
                start = start.Parent;
            }
        }

        /// <summary>
        /// Gives the top ancestor, which is item itself when its Parent is null; a null item makes
        /// Last throw, because the sequence is empty.
        /// </summary>
        public static T GetRoot<T>(this T item) where T : class, IChildItem<T>
        {
            return item.ThisAndUp().Last();
        }
    }
}
