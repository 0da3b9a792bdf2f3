/*
 * Persists settings as values under one subkey of the application's registry key. Unless the mode
 * is None, that key is opened once, writable when the Write flag is set, and reused until Dispose;
 * with None, each call opens and disposes its own key. Ints, longs and strings are stored
 * directly, and everything else goes through the conversions in Save and TryLoad.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxnoLor;

class RegistryStore: IDisposableObjectStore {
	readonly string _keyName;
	readonly RegistryKey? _rk;
	static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	RegistryKey GetRegistryKey(bool writable) => RegistryProvider.ApplicationKey.CreateSubKey(_keyName, writable);

	public RegistryStore(string keyName, ObjectStoreMode mode) {
		_keyName = keyName;
		if(mode != ObjectStoreMode.None) {
			_rk = GetRegistryKey(mode.HasFlag(ObjectStoreMode.Write));
		}
	}

	public void Dispose() => _rk?.Dispose();

	public void Save(object? data, string key) {
		// A bool is stored as 1 or 0, which TryLoad turns back into a bool.
		if(data is bool b) {
			data = Convert.ToInt32(b);
		} else if(data is not string and not int and not long) {
			var json = JsonSerializer.Serialize(data, App.DefaultJsonOptions);
			// A value that serializes to a JSON string is stored as its plain text, without quotes
			// or escapes.
			if(json.StartsWith("\"")) {
				json = JsonSerializer.Deserialize<string>(json, App.DefaultJsonOptions);
			}
			data = json;
		}
		if(_rk != null) {
			_rk.SetValue(key, data);
		} else {
			using var rk = GetRegistryKey(true);
			rk.SetValue(key, data);
		}
	}

	public T? Load<T>(string key, T? defaultValue = default) {
		if(TryLoad<T>(key, out var value)) {
			return value;
		}
		return defaultValue;
	}

	public bool TryLoad<T>(string key, out T value) => TryLoad<T>(key, out value, out var _);

	/// <summary>
	/// A missing value is reported as MissingObjectKeyException, and a failed parse is logged and
	/// returned through error.
	/// </summary>
	public bool TryLoad<T>(string key, out T value, out Exception error) {
		object? data;
		if(_rk != null) {
			data = _rk.GetValue(key);
		} else {
			using var rk = GetRegistryKey(false);
			data = rk.GetValue(key);
		}
		if(data == null) {
			error = new MissingObjectKeyException(key);
		} else {
			error = null;
			if(data is int i) {
				// A stored int becomes a bool (non-zero is true) or a Color from its ARGB value,
				// with 0 mapping to Color.Empty.
				if(typeof(T).IsAssignableFrom(typeof(bool))) {
					data = Convert.ToBoolean(i);
				} else if(typeof(T).IsAssignableFrom(typeof(System.Drawing.Color))) {
					data = i == 0 ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb(i);
				}
			}
			if(data is T t) {
				value = t;
				return true;
			} else if(data is string json) {
				try {
					// Text that does not look like an object, array or quoted string is encoded
					// and quoted, which undoes the unquoting done in Save.
					if(!json.StartsWith("{") && !json.StartsWith("[") && !json.StartsWith("\"")) {
						json = "\"" + (App.DefaultJsonOptions.Encoder?? JavaScriptEncoder.Default).Encode(json) + "\"";
					}
					var retVal = JsonSerializer.Deserialize<T>(json, App.DefaultJsonOptions);
					// A JSON null counts as a failure.
					if(retVal == null) {
						throw new Exception(@"empty object");
					}
					value = retVal;
					return true;
				} catch(Exception ex) {
					error = new Exception($"Failed to deserialize value '{json}' from registry key '{key}' as {typeof(T)}.", ex);
					log.Warn(error);
				}
			}
		}
		value = default!;
		return false;
	}

	public void Delete(params string[] keys) {
		// Reuses the open key or opens a writable one just for this call, disposing only the
		// latter; values that do not exist are skipped without error.
		var rk = _rk?? GetRegistryKey(true);
		try {
			foreach(var key in keys) {
				rk.DeleteValue(key, false);
			}
		} finally {
			if(_rk == null) {
				rk.Dispose();
			}
		}

	}
}
