/*
 * A stored range property that exposes its colour as an ExcelColor.
 */
namespace Lormevia.Common.PropStore;

public interface IRangeColorProp
{
    ExcelColor ExcelColor { get; }
}
