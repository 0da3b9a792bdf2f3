/*
 * Progress info: a message, a value out of a maximum, and a way to copy it.
 */
namespace Lormevia.Common
{
    public interface ILongActionInfo
    {
        string Message { get; set; }
        long Maximum { get; set; }
        long Value { get; set; }

        ILongActionInfo Copy();
    }
}
