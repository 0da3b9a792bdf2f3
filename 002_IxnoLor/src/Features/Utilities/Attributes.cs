using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Lormevia.Common;
using Lormevia.Controls.ColorPicker;

namespace IxnoLor.Features.Utilities
{
    /// <summary>
    /// Converts a string parameter's stored value to the text shown in the setup form
    /// (toDisplay true) and back (toDisplay false).
    /// </summary>
    delegate string DisplayStringConverter(string value, bool toDisplay);

    /// <summary>
    /// The longer description of a utility or of one of its parameters, shown as a tip.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    sealed class SuperTipAttribute : DescriptionAttribute
    {
        public SuperTipAttribute(string superTip) : base(superTip) { }
    }

    /// <summary>
    /// The value a parameter starts with, as the text it is stored as.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class DefaultAttribute : DescriptionAttribute
    {
        public DefaultAttribute(string value) : base(value) { }
    }

    /// <summary>
    /// The parameter's value names the utility: its suffix becomes "- " + Prefix + the value's
    /// display text when the value is chosen in the setup form.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class AutoSuffixAttribute : Attribute
    {
        public AutoSuffixAttribute(string prefix = "") { Prefix = prefix; }

        public string Prefix { get; }
    }

    /// <summary>
    /// Which colours the picker of a Color parameter offers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class ColorPickerModeAttribute : Attribute
    {
        public ColorPickerModeAttribute(ColorPickerMode mode) { Mode = mode; }

        public ColorPickerMode Mode { get; }
    }

    /// <summary>
    /// Names a static method <c>string M(string value, bool toDisplay)</c> of a type that converts
    /// a string parameter for display.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class DisplayStringConverterAttribute : Attribute
    {
        public DisplayStringConverterAttribute(Type type, string methodName)
        {
            Converter = (DisplayStringConverter)Delegate.CreateDelegate(typeof(DisplayStringConverter), type, methodName);
        }

        public DisplayStringConverter Converter { get; }
    }

    /// <summary>
    /// Names a static method <c>bool M(Utility utility, out string error)</c> of a type that checks
    /// the utility's parameters together, once each one is valid on its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class CustomParameterLogicAttribute : Attribute
    {
        private readonly MethodInfo _method;

        public CustomParameterLogicAttribute(Type type, string methodName)
        {
            _method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new UnexpectedException($"Missing parameter logic {type.Name}.{methodName}");
        }

        public bool IsValid(Utility utility, out string error)
        {
            var args = new object[] { utility, null };
            bool valid = (bool)_method.Invoke(null, args);
            error = (string)args[1];
            return valid;
        }
    }

    static class AttributeExtensions
    {
        /// <summary>
        /// The text of the first attribute of the given DescriptionAttribute type on a method or
        /// parameter, or null when it has none.
        /// </summary>
        public static string GetDescription(this ICustomAttributeProvider provider, Type attributeType)
        {
            return provider.GetCustomAttributes(attributeType, false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
        }
    }
}
