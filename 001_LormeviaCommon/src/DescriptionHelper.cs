using System;
using System.ComponentModel;
using System.Reflection;

namespace Lormevia.Common;

public static class DescriptionHelper {
	/// <summary>
	/// The text of the enum value's [Description] attribute; without one, the fallback, or else the
	/// value's name.
	/// </summary>
	public static string GetDescription(this Enum value, string? fallback = null) {
		var field = value.GetType().GetField(value.ToString());
		var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
		return attribute?.Description ?? fallback ?? value.ToString();
	}
}
