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

/// <summary>
/// What a tree node selects in Excel: a range, a sheet or a workbook, or null.
/// </summary>
public interface ISelectable
{
    object? ExcelLocation { get; }
}

/// <summary>
/// A selection of cells, with the other sheets of a grouped selection.
/// </summary>
public interface ISelectableCells
{
    Excel.Range? Selection { get; }
    IReadOnlyList<object> ExtraSelectedSheets { get; }
}

/// <summary>
/// An event switch and nothing else; events are on until turned off.
/// </summary>
public class SimpleEventController : IEventController
{
    public bool EventsEnabled { get; set; } = true;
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
