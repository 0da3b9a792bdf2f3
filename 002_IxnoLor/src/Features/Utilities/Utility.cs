/*
 * Wraps a public static method of the Actions class, found by name from an id, as a configurable
 * utility that can be validated, run, cloned and stored as JSON. The constructor reflects over the
 * method's parameters: a Range parameter becomes the cell-selection slot, an UndoHolder parameter
 * becomes the undo slot, and every other parameter becomes a Param subclass that keeps its value
 * as a string. Validate and Run both check each Param's data-annotation attributes, passing the
 * owning Utility as a service. Run then fills an argument array by parameter position, invokes the
 * method and pushes any recorded undo action. JSON stores the parameter values as a name-to-string
 * dictionary, and Validations supplies static numeric checks for string parameters.
 */
using Lormevia.Common;
using Lormevia.Controls.ColorPicker;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Office.Interop.Excel;
using IxnoLor.Licensing;
using Application = System.Windows.Forms.Application;

namespace IxnoLor.Features.Utilities
{
    /// <summary>
    /// When no matching method exists, an instance still loads and keeps its Id, but it is marked
    /// invalid and cannot run.
    /// </summary>
    class Utility : IRepeatAction, ILabelledKeys, IDataErrorInfo
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Value is the string form that is shown, stored and serialized, while ObjectValue is the
        /// typed value passed to the method when the utility is invoked.
        /// </summary>
        public abstract class Param
        {
            protected readonly ParameterInfo Info;
            public abstract object ObjectValue { get; }
            public abstract Param Clone();

            public string Name { get; }
            public bool IsRequired { get; protected set; }
            /// <summary>
            /// This is the index in the method's full parameter list, including any Range and
            /// UndoHolder slots, so Run can place ObjectValue directly into its argument array.
            /// </summary>
            public int Position => Info.Position;

            public virtual string Value { get; set; }

            public string Label { get; }

            public string SuperTip { get; }

            public string DisplayName { get; }

            public string UtilityLabelPrefix { get; }

            public virtual bool IsMissing => string.IsNullOrEmpty(Value);

            /// <summary>
            /// The required check comes first, so a missing value reports "X is required." and the
            /// attribute validators never see it.
            /// </summary>
            public virtual bool IsValid(IServiceProvider services, [NotNullWhen(false)] out string error)
            {
                error = null;
                if (IsRequired && IsMissing)
                {
                  error = DisplayName + " is required.";
                  return false;
                }

                var context = new ValidationContext(this, services, null) { DisplayName = DisplayName };
                var errors = new List<ValidationResult>();
                // The validation attributes come from the reflected parameter rather than from
                // this class; if several of them fail, only the first message is kept.
                if (!Validator.TryValidateValue(ObjectValue, context, errors, Info.GetCustomAttributes<ValidationAttribute>()))
                    error = errors.First().ErrorMessage;
                return error == null;
            }

            protected Param(ParameterInfo info)
            {
                // Info is assigned first because the virtual Value setter called at the end of
                // this constructor may read Info, as BoolParam's setter does.
                Info = info;
                Name = info.Name ?? throw new UnexpectedException("Invalid setup of utility parameter.");
                SuperTip = info.GetDescription(typeof(SuperTipAttribute)) ?? "";
                var label = info.GetDescription(typeof(LabelAttribute));
#pragma warning disable CS0618 // Type or member is obsolete
                var display = info.GetCustomAttribute<DisplayAttribute>()?.Name;
#pragma warning restore CS0618 // Type or member is obsolete
                // Precedence is the Display name, then the label with ampersands removed, then the
                // parameter name; for example, a label "&Step" gives DisplayName "Step" while
                // Label stays "&Step".
                DisplayName = display ?? label?.Replace("&", "") ?? Name;
                Label = label ?? DisplayName;
                UtilityLabelPrefix = info.GetCustomAttribute<AutoSuffixAttribute>()
                    ?.Prefix;
                // Without a Required attribute this evaluates to true, so parameters are required
                // by default; only Required with AllowEmptyStrings set to true makes one optional.
                IsRequired = !(info.GetCustomAttribute<RequiredAttribute>()?.AllowEmptyStrings ?? false);
                // This assignment runs through the overridden setter, so BoolParam and ColorParam
                // parse the default here, before their own constructor bodies run.
                Value = info.GetDescription(typeof(DefaultAttribute));
            }

