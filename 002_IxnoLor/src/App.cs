using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using IxnoLor.Features;
using IxnoLor.Licensing;
using Lormevia.Common;
using Lormevia.Common.BackgroundService;
using Microsoft.Win32;

namespace IxnoLor
{
    /// <summary>
    /// The running add-in: what Lormevia.Common's App holds, and the add-in's own state. AddIn fills it
    /// when Excel connects.
    /// </summary>
    internal class App : Lormevia.Common.App
    {
        private const string SettingsKey = "Settings";

        public static string NameAndVersion => Name + " " + Version.ToText();

        /// <summary>
        /// The folder the add-in is installed in
        /// </summary>
        public static string InstallationPath => Path.GetDirectoryName(typeof(App).Assembly.Location);

        public static JsonSerializerOptions DefaultJsonOptions { get; } = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new ColorJsonConverter() },
        };

        /// <summary>
        /// A colour as its ARGB number: System.Text.Json would write Color's read-only properties
        /// and read back Color.Empty.
        /// </summary>
        private class ColorJsonConverter : JsonConverter<Color>
        {
            public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => Color.FromArgb(reader.GetInt32());

            public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
                => writer.WriteNumberValue(value.ToArgb());
        }

        /// <summary>
        /// An embedded resource of this assembly, gzipped JSON, read as T
        /// </summary>
        public static T GetZippedResource<T>(string name)
        {
            using var stream = typeof(App).Assembly.GetManifestResourceStream(name)
                ?? throw new UnexpectedException($"Resource {name} not found");
            using var zip = new GZipStream(stream, CompressionMode.Decompress);
            return JsonSerializer.Deserialize<T>(zip, DefaultJsonOptions);
        }

        /// <summary>
        /// The font family of the add-in's trees and formula boxes. The Aptos font file (resource
        /// AptosFont) is not shipped, so the generic sans serif family stands in.
        /// </summary>
        public static FontFamily AptosFont => FontFamily.GenericSansSerif;

        /// <summary>
        /// Settings under HKCU\Software\Lormevia\Explorer\Settings, each call opening its own key
        /// </summary>
        public static RegistryStore Settings { get; } = new RegistryStore(SettingsKey, ObjectStoreMode.None);

        public static IDisposableObjectStore SettingsStore(ObjectStoreMode mode) => new RegistryStore(SettingsKey, mode);

        public static UndoStack Undo => Excel.Undo;

        public static BackgroundTaskQueue BackgroundTaskQueue { get; } = new BackgroundTaskQueue();

        public static Ribbon Ribbon { get; set; }

        public static Icon Icon => Properties.Resources.Lormevia;

        /// <summary>
        /// The maker's web addresses; the root is a setting
        /// </summary>
        public static class URI
        {
            public static Uri Root => new Uri(Properties.Settings.Default.ServerUri);
            public static Uri LicenceToken => new Uri(Root, "api/licence/token");
        }

        private static readonly int[] ImageSizes = { 16, 20, 24, 32, 40, 48, 64 };

        /// <summary>
        /// The resource image "name" + size that fits the size at the user's text scale, the largest
        /// one there is when none is big enough.
        /// </summary>
        public static Image GetDpiScaledImage(string name, int size = 16)
        {
            int wanted = (int)Math.Round(size * GetTextScaleFactor());
            Image found = null;
            foreach (int s in ImageSizes)
            {
                if (Properties.Resources.ResourceManager.GetObject(name + s) is Image image)
                {
                    found = image;
                    if (s >= wanted)
                        break;
                }
            }
            return found ?? Properties.Resources.EmptyImage;
        }

        /// <summary>
        /// Windows' "make text bigger" setting, 1 for 100%
        /// </summary>
        public static float GetTextScaleFactor()
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            return key?.GetValue("TextScaleFactor") is int percent && percent > 0 ? percent / 100f : 1f;
        }

        /// <summary>
        /// Runs a command of the ribbon, a shortcut or a window.
        /// </summary>
        public static void Run(Command command, UndoStack undo = null, ModelessForm form = null)
        {
            switch (command.Id)
            {
                case RibbonId.LormeviaTab:
                    // The tab's key tip reaches here from inside a window: there is nothing to run.
                    break;
                case RibbonId.GoBackButton:
                    History.GoBack();
                    break;
                case RibbonId.CloseAllButton:
                    ModelessForm.CloseAll();
                    break;
                case RibbonId.MapButton:
                    Features.Maps.Manager.ToggleMap(undo ?? App.Undo);
                    break;
                case RibbonId.CalcFlowButton:
                    Features.CalcFlow.Manager.AnalyzeCalculationFlow();
                    break;
                case RibbonId.RemoveFlowHighlightButton:
                    Features.CalcFlow.Manager.RemoveAllHighlights(false);
                    break;
                case RibbonId.KeepFlowHighlightButton:
                    Features.CalcFlow.Manager.RemoveAllHighlights(true);
                    break;
                case RibbonId.AboutButton:
                    AboutForm.ShowWindow();
                    break;
                case RibbonId.LicenceButton:
                    Manager.ActivateOrShowDetails();
                    break;
                case RibbonId.ExplorePrecedentsButton:
                    Features.Formulas.Manager.ExploreCells(Features.Formulas.LaunchType.Precedents, form);
                    break;
                case RibbonId.ExploreDependentsButton:
                    Features.Formulas.Manager.ExploreCells(Features.Formulas.LaunchType.Dependents, form);
                    break;
                case RibbonId.ExplorerOptionsButton:
                    Features.Formulas.ExplorerOptions.ShowForm();
                    break;
                case RibbonId.SelectForCompareButton:
                    Features.Comparison.Manager.SelectForCompare();
                    break;
                case RibbonId.CompareButton:
                    Features.Comparison.Manager.Compare();
                    break;
                case RibbonId.RemoveAlignmentButton:
                    Features.Comparison.Manager.RemoveAlignmentRows();
                    break;
                case RibbonId.SetupUtilities:
                    Features.Utilities.Manager.ShowSetupForm();
                    break;
                case RibbonId.UtilityCommand:
                {
                    var stack = undo ?? Undo;
                    Features.Utilities.Manager.RunUtility(command.Index ?? -1, stack, out var repeat);
                    stack.Repeat = repeat;
                    break;
                }
                case RibbonId.RunUtilityCycle:
                {
                    var cycles = Features.Utilities.Manager.ActiveCycles.Items;
                    if (command.Index is not int i || i < 0 || i >= cycles.Count)
                        throw new UnexpectedException($"Command {command} is not available");
                    Run(cycles[i].Next(), undo, form);
                    break;
                }
                case RibbonId.Shortcuts:
                    ShortcutManager.ShowSetupForm();
                    break;
                default:
                    throw new UnexpectedException($"Command {command} is not available");
            }
        }
    }
}
