/*
 * Runs one comparison task between a left and a right range. Depending on the job type, these
 * stand for a workbook, a sheet or a range pair. CheckAlignment matches row and column strings by
 * LCS and records each unmatched insertion as an AlignmentDiff child. Compare scans the left
 * rectangle cell by cell, turns each area the scanner reports into a BlockItem child, and compares
 * that child recursively with the same readers. Both run inside Process with a skip token, report
 * through ps, and keep DiffCount as the sum of what the children found. Compare throws unless both
 * ranges have the same size, which EqualiseSizes can ensure.
 */
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Features.Comparison;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Comparison {
  class TaskItem : TreeItem {
    //--------------------------------------------------------------------------------
    public override Sided<Range> ExcelRange {
      get { 
        // Only range jobs expose Excel ranges; other job types return default.
        if(Model.JobType == JobType.Range)
          return base.ExcelRange;
        return default;
      }
    }

    //--------------------------------------------------------------------------------
    public Sided<FastRange> FastRange { get => base.FastRange; set => base.FastRange = value; }

    //--------------------------------------------------------------------------------
    public override string DisplayCount {
      get {
        // A stopped task with no differences reads "Skipped". A stopped task with some reads "At
        // least …". Either form adds the error message when there is one.
        if(WasStopped && DiffCount == 0)
          return "Skipped" + (String.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage);
        if(Model.CheckingAlignment)
          return base.DisplayCount;
        var s = DiffCountString(DiffCount, "", "in", Children.Count, "block");
        return WasStopped ? "At least " + s + (String.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage) : s;
      }
    }

    //-------------------------------------------------------------------------------
    public Sided<SheetContext> SheetContext { get; }

    public bool IsSynced { get; set; } = true;

    //-------------------------------------------------------------------------------
    // constructor
    public TaskItem(TreeItem parent, int index, Sided<FastRange> fastRange) : base(parent, index) {
      FastRange = fastRange;
      // Built once in the constructor; this property has no setter.
      SheetContext = fastRange.Select(fr => new SheetContext(fr));
      UpdateLabels();
    }

    //-------------------------------------------------------------------------------
    public override void UpdateLabels() {
      var sameBook = SheetContext.Left.BookName == SheetContext.Right.BookName;

      var l = Model.SidesSwapped ? Side.Right : Side.Left;
      var r = l.Opposite();

      // Workbook jobs use the parent's title and show only the left sheet name.
      if(Model.JobType == JobType.Workbook) {
        Title = Parent.Title;
        Label = SheetContext.Left.SheetName;
        return;
      }

      if(Model.JobType == JobType.Worksheet) {
        // Book names are shown only when the books differ, for example "[A.xlsx]Data". The label
        // puts the displayed-left title first.
        Title = SheetContext.Select(ctx => (sameBook ? "" : $"[{ctx.BookName}]") + ctx.SheetName);
        Label = Title[l] + " vs. " + Title[r];
        return;
      }

      if(Model.JobType == JobType.Range) {
        Func<Range, string> getLocation;
        // Same sheet: plain address. Same book, other sheet: a reference built against the left
        // sheet context. Different books: the GetAddress overload called with true.
        if(sameBook && (SheetContext.Left.SheetName == SheetContext.Right.SheetName))
          getLocation = range => range.GetAddress(Model.Options.FormulaStyle);
        else if(sameBook)
          getLocation = range => range.GetReference(Model.Options.FormulaStyle, SheetContext.Left).Formula;
        else
          getLocation = range => range.GetAddress(Model.Options.FormulaStyle, true);
        Title = FastRange.Select(fr => getLocation(fr.ExcelRange));
        Label = Title[l] + " vs. " + Title[r];
      }
    }

    //-------------------------------------------------------------------------------
    public override void SyncWithExcel() {
      // The flag is set before the base call, so the base runs once per unsynced period.
      if(IsSynced) return;

      IsSynced = true;

      base.SyncWithExcel();
    }

    //-------------------------------------------------------------------------------
    public void EqualiseSizes() {
      // For example, a left range of 3×5 and a right range of 4×2 both become 4×5. Each side keeps
      // its top-left corner, and a side already of that size is left as it is.
      var maxSize = new Size(Math.Max(FastRange.Left.Rectangle.Width, FastRange.Right.Rectangle.Width),
        Math.Max(FastRange.Left.Rectangle.Height, FastRange.Right.Rectangle.Height));
      FastRange = FastRange.Select(fr => fr.Rectangle.Size != maxSize ? new FastRange(new Rectangle(fr.Rectangle.Location, maxSize), fr) : fr);
    }

    //-------------------------------------------------------------------------------
    public void CheckAlignment(ActionProgress<ProgressInfo> ps) {
      Process(ps, skip => {
        ps.Info.TaskName = Label;
        ps.Report();

        // Progress shows the items found before this task plus this task's DiffCount.
        var startFound = ps.Info.ItemsFound;
        DiffCount = 0;

        foreach(var mode in new[] { Alignment.Columns, Alignment.Rows }) {
          var s = FastRange.Select((r, side) => new RowColumnString(mode, r, SheetContext[side])); // use column-by-column, row-by-row instead of element-by-element regardless of cost rules
          // When the reported memory figure passes MaxAlignmentDistance, the whole task is
          // cancelled.
          var matches = StringMatch.GetLCSIndices(s.Cast<IMatchString>(), out var memoryExceeded, Model.Options.MaxAlignmentDistance, skip);
          if(memoryExceeded > Model.Options.MaxAlignmentDistance)
            throw new OperationCanceledException();

          // This converts a string index to a sheet position: Y for rows, X for columns.
          var sideOffset = FastRange.Select(r => (mode == Alignment.Rows) ? r.Rectangle.Y : r.Rectangle.X);
          var positionOffset = 0;
          int diffLen = 0, iDiff = -1;
          Sided<int> insert;
          // Matches are walked from last to first. positionOffset holds the insertions already
          // recorded, so each earlier match is measured against them.
          for(int i = matches.Count - 1; i >= 0; i--) {
            // For example, match (5,3) with positionOffset 0 gives skipDiff 2, meaning two extra
            // left elements. A match whose left element is empty is not counted.
            var skipDiff = (matches[i].Left - matches[i].Right) + positionOffset;
            if(skipDiff != 0 && !s.Left.IsEmpty(matches[i].Left)) {
              var runEnd = i; // skip i
              // Following matches with the same raw shift and empty left elements join the run, so
              // the insertion is placed from the last of them.
              while(runEnd < (matches.Count - 1) && (matches[runEnd + 1].Left - matches[runEnd + 1].Right == skipDiff - positionOffset) && s.Left.IsEmpty(matches[runEnd + 1].Left))
                runEnd += 1;

              var i0 = matches[runEnd].Left; // actual position of first difference
              var i1 = matches[runEnd].Right;

              // While the element before i0 on the left matches the one at i1 on the right, the
              // insertion point slides back by one and skipDiff shrinks by one. For example,
              // skipDiff 2 at i0 = 7 becomes 1 at i0 = 6.
              while((skipDiff > 0) && (i0 > 0) && s.Left.ElementsMatch(i0 - 1, s.Right, i1)) {
                i0--;
                skipDiff--;
              }

              while((skipDiff < 0) && (i1 > 0) && s.Left.ElementsMatch(i0, s.Right, i1 - 1)) {
                i1--;
                skipDiff++;
              }

              // Whatever skipDiff is left is a real insertion, and positionOffset absorbs it.
              if(skipDiff != 0) {
                positionOffset -= skipDiff;

                var j = runEnd + 1; // combine with immediately subsequent skips of same length
                while((skipDiff + diffLen == 0) && (j < iDiff) && s.Left.ElementsMatch(matches[j + 1].Left, s.Left, matches[j].Left) && s.Right.ElementsMatch(matches[j + 1].Right, s.Right, matches[j].Right))
                  j++;
                // If this skip exactly cancels the last recorded one and every match between them
                // pairs equal elements, the last AlignmentDiff is removed and its size is taken
                // off DiffCount.
                if((skipDiff + diffLen == 0) && (j == iDiff)) {
                  _children.RemoveAt(_children.Count - 1);
                  DiffCount -= Math.Abs(diffLen);
                  iDiff = -1;
                } else {
                  // A positive skipDiff means extra left elements, and a negative one extra right
                  // elements. Its sign is flipped so DiffCount grows by the size.
                  diffLen = skipDiff;
                  iDiff = runEnd;
                  if(skipDiff > 0)
                    insert = new Sided<int>(skipDiff, 0);
                  else
                    insert = new Sided<int>(0, skipDiff = -skipDiff);
                  // Adding sideOffset turns string indices into sheet row or column numbers.
                  var matchPos = new Sided<int>(i0 + sideOffset.Left, i1 + sideOffset.Right);
                  var item = new AlignmentDiff(this, _children.Count, this, mode, matchPos, insert);
                  DiffCount += skipDiff;
                  _children.Add(item);
                }
              }
            }
            ps.Cancel.ThrowIfCancellationRequested();
            // After a skip, the loop stops and the method returns once progress is reported, so
            // the second mode is not run.
            if(skip.IsCancellationRequested)
              break;
          }
          // Value advances by one per alignment mode.
          ps.Info.Value += 1;
          ps.Info.ItemsFound = startFound + DiffCount;
          ps.Report();
          if(skip.IsCancellationRequested)
            return;
        }
      });
    }

    //-------------------------------------------------------------------------------
    public void Compare(Sided<BlockReader> reader, ActionProgress<ProgressInfo> ps) {
      if(FastRange.Left.Rectangle.Size != FastRange.Right.Rectangle.Size)
        throw new UnexpectedException("Comparison ranges must be of the same size");

      Process(ps, skip => {
        // For example, left at (2,3) and right at (5,3) give offset (3,0). A left point p is
        // compared with p + offset on the right.
        var offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X,
          FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);

        // needed because block comparisons re-use these readers
        foreach(var s in Sides.Both)
          if(reader[s] == null)
            reader[s] = new BlockReader(FastRange[s], Model.ReadOptions);

        DiffCount = 0;
        ps.Info.TaskName = Label;
        ps.Report();

        // The predicate returns null when both cells are empty, or, with IgnoreInputs, when
        // neither holds a formula. Otherwise it returns whether the two differ.
        Func<Point, bool?> predicate;
        if(Model.Options.Mode != CompareMode.Values)
          predicate = p => {
            var data = new Sided<ItemData>(new ItemData(reader.Left.GetCell(p)), new ItemData(reader.Right.GetCell(p + offset)));
            var formula = data.Select(d => d.Result);
            if(Model.Options.IgnoreInputs) {
              if(!formula.Left.StartsWith("=") &&
                 !formula.Right.StartsWith("="))
                return null;
            } else if(formula.Left == "" && formula.Right == "")
              return null;
            // Each cell that differed or had content is merged into Data, so a block with a single
            // difference can show it without reading it again.
            Data = data;
            // For example, a left "=A1" against a right constant makes the right side null, so the
            // two count as differing.
            if(Model.Options.IgnoreInputs) {
              if(!formula.Left.StartsWith("=")) formula.Left = null;
              if(!formula.Right.StartsWith("=")) formula.Right = null;
            }
            return (formula.Left != formula.Right);

          };
        else
          predicate = p => {
            var data = new Sided<ItemData>(new ItemData(reader.Left.GetCell(p)), new ItemData(reader.Right.GetCell(p + offset)));
            // In values mode, the predicate returns null when both values are null. Otherwise
            // values within ValueTolerance count as equal.
            if(data.Left.Cell.Value == null && data.Right.Cell.Value == null)
              return null;
            Data = data;
            return !ExcelValue.Equals(data.Left.Cell.Value, data.Right.Cell.Value, Model.Options.ValueTolerance);

          };

        // This task's cells are added on top of the progress value reached by earlier tasks.
        var processedPreviously = ps.Info.Value;
        AreaScanner.Process(FastRange.Left.Rectangle, predicate, (p1, p2) => true,
          r => {
            ps.Cancel.ThrowIfCancellationRequested();
            // The left block is area r inside the left range; the right block is the same
            // rectangle shifted by offset.
            var item = new BlockItem(this, _children.Count, new Sided<FastRange> {
              Left = new FastRange(r, FastRange.Left),
              Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right)
            });
            var startFound = ps.Info.ItemsFound;
            item.Compare(reader, ps); // recursion
            // The task count is the sum of its blocks' counts.
            DiffCount += item.DiffCount;
            ps.Info.ItemsFound = startFound + item.DiffCount;
            ps.Report();
            _children.Add(item);
          }, rowsProcessed => { // process not more often than each 16 rows for performance reasons
            ps.Cancel.ThrowIfCancellationRequested();
            if(rowsProcessed % 16 == 0) {
              // For example, after 32 rows of width 10, Value is the earlier value plus 320.
              ps.Info.Value = processedPreviously + (long)rowsProcessed * FastRange.Left.Rectangle.Width;
              ps.Report();
            }
            return skip.IsCancellationRequested;
          });

        // Value is set to the whole area even when the scan ended early.
        ps.Info.Value = processedPreviously + FastRange.Left.Area;
        ps.Report();

        // Range jobs hide this item when its single block equals the task range, or when it has no
        // blocks and the spec is a single cell.
        IsHidden = Model.JobType == JobType.Range && ((Children.Count == 1 && Children[0].FastRange == FastRange) || (Children.Count == 0 && Model.Spec.IsSingleCell));

        // Children are sorted only after all of them have been added.
        _children.Sort(TreeItem.Compare);
      });
    }
  }
}