            // Factory
            public static Param Create(ParameterInfo info)
            {
                // Types are matched exactly and anything unlisted throws; the Utility constructor
                // filters out Range and UndoHolder before it calls this.
                if (info.ParameterType == typeof(string))
                    return new StringParam(info);

                if (info.ParameterType == typeof(Color))
                    return new ColorParam(info);

                if (info.ParameterType == typeof(bool))
                    return new BoolParam(info);

                if (info.ParameterType.IsEnum)
                    return new EnumParam(info);

                throw new UnexpectedException("Unsupported parameter type " + info.ParameterType.FullName);
            }
        }

        public class StringParam : Param
        {
            /// <summary>
            /// The converter is invoked with true to turn the stored Value into the shown text and
            /// with false to turn entered text back into Value.
            /// </summary>
            private readonly DisplayStringConverter _displayStringConverter;

            public StringParam(ParameterInfo info) : base(info)
            {
                _displayStringConverter = info.GetCustomAttribute<DisplayStringConverterAttribute>()?.Converter;
            }

            public override object ObjectValue => Value;

            public string DisplayValue
            {
                get
                {
                    // If there is no converter or it returns null, the raw Value is shown, or ""
                    // when Value is null.
                    return _displayStringConverter?.Invoke(Value, true) ?? Value ?? "";
                }
                set { Value = _displayStringConverter?.Invoke(value, false) ?? value; }
            }

            public override Param Clone() => new StringParam(Info) { Value = Value };
        }

        public class BoolParam : Param
        {
            public BoolParam(ParameterInfo info) : base(info) { }

            public bool BoolValue { get; set; }

            /// <summary>
            /// The string is a view over BoolValue and always reads "True" or "False", so IsMissing
            /// is never true and the required check cannot fail.
            /// </summary>
            public override string Value
            {
                get => BoolValue.ToString(CultureInfo.InvariantCulture);
                set
                {
                    if (bool.TryParse(value, out var b))
                    {
                        BoolValue = b;
                    }
                    else
                    {
                        // Unparseable input, including null or empty, falls back to the Default
                        // attribute or to false; bool.Parse throws if the default itself is not a
                        // boolean.
                        var defValue = Info.GetDescription(typeof(DefaultAttribute)) ?? "False";
                        BoolValue = bool.Parse(defValue);
                    }
                }
            }

            public override object ObjectValue => BoolValue;

            public override Param Clone() => new BoolParam(Info) { BoolValue = BoolValue };
        }

        public class ColorParam : Param
        {
            public ColorParam(ParameterInfo info) : base(info)
            {
                // Without a ColorPickerMode attribute, both picker modes are offered.
                Mode = info.GetCustomAttribute<ColorPickerModeAttribute>()?.Mode ?? ColorPickerMode.Both;
            }

            public Color Color { get; set; }

            public ColorPickerMode Mode { get; }

            public override string Value
            {
                // An empty Color maps to "" and back, so an unset colour counts as missing through
                // the IsMissing override below.
                get => Color.IsEmpty ? "" : ColorTranslator.ToHtml(Color);
                set => Color = string.IsNullOrEmpty(value) ? Color.Empty : ColorTranslator.FromHtml(value);
            }

            public override bool IsMissing => Color.IsEmpty;

            public override object ObjectValue => Color;

            public override Param Clone() => new ColorParam(Info) { Color = Color };
        }

        public class EnumParam : Param
        {
            /// <summary>
            /// Holds the enum member names in Enum.GetNames order; Value stores one of these names.
            /// </summary>
            private readonly string[] _names;

            public Type Type => Info.ParameterType;

            public override bool IsValid(IServiceProvider services, [NotNullWhen(false)] out string errorMessage)
            {
                // A null ObjectValue means Value did not parse, and that is reported before the
                // base required and attribute checks run.
                if (ObjectValue == null)
                {
                    errorMessage = $"Invalid value '{Value}' for {DisplayName}.";
                    return false;
                }

                return base.IsValid(services, out errorMessage);
            }

