/*
 * Writes values as properties of a JsonObject, storing JsonNodes as they are and serializing
 * anything else with the app's default JSON options.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxnoLor;

internal class JsonWriteStore: IObjectWriteStore {
	public readonly JsonObject Root;

	public JsonWriteStore(JsonObject root) => Root = root;

	public void Save(object data, string key) => Root[key] = data is JsonNode node ? node : JsonSerializer.SerializeToNode<object?>(data, App.DefaultJsonOptions);

	public void Delete(params string[] keys) {
		foreach(var key in keys) {
			Root.Remove(key);
		}
	}
}
