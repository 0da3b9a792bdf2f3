/*
 * Stores blocks as one-row bars and finds the value at a point. AddBlock marks the list unsorted,
 * and the next GetPoint sorts bars by row then column and resets a cursor, so row-major lookups
 * mostly hit the cached or next bar without a search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lormevia.Common;

/// <summary>
/// This keeps track of a bunch of coloured block-rectangles in a 2d grid, for efficient color, block and neighbour lookup.
/// </summary>
public class BlockMap<T> {
	private struct Bar {
		public Rectangle Rec;
		public T Value;
	}
	private readonly List<Bar> _bars = [];

	private bool _sorted;
	/// <summary>
	/// Index of the bar matched by the last lookup; -1 right after a sort means no cursor yet.
	/// </summary>
	private int _last;

	public void AddBlock(Rectangle rec, T value) {
		_sorted = false;
		for (int y = rec.Y; y < rec.Bottom; y++) {
			_bars.Add(new Bar { Rec = new Rectangle(rec.X, y, rec.Width, 1), Value = value });
		}
	}

	public T? GetPoint(Point p) {
		if (!_sorted) {
			_bars.Sort(CompareBars);
			_sorted = true;
			_last = -1;
		}
		int order;
		if (_last >= 0 && _bars[_last].Rec.Contains(p)) {
			return _bars[_last].Value;
		} else if (_last >= _bars.Count - 1) {
			order = -1;
		} else {
			order = ComparePoints(p, _bars[_last+1].Rec.Location);
		}
		if (order == 0) {
			_last++;
			return _bars[_last].Value;
		} else if (order > 0) {
			_last = FindClosestSmallerMatch(p, _last + 1, _bars.Count-1);
		} else if (_last >= 0 && ComparePoints(p, _bars[_last].Rec.Location) < 0) {
			_last = FindClosestSmallerMatch(p, 0, _last - 1);
		}
		return _last >= 0 && _bars[_last].Rec.Contains(p) ? _bars[_last].Value : default;
	}

	/// <summary>
	/// Returns the last index in min..max whose bar starts at or before p, or min-1 when none does.
	/// </summary>
	private int FindClosestSmallerMatch(Point p, int min, int max) {
		if (max < min) return max;
		int c = ComparePoints(p, _bars[min].Rec.Location);
		if (c < 0) {
			return min - 1;
		} else if (c == 0 || min == max) {
			return min;
		} else {
			c = ComparePoints(p, _bars[max].Rec.Location);
			if (c >= 0) {
				return max;
			} else {
				int half = (min + max)/2;
				c = ComparePoints(p, _bars[half].Rec.Location);
				if (c == 0) {
					return half;
				} else if (c < 0) {
					return FindClosestSmallerMatch(p, min, half - 1);
				} else {
					return FindClosestSmallerMatch(p, half + 1, max);
				}
			}
		}
	}

	private static int CompareBars(Bar a, Bar b) {
		return ComparePoints(a.Rec.Location, b.Rec.Location);
	}

	private static int ComparePoints(Point a, Point b) {
		if (a.Y != b.Y) {
			return a.Y.CompareTo(b.Y);
		} else {
			return a.X.CompareTo(b.X);
		}
	}
}