            public string GetEnumDisplayName(string name)
            {
                // Unknown names come back unchanged; otherwise the member's Display name is used
                // when it has one.
                var member = Type.GetMember(name);
                if (member.Length == 0)
                    return name;
                var attr = member[0].GetCustomAttribute<DisplayAttribute>();
                return attr?.Name ?? name;
            }

            public IReadOnlyCollection<string> EnumDisplayNames() => _names.Select(GetEnumDisplayName).ToList();

            /// <summary>
            /// Returns -1 when Value is not one of the names. Setting an out-of-range index clears
            /// Value; for example, with three members, Index = 3 sets Value to null, which later
            /// fails IsValid.
            /// </summary>
            public int Index
            {
                get => Array.IndexOf(_names, Value);
                set => Value = value >= 0 && value < _names.Length ? _names[value] : null;
            }

            public override object ObjectValue
            {
                get
                {
                    // Enum.Parse also accepts numeric text such as "1", so a value can be valid
                    // while Index reports -1; any parse exception yields null.
                    if (Value != null)
                    {
                        try
                        {
                            return Enum.Parse(Type, Value);
                        }
                        catch
                        {
                        }
                    }
                    return null;
                }
            }

            public override Param Clone() => new EnumParam(Info) { Value = Value };

            public EnumParam(ParameterInfo info) : base(info)
            {
                _names = Enum.GetNames(Type);
                // When there is no default, the first member is preselected.
                if (string.IsNullOrEmpty(Value) && _names.Length != 0)
                    Value = _names[0];
            }
        }

        /// <summary>
        /// This is null when the id is null or names no public static method on Actions; IsInvalid
        /// and the early returns in Validate and Run depend on that.
        /// </summary>
        private readonly System.Reflection.MethodInfo _methodInfo;
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string Id { get; }
        /// <summary>
        /// Keeps the dictionary read for an invalid utility, since there are no Params to receive
        /// it.
        /// </summary>
        public Dictionary<string, string> LegacyParams { get; private set; }
        [JsonIgnore]
        public ReadOnlyCollection<Param> Params { get; }

        public Param GetParam(string name) => Params?.FirstOrDefault(p => p.Name == name);

        [JsonPropertyName("Params")]
        public Dictionary<string, string> ParamDic
        {
            // Returns null rather than an empty dictionary when the method has no editable
            // parameters.
            get => Params?.ToDictionary(p => p.Name, p => p.Value);
            // Runs during deserialization after the constructor has built Params from Id; names
            // missing from the dictionary keep their defaults and extra names are ignored.
            init
            {
                if (IsInvalid)
                {
                    LegacyParams = value;
                    return;
                }

                if (Params == null || value == null)
                    return;
                foreach (var param in Params)
                {
                    if (value.ContainsKey(param.Name))
                        param.Value = value[param.Name];
                }
            }
        }


        public bool IsSeparator => Id == "Separator";
        public string Name { get; }
        string IRepeatAction.Name => Label;
        public string Description { get; }
        [JsonIgnore]
        public Utility ErrorCausedBy { get; set; }
        [JsonIgnore]
        public string Error { get; set; } = "";

        public bool IsInvalid => _methodInfo == null;

        [JsonIgnore]
        public int KeysIndex { get; set; }
        public string Label { get; private set; }

        /// <summary>
        /// The trailing "..." marks a utility that has parameters to fill in.
        /// </summary>
        public string DisplayName => Name + (Params == null ? "" : "...");

        public bool CanBeHidden => !Keys.IsEmpty;

        [JsonIgnore]
        public bool Hidden
        {
            // Hidden is only effective while a shortcut is assigned; setting it on a utility with
            // empty Keys is ignored.
            get => CanBeHidden && _hidden;
            set
            {
                if (CanBeHidden)
                    _hidden = value;
            }
        }

