using System;

namespace IxnoLor;

/// <summary>
/// How a store holds its underlying key: None opens one for each call.
/// </summary>
[Flags]
enum ObjectStoreMode {
	None = 0,
	Read = 1,
	Write = 2,
}

interface IObjectReadStore {
	T? Load<T>(string key, T? defaultValue = default);
	bool TryLoad<T>(string key, out T value);
	/// <summary>
	/// error is a MissingObjectKeyException when the key is absent.
	/// </summary>
	bool TryLoad<T>(string key, out T value, out Exception error);
}

interface IObjectWriteStore {
	void Save(object data, string key);
	void Delete(params string[] keys);
}

interface IDisposableObjectStore: IObjectReadStore, IObjectWriteStore, IDisposable {
}
