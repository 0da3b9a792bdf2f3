using System.Collections.Generic;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common;

public interface IUndoNotificationHandler
{
    void OnUndo(UndoAction action);
}

public interface IMatchString
{
    int Length { get; }
    bool ElementsMatch(int index, IMatchString other, int indexInOther);
}

public interface IIndexedItem
{
    int Index { get; }
}

public interface IEventController
{
    bool EventsEnabled { get; set; }
}

public interface IHidable
{
    bool IsHidden { get; }
}

/// <summary>
/// A tree node is both a child with a parent and a holder of children of the same type.
/// </summary>
public interface ITreeItem<out T> : IChildItem<T> where T : class, ITreeItem<T>
{
    IReadOnlyList<T> Children { get; }
}

/// <summary>
/// The self referencing constraint ensures Parent has the node's own type.
/// </summary>
public interface IChildItem<out T> where T : class, IChildItem<T>
{
    T Parent { get; }
}

public interface ITreeModel<out T>
{
    T Root { get; }
}

public interface IProgressFormFactory<TInfo>
{
    ProgressForm<TInfo> CreateForm();
}

public interface IRepeatAction
{
    void Run(UndoStack stack);
    string Name { get; }
}
