/*
 * Reads stored values from JSON held either as a mutable JsonNode tree or as a JsonElement, and
 * Load falls back to the given default whenever TryLoad fails.
 */
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxnoLor;

internal partial class JsonReadStore: IObjectReadStore {
	readonly JsonElement _root;
	readonly JsonNode _nodeRoot;
	static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	/// <summary>
	/// Returns the boxed element when no node was given, including when a null JsonNode was passed.
	/// </summary>
	public object Root => (object)_nodeRoot ?? _root;

	public JsonReadStore(JsonNode root) {
		_nodeRoot = root;
		_root = default;
	}
	public JsonReadStore(JsonElement root) {
		_nodeRoot = null;
		_root = root;
	}

	public T? Load<T>(string key, T? defaultValue = default) {
		if(TryLoad<T>(key, out var value)) {
			return value;
		}
		return defaultValue;
	}

	public bool TryLoad<T>(string key, out T value) => TryLoad<T>(key, out value, out _);
}
