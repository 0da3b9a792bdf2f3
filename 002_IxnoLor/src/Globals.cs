/*
 * Shared contracts and flag enums: sheet and parsing contexts, tree, hiding and selection
 * contracts, repeatable actions, Excel state flags, cell content options, border edges, and the
 * property and store interfaces of PropStore. An IProperty reads a value from an object and writes
 * it onto another. An ISplittableProp can also break an object into parts when no single value
 * fits the whole. An IStore holds a captured object and replays it onto a target, with optional
 * cancellation and progress reporting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    #region Interfaces / IParsingContext.cs

    internal interface ISheetContext
    {
        string BookName { get; }
        string SheetName { get; }
        Workbook Book { get; }
        Worksheet Sheet { get; }
        System.Drawing.Size SheetSize { get; }
        System.Drawing.Rectangle UsedRectangle { get; }
    }

    /// <summary>
    /// Adds lookups to the sheet context: books and sheets by name, defined names for a reference,
    /// and the sheet of a table.
    /// </summary>
    internal interface IParsingContext : ISheetContext
    {
        Workbook GetBook(string book);
        Worksheet GetSheet(string book, string sheet);
        string GetDefinedName(in ExcelReference r);
        string GetTableSheet(ExcelReference r);
    }

    #endregion

    #region Interfaces / IHidable.cs

    internal interface IHidable
    {
        bool IsHidden { get; }
    }

    #endregion

    #region Interfaces / ISelectableTreeModel.cs

    internal interface ISelectableTreeModel
    {
        XlReferenceStyle ReferenceStyle { get; set; }
        bool OnlyRangesAreSelectable { get; set; }
    }

    #endregion

    #region Interfaces / ITree.cs

    /// <summary>
    /// The out modifier makes T covariant. The self-referencing constraint makes Parent return the
    /// same node type as the item itself.
    /// </summary>
    internal interface IRootedItem<out T> where T : class, IRootedItem<T>
    {
        T Parent { get; }
    }

    internal interface ITreeItem<out T> : IRootedItem<T> where T : class, ITreeItem<T>
    {
        IReadOnlyList<T> Children { get; }
    }

    #endregion

    #region Interfaces / IRepeatAction.cs

    internal interface IRepeatAction
    {
        void Run(UndoHolder holder);
        string Name { get; }
    }

    #endregion
    
    #region Enums / Globals.cs

    internal enum SplitMode { LongerSide, Horizontally, Vertically }

    /// <summary>
    /// Each member from NoScreenUpdating to NoAlerts is its own bit, so callers can OR them
    /// together.
    /// </summary>
    [Flags]
    internal enum StateFlags
    {
        NoScreenUpdating = 1 << 0,
        NoEvents = 1 << 1,
        WaitCursor = 1 << 2,
        ManualCalculation = 1 << 3,
        RememberSelection = 1 << 4,
        NoTransitionNavigKeys = 1 << 5,
        ExcelToForgroundWindow = 1 << 6,
        A1ReferenceStyle = 1 << 7,
        NoAutoFillFormulasInList = 1 << 8,
        NoAlerts = 1 << 9,
        /// <summary>
        /// The aliases are OR combinations of the bits above; for example, NoScreenUpdatingWait is
        /// 1 | 4 = 5.
        /// </summary>
        NoScreenUpdatingWait = NoScreenUpdating | WaitCursor,
        NoScreenUpdatingEventsWait = NoScreenUpdating | NoEvents | WaitCursor,
        NoScreenUpdatingManualWait = NoScreenUpdating | ManualCalculation | WaitCursor,
        
    }

    /// <summary>
    /// Nothing is 0 and the others are single bits, so Values | FormulasA1 gives 3.
    /// </summary>
    [Flags]
    internal enum CellContentOptions { Nothing = 0, Values = 1 << 0, FormulasA1 = 1 << 1, FormulasR1C1 = 1 << 2 };

    #endregion
}

namespace IxnoLor.PropStore
{
    #region PropStore

    #region Enums / BorderEdges.cs

    [Flags]
    internal enum BorderEdges
    {
        None = 0,
        EdgeLeft = 1 << 0,
        EdgeTop = 1 << 1,
        EdgeBottom = 1 << 2,
        EdgeRight = 1 << 3,
        DiagonalUp = 1 << 4,
        DiagonalDown = 1 << 5,
        InsideVertical = 1 << 6,
        InsideHorizontal = 1 << 7,
        //Aliases
        Around = EdgeLeft | EdgeTop | EdgeBottom | EdgeRight,
        /// <summary>
        /// All combines the four outer edges with both inside lines (1+2+4+8+64+128 = 207) but
        /// leaves out both diagonals.
        /// </summary>
        All = EdgeLeft | EdgeTop | EdgeBottom | EdgeRight | InsideHorizontal | InsideVertical,
    }
    #endregion

    #region Properties / IPropertyStore.cs

    /// <summary>
    /// SplittablePropStore calls New to get a fresh instance before each derive attempt. It
    /// requires DerivedFrom to be non-null after a successful TryToDerive, because it uses that
    /// value as a dictionary key, and it later calls Apply on a located target part.
    /// </summary>
    internal interface IProperty<T>
    {
        T DerivedFrom { get; }
        bool TryToDerive(T obj);
        void Apply(T obj);
        IProperty<T> New();
    }

    /// <summary>
    /// When TryToDerive fails on an object, SplittablePropStore calls Split and retries each
    /// returned part. A null result from Split ends the attempt as a failure.
    /// </summary>
    internal interface ISplittableProp<T, Ctx> : IProperty<T>
    {
        List<T> Split(T obj, Ctx context);

        /// <summary>
        /// Receives the store that is doing the storing, so that an implementation can read that
        /// store's state while deriving.
        /// </summary>
        bool TryToDerive(T obj, IStore<T, Ctx> store);

        /// <summary>
        /// SplittablePropStore passes the whole stored object and the whole target here, not a
        /// single part. The result is the piece of the target this property is applied to.
        /// </summary>
        T LocateTargetPart(T original, T target);
        /// <summary>
        /// Hides IProperty.New so that copies made from a splittable property keep the splittable
        /// type.
        /// </summary>
        ISplittableProp<T, Ctx> New();
    }

    #endregion
    #region Stores / IStore.cs

    /// <summary>
    /// TryToStore captures state from an object. Apply later writes that state onto a target,
    /// optionally sharing a LongActionInfo for progress.
    /// </summary>
    internal interface IStore<T, Ctx>
    {
        T StoredObject { get; }
        Ctx Context { get; }

        bool TryToStore(T obj, CancellationToken ct = default);

        void Apply(T obj, CancellationToken ct = default, System.IProgress<Common.LongActionInfo> progress = null, Common.LongActionInfo info = null);
    }

    #endregion

    #endregion
}
