/*
 * Reads from a store backed by either a JsonNode (_nodeRoot) or, when that is null, a JsonElement
 * (_root), and every member checks the node first. TryLoad returns false with error set instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxnoLor;

internal partial class JsonReadStore {
	/// <summary>
	/// A non-null node that is not an array gives false, even when _root is an array.
	/// </summary>
	public bool IsArrayStore => _nodeRoot is JsonArray || _nodeRoot == null && _root.ValueKind == JsonValueKind.Array;

	public IEnumerable<IObjectReadStore> EnumerateArray() =>
		_nodeRoot is JsonArray array ? array.Select(n => new JsonReadStore(n))
		: _root.ValueKind == JsonValueKind.Array ? _root.EnumerateArray().Select(e => new JsonReadStore(e))
		: Enumerable.Empty<IObjectReadStore>();

	public bool TryLoad<T>(string key, out T value, out Exception error) {
		value = default!;
		error = null;
		try {
			T? result;
			if(_nodeRoot != null) {
				// A node that is not an object counts as a missing key. These exits return
				// MissingObjectKeyException without logging it.
				if(_nodeRoot is not JsonObject o || !o.TryGetPropertyValue(key, out var node)) {
					error = new MissingObjectKeyException(key);
					return false;
				}
				result = node is null ? default : node.Deserialize<T>(App.DefaultJsonOptions);
			} else {
				if(_root.ValueKind != JsonValueKind.Object || !_root.TryGetProperty(key, out var element)) {
					error = new MissingObjectKeyException(key);
					return false;
				}
				result = element.Deserialize<T>(App.DefaultJsonOptions);
			}
			// A JSON null counts as a failure, as in RegistryStore.
			if(result is null) {
				throw new Exception(@"empty object");
			}
			value = result;
			return true;
		} catch(Exception ex) {
			error = new Exception($"Failed to read '{key}' as {typeof(T)}.", ex);
			log.Warn(error);
			return false;
		}
	}
}
