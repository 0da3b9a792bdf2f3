using System;
using System.ComponentModel;
using System.Linq;

// Used by the calculation flow (CellType) and by the utilities (methods and parameters), so it
// stands in the namespace both see.
namespace IxnoLor
{
    /// <summary>
    /// The label of an enum value (a CellType in the results tree), or of a utility (a method of
    /// Actions) or one of its parameters, where an "&amp;" marks the access key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Parameter)]
    internal class LabelAttribute : DescriptionAttribute
    {
        public LabelAttribute(string label) : base(label)
        {
        }

        /// <summary>
        /// The label of the enum value, or null when it has none.
        /// </summary>
        public static string? Get(Enum value) => GetAttribute<LabelAttribute>(value)?.Description;

        internal static T? GetAttribute<T>(Enum value) where T : Attribute =>
            value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(T), false).Cast<T>().FirstOrDefault();
    }

    /// <summary>
    /// The tooltip of an enum value (a CellType in the results tree).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal class ScreenTipAttribute : DescriptionAttribute
    {
        public ScreenTipAttribute(string screenTip) : base(screenTip)
        {
        }

        /// <summary>
        /// The screen tip of the enum value, or "" when it has none.
        /// </summary>
        public static string Get(Enum value) => LabelAttribute.GetAttribute<ScreenTipAttribute>(value)?.Description ?? "";
    }
}
