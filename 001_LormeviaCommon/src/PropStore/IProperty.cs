using System;

namespace Lormevia.Common.PropStore;

/// <summary>
/// Carries one property of a T that can be read from one object and written to another.
/// </summary>
public interface IProperty<T> : IEquatable<IProperty<T>> where T : class
{
    /// <summary>
    /// Last object this instance was derived from.
    /// </summary>
    T DerivedFrom { get; }

    /// <summary>
    /// Tries to derive this property from the given objects property.
    /// </summary>
    /// <returns>Returns true if property is constant through the object, false otherwise.</returns>
    bool TryToDerive(T obj);

    /// <summary>
    /// Applies this property to the given object.
    /// </summary>
    void Apply(T obj);

    /// <summary>
    /// Creates a new property of the same type.
    /// </summary>
    IProperty<T> New();

    /// <summary>
    /// Creates a copy of this property.
    /// </summary>
    IProperty<T> Clone();
}
