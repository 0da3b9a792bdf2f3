/*
 * Captures a color as Excel reports it for interiors, fonts and borders, keeping a special color
 * index, an explicit color value and a transparent state separate. The default struct is the
 * invalid state. TryToDerive reads ColorIndex first and reads Color only for an ordinary index.
 * Apply writes back whichever property the mode selects. Equality, hashing and a three-field XML
 * form let a captured color be compared and stored.
 */
using System;
using System.Drawing;
using System.Xml;
using Microsoft.Office.Interop.Excel;
using Font = Microsoft.Office.Interop.Excel.Font;

namespace Lormevia.Common
{
	public readonly struct ExcelColor : IEquatable<ExcelColor>
	{
		/// <summary>
		/// The declared order fixes the numbers written to XML: Invalid 0, ColorIndex 1, Color 2,
		/// Transparent 3; reordering would change how stored values read back.
		/// </summary>
		private enum Mode
		{
			Invalid,
			ColorIndex,
			Color,
			Transparent
		}

		private readonly Mode _mode;

		private readonly int _colorIndex;

		private readonly double _color;

		public bool IsValid => _mode != Mode.Invalid;

		public bool IsTransparent => _mode == Mode.Transparent;

		public bool IsNoColor
		{
			get
			{
				if (_mode == Mode.ColorIndex)
				{
					return _colorIndex == -4142;
				}
				return false;
			}
		}

		public bool IsAutomatic
		{
			get
			{
				if (_mode == Mode.ColorIndex)
				{
					return _colorIndex == -4105;
				}
				return false;
			}
		}

		private ExcelColor(int colorIndex)
		{
			_mode = Mode.ColorIndex;
			_colorIndex = colorIndex;
			_color = 0.0;
		}

		private ExcelColor(double color)
		{
			_mode = Mode.Color;
			_colorIndex = 0;
			_color = color;
		}

		public ExcelColor(Color c, bool blackAsAutomatic = false, bool emptyAsTransparent = true)
		{
			if (c.IsEmpty && emptyAsTransparent)
			{
				_mode = Mode.Transparent;
				_colorIndex = 0;
				_color = 0.0;
			}
			else if (c.IsEmpty || (blackAsAutomatic && c.ToBgr() == 0))
			{
				_mode = Mode.ColorIndex;
				_colorIndex = (c.IsEmpty ? (-4142) : (-4105));
				_color = 0.0;
			}
			else
			{
				_mode = Mode.Color;
				_color = c.ToBgr();
				_colorIndex = 0;
			}
		}

		public static bool TryToDerive<T>(T obj, Func<T, object> getColorIndex, Func<T, object> getColor, out ExcelColor color)
		{
			try
			{
				dynamic? colorIndexValue = getColorIndex(obj);
				// Only an int or XlColorIndex index is accepted; any other value, or an exception
				// from either getter, ends with false and the invalid default.
				if (colorIndexValue is int || colorIndexValue is XlColorIndex)
				{
					int index = (int)colorIndexValue;
					// The automatic and no-color indexes are the whole answer, so Color is read
					// only for an ordinary index, and that color is then kept as a value.
					if (index == -4105 || index == -4142)
					{
						color = new ExcelColor(index);
						return true;
					}
					dynamic? rgbValue = getColor(obj);
					if (rgbValue is double || rgbValue is int)
					{
						color = new ExcelColor((double)rgbValue);
						return true;
					}
				}
			}
			catch
			{
			}
			color = default(ExcelColor);
			return false;
		}

		public static bool TryToDerive(Interior obj, out ExcelColor color)
		{
			bool result = TryToDerive(obj, (Interior o) => o.ColorIndex, (Interior o) => o.Color, out color);
			// An automatic interior index is accepted only when Pattern also reads as an int;
			// otherwise the result is discarded as invalid.
			if (result && color._mode == Mode.ColorIndex && color._colorIndex == -4105)
			{
				dynamic? pattern = null;
				try
				{
					pattern = obj.Pattern;
					if (pattern is int _)
						return true;
				}
				catch { }

				// Can't trust this color
				color = default;
				return false;
			}

			return result;
		}

		public static bool TryToDerive(Font obj, out ExcelColor color)
		{
			return TryToDerive(obj, (Font o) => o.ColorIndex, (Font o) => o.Color, out color);
		}

		public static bool TryToDerive(Border obj, out ExcelColor color)
		{
			return TryToDerive(obj, (Border o) => o.ColorIndex, (Border o) => o.Color, out color);
		}

		public static bool TryToDerive(Borders obj, out ExcelColor color)
		{
			return TryToDerive(obj, (Borders o) => o.ColorIndex, (Borders o) => o.Color, out color);
		}

		public static bool TryToDerive(Range range, out ExcelColor color)
		{
			if (range != null)
			{
				try
				{
					return TryToDerive(range.Interior, out color);
				}
				catch
				{
				}
			}
			color = default(ExcelColor);
			return false;
		}

		public void Apply<T>(T obj, Action<T, int> setColorIndex, Action<T, double> setColor) where T : class
		{
			if (_mode == Mode.Invalid)
			{
				throw new UnexpectedException("Cannot apply invalid color");
			}
			// Transparent writes nothing and skips App.Excel.Undo.Clear; the other modes each
			// write one property and then call it.
			if (_mode != Mode.Transparent)
			{
				if (_mode == Mode.ColorIndex)
				{
					setColorIndex(obj, _colorIndex);
				}
				else
				{
					setColor(obj, _color);
				}
				App.Excel.Undo.Clear();
			}
		}

		public void Apply(Interior obj)
		{
			Apply(obj, delegate (Interior o, int c)
			{
				o.ColorIndex = c;
			}, delegate (Interior o, double c)
			{
				o.Color = c;
			});
		}

		public void Apply(Font obj)
		{
			Apply(obj, delegate (Font o, int c)
			{
				o.ColorIndex = c;
			}, delegate (Font o, double c)
			{
				o.Color = c;
			});
		}

		public void Apply(Border obj)
		{
			Apply(obj, delegate (Border o, int c)
			{
				o.ColorIndex = c;
			}, delegate (Border o, double c)
			{
				o.Color = c;
			});
		}

		public void Apply(Borders obj)
		{
			Apply(obj, delegate (Borders o, int c)
			{
				o.ColorIndex = c;
			}, delegate (Borders o, double c)
			{
				o.Color = c;
			});
		}

		public override bool Equals(object obj)
		{
			if (obj is ExcelColor)
			{
				return ((ExcelColor)obj).Equals(this);
			}
			return false;
		}

		public bool Equals(ExcelColor other)
		{
			if (_mode == other._mode)
			{
				// Invalid and transparent values carry no data, so matching modes alone make them
				// equal.
				if (_mode == Mode.Invalid || _mode == Mode.Transparent)
				{
					return true;
				}
				if (_mode != Mode.ColorIndex || _colorIndex != other._colorIndex)
				{
					if (_mode == Mode.Color)
					{
						return _color == other._color;
					}
					return false;
				}
				return true;
			}
			return false;
		}

		public static bool operator ==(in ExcelColor a, in ExcelColor b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(in ExcelColor a, in ExcelColor b)
		{
			return !a.Equals(b);
		}

		public override int GetHashCode()
		{
			int hash = 71881;
			hash = hash * 300023 + _mode.GetHashCode();
			// Invalid hashes only its mode; a ColorIndex value hashes its index, and the other
			// modes hash _color, matching the fields Equals compares.
			if (_mode != 0)
			{
				hash = hash * 300023 + ((_mode == Mode.ColorIndex) ? _colorIndex : _color).GetHashCode();
			}
			return hash;
		}

		public static ExcelColor FromXml(XmlReader reader)
		{
			// Expects the three space-separated values that WriteXml emits: mode, index and color.
			// For example, "1 -4105 0" gives the automatic index, while mode 0 or an unknown mode
			// yields the invalid default.
			string[] array = (string[])reader.ReadContentAs(typeof(string[]), null);
			if (array.Length != 3)
			{
				throw new FormatException("Invalid ExcelColor XML");
			}
			switch ((Mode)XmlConvert.ToInt32(array[0]))
			{
			case Mode.ColorIndex:
				return new ExcelColor(XmlConvert.ToInt32(array[1]));
			case Mode.Color:
				return new ExcelColor(XmlConvert.ToDouble(array[2]));
			case Mode.Transparent:
				return new ExcelColor(Color.Empty, blackAsAutomatic: false, emptyAsTransparent: true);
			default:
				return default(ExcelColor);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			// All three fields are written whatever the mode, which keeps the fixed count that
			// FromXml checks.
			writer.WriteValue((int)_mode);
			writer.WriteWhitespace(" ");
			writer.WriteValue(_colorIndex);
			writer.WriteWhitespace(" ");
			writer.WriteValue(_color);
		}
	}
}
