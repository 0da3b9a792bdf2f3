using System.Threading;

namespace Lormevia.Common.PropStore;

/// <summary>
/// Interface for property store.
/// </summary>
/// <typeparam name="T">Type to store.</typeparam>
/// <typeparam name="Ctx">Context of the object.</typeparam>
public interface IStore<T, Ctx>
{
    /// <summary>
    /// Object to store.
    /// </summary>
    T? StoredObject { get; }

    /// <summary>
    /// Context of the owner object.
    /// </summary>
    Ctx? Context { get; }

    /// <summary>
    /// Attempts to store this store from the given object.
    /// </summary>
    /// <returns>True on success.</returns>
    bool TryToStore(T obj, CancellationToken ct = default);

    /// <summary>
    /// Applies the stored properties to the given object.
    /// </summary>
    void Apply(T obj, CancellationToken ct = default);

    /// <summary>
    /// Clones this store.
    /// </summary>
    IStore<T, Ctx> Clone();
}