        /// <summary>
        /// Only true is written, because false maps to null and is skipped. The setter writes
        /// _hidden directly, so the value survives deserialization even if Keys is read later; the
        /// getter still applies CanBeHidden.
        /// </summary>
        [JsonInclude]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("Hidden")]
        private bool? JsonHidden { get => Hidden ? true : null; set => _hidden = value ?? false; }

        [JsonIgnore]
        public int IndexInActiveList { get; set; } = -1;

        private bool _hidden;
        private string _suffix;

        public string Suffix
        {
            get => _suffix;
            set
            {
                _suffix = value;
                // Examples with Name "Sort": a blank suffix gives "Sort", "[Quick]" or "[Quick"
                // gives "Quick" and replaces the name, and " asc " gives "Sort asc".
                Label = string.IsNullOrWhiteSpace(value) ? Name : value.StartsWith("[") ? value.Substring(1, value.Length - (value.EndsWith("]") ? 2 : 1)) : string.Join(" ", new[] { Name, value.Trim() });
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public ExcelKeys Keys { get; set; }

        [JsonIgnore]
        public CustomParameterLogicAttribute CustomParamLogic { get; }

        /// <summary>
        /// The count is appended only for a non-empty shortcut with KeysIndex above zero; for
        /// example, KeysIndex 2 adds " ×2".
        /// </summary>
        public string KeysLabel => Keys.ToString() + (!Keys.IsEmpty && KeysIndex > 0 ? $" ×{KeysIndex}" : "");

        /// <summary>
        /// These are indexes into the method's parameter list, with -1 meaning the method has no
        /// such parameter.
        /// </summary>
        private readonly int _selectionParameter = -1;
        private readonly int _undoParameter = -1;
        /// <summary>
        /// Only the Label column reports an error, and it reports Error.
        /// </summary>
        public string this[string columnName] => columnName == nameof(Label) ? Error : ""; // IDataErrorInfo

        public Utility(string id)
        {
            Id = id ?? "<missing utility>";
            _methodInfo = id == null ? null : typeof(Actions).GetMethod(id, BindingFlags.Public | BindingFlags.Static);
            if (_methodInfo == null)
            {
                // For an unknown id, Name, Label and Description all fall back to Id, and Params
                // stays null.
                Name = Id;
                Label = Id;
                Description = Id;
                return;
            }

            Name = _methodInfo.GetDescription(typeof(LabelAttribute)) ?? Id;
            Label = Name;
            Description = _methodInfo.GetDescription(typeof(SuperTipAttribute)) ?? Label;
            CustomParamLogic = _methodInfo.GetCustomAttribute<CustomParameterLogicAttribute>();

            var parameterInfos = _methodInfo.GetParameters();
            if (parameterInfos.Length > 0)
            {
                var paramList = new List<Param>();
                for (var index = 0; index < parameterInfos.Length; index++)
                {
                    var parameter = parameterInfos[index];

                    if (parameter.ParameterType == typeof(Range))
                    {
                        // A second Range parameter throws, so at most one selection slot exists.
                        if (_selectionParameter >= 0)
                            throw new UnexpectedException("Only one Range parameter is allowed and it must be the selection parameter.");
                        _selectionParameter = index;
                    }

                    else if (parameter.ParameterType == typeof(UndoHolder))
                        _undoParameter = index;

                    else
                        paramList.Add(Param.Create(parameter));
                }
                // Params stays null rather than empty when every parameter is a Range or
                // UndoHolder slot; DisplayName, ParamDic and Clone test for that null.
                if (paramList.Count > 0)
                    Params = paramList.AsReadOnly();
            }
        }

        /// <summary>
        /// Clears the previous result, then keeps only the first failure in this order: missing
        /// method, each Param in order, custom parameter logic, then the shortcut.
        /// </summary>
        public void Validate()
        {
            ErrorCausedBy = null;
            Error = "";
            if (_methodInfo == null)
                Error = "Invalid or obsolete utility: " + Id;

            if (Error == "" && Params != null)
            {
                var serviceContainer = new System.ComponentModel.Design.ServiceContainer();
                // Registers this utility so validation attributes can reach their owner through
                // the IServiceProvider in the ValidationContext.
                serviceContainer.AddService(typeof(Utility), this);
                foreach (var param in Params)
                {
                    if (!param.IsValid(serviceContainer, out var error))
                    {
                        Error = error;
                        break;
                    }
                }

                if (Error == "")
                {
                    // Comparing with false treats a missing CustomParameterLogic attribute, which
                    // yields null, as valid.
                    if (CustomParamLogic?.IsValid(this, out var error2) == false)
                        Error = error2;
                }
            }

            if (Error == "")
            {
                if (Keys.IsError)
                    Error = "Invalid shortcut.";
            }
        }


        [HandleProcessCorruptedStateExceptions]
        public void Run(UndoStack undoStack)
        {
            if (_methodInfo == null)
                throw new MessageException("Invalid or obsolete utility: " + Name + ". Please delete it via Excel Ribbon > Lormevia > Utilities > Setup...");
            // When the licence check returns false, the run ends quietly with no message.
            if (!Licensing.Manager.LicenceOrNag(NagOption.Regular, 1))
                return;

            // If a bracketed suffix has replaced the label, the underlying name is logged
            // alongside it.
            log.Info($"Running utility: {Label}{(Suffix?.StartsWith("[") == true ? " (" + Name + ")" : "")}");
            // Slots are sized to the full parameter list and filled by Param.Position, the
            // selection index and the undo index.
            var args = new object[_methodInfo.GetParameters().Length];
            var undo = new UndoHolder();
            if (args.Length > 0)
            {
                if (Params != null)
                {
                    var serviceContainer = new System.ComponentModel.Design.ServiceContainer();
                    serviceContainer.AddService(typeof(Utility), this);
                    for (var i = 0; i < Params.Count; i++)
                    {

                        // Values are checked again here, since they may have changed after
                        // Validate, and the first invalid one aborts the run before anything is
                        // invoked.
                        if (!Params[i].IsValid(serviceContainer, out var error))
                            throw new MessageException("Invalid utility parameter: " + error);

                        args[Params[i].Position] = Params[i].ObjectValue;
                    }
                }

                if (_selectionParameter >= 0)
                {
                    // Anything other than a cell range, or no selection at all, stops the run with
                    // a message.
                    if (!(App.ExcelApp.Selection is Range range))
                        throw new MessageException("No cells selected.");

                    args[_selectionParameter] = range;
                }

                if (_undoParameter >= 0)
                    args[_undoParameter] = undo;
            }
            try
            {
                // The target is null because the method is static; its exceptions arrive wrapped
                // in TargetInvocationException.
                _methodInfo.Invoke(null, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Cancellation ends silently, MessageException gets the label as its header, COM
                // errors become header-labelled messages, and anything else is rethrown with its
                // original stack trace.
                switch (e.InnerException)
                {
                    case OperationCanceledException _:
                        return;
                    case MessageException me:
                        me.Header = Label;
                        throw me;
                    case COMException _:
                        throw new MessageException(e.InnerException.Message, e.InnerException) { Header = Label };
                    default:
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        break;
                }
            }
            finally
            {
                // Because this runs in finally, an undo action recorded before a failure is still
                // named and pushed; nothing is pushed when undoStack is null.
                if (undo.Action != null)
                {
                    undo.Action.Name = Label;
                    undoStack?.Push(undo.Action);
                }
            }
        }

        public Utility Clone()
        {
            // The initializer runs in order, so Keys is copied before Hidden and CanBeHidden sees
            // the copied shortcut; setting Suffix also rebuilds Label.
            var clone = new Utility(Id) { Suffix = Suffix, Keys = Keys, KeysIndex = KeysIndex, IndexInActiveList = IndexInActiveList, Hidden = Hidden };
            if (Params != null && clone.Params != null)
            {
                // Values are copied by index, which lines up because both instances built Params
                // from the same method's parameter order.
                for (var i = 0; i < Params.Count; i++)
                    clone.Params[i].Value = Params[i].Value;
            }
            return clone;
        }
    }

    /// <summary>
    /// Each check returns ValidationResult.Success or a message that uses the context's
    /// DisplayName.
    /// </summary>
    public static class Validations
    {
        public static ValidationResult MustBeNonZeroNumber(string s, ValidationContext context)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so "1e3" and "-2.5"
            // pass, while "1,5" and "1,000" fail.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return new ValidationResult("'" + s + "' is not a valid number.");
            if (d == 0)
                return new ValidationResult(context.DisplayName + " cannot be zero.");
            return ValidationResult.Success;
        }

        public static ValidationResult MustBeMoreThanZero(string s, ValidationContext context)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return new ValidationResult("'" + s + "' is not a valid number.");
            if (d <= 0)
                return new ValidationResult(context.DisplayName + " cannot be zero or negative.");
            return ValidationResult.Success;
        }
    }
}
