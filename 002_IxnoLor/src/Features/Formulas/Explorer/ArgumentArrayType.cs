/*
 * Kinds of array handling for a formula argument, including inherited cases.
 */
namespace IxnoLor.Features.Formulas.Explorer
{
    internal enum ArgumentArrayType
    {
        SingleValue,
        CanBeArray,
        Array,
        Inherited,
        InheritedIfPropagatingDown
    }
}
