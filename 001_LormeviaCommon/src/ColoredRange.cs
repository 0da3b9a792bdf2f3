/*
 * Immutable value pairing a FastRange with an ExcelColor, compared by value.
 */
using System;

namespace Lormevia.Common;

#pragma warning disable CS8981
public readonly record struct ColoredRange(FastRange Range, ExcelColor Color);
#pragma warning restore CS8981
