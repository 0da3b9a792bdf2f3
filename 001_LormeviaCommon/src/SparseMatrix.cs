using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lormevia.Common;

/// <summary>
/// Integer values over a rectangle of sheet points (X = column, Y = row), 0 where nothing was
/// written. Storage is allocated chunk by chunk on the first non-zero write, so a large area with
/// few written points stays small.
/// </summary>
public class SparseMatrix {
	private readonly Rectangle _area;
	private readonly bool _ignoreOutside;
	private readonly Size _chunk;
	private readonly Dictionary<Point, int[]> _chunks = new();
	private Rectangle _usedArea = Rectangle.Empty;

	/// <param name="area">The points the matrix holds.</param>
	/// <param name="ignoreOutside">True: points outside the area read as 0 and writes to them are
	/// dropped. False: they throw.</param>
	/// <param name="chunk">The size of one allocation; 64×64 when left out.</param>
	public SparseMatrix(Rectangle area, bool ignoreOutside = false, Size chunk = default) {
		_area = area;
		_ignoreOutside = ignoreOutside;
		_chunk = chunk.IsEmpty ? new Size(64, 64) : chunk;
	}

	public int this[Point p] {
		get {
			if (!Inside(p)) {
				return 0;
			}
			return _chunks.TryGetValue(ChunkKey(p), out var values) ? values[IndexInChunk(p)] : 0;
		}
		set {
			if (!Inside(p)) {
				return;
			}
			var key = ChunkKey(p);
			if (!_chunks.TryGetValue(key, out var values)) {
				if (value == 0) {
					return;
				}
				values = new int[_chunk.Width * _chunk.Height];
				_chunks.Add(key, values);
			}
			values[IndexInChunk(p)] = value;
			if (value != 0) {
				_usedArea = _usedArea.IsEmpty ? new Rectangle(p, new Size(1, 1)) : Rectangle.Union(_usedArea, new Rectangle(p, new Size(1, 1)));
			}
		}
	}

	/// <summary>
	/// Adds the flag bits to the point's value.
	/// </summary>
	public void AddFlag(Point p, int flag) => this[p] = this[p] | flag;

	/// <summary>
	/// The bounding box of the points written non-zero; empty when there are none.
	/// </summary>
	public Rectangle UsedArea => _usedArea;

	private bool Inside(Point p) {
		if (_area.Contains(p)) {
			return true;
		}
		if (_ignoreOutside) {
			return false;
		}
		throw new ArgumentOutOfRangeException(nameof(p), $"The point {p} lies outside the matrix {_area}.");
	}

	private Point ChunkKey(Point p) => new((p.X - _area.X) / _chunk.Width, (p.Y - _area.Y) / _chunk.Height);

	private int IndexInChunk(Point p) => (p.Y - _area.Y) % _chunk.Height * _chunk.Width + (p.X - _area.X) % _chunk.Width;
}
