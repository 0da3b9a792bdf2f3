using System;
using System.Drawing;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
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
        };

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
        public static void Run(Command command, UndoStack undo = null)
        {
            switch (command.Id)
            {
                case RibbonId.AboutButton:
                    AboutForm.ShowWindow();
                    break;
                case RibbonId.LicenceButton:
                    Manager.ActivateOrShowDetails();
                    break;
                case RibbonId.Shortcuts:
                    ShortcutManager.ShowSetupForm();
                    break;
                case RibbonId.LormeviaTab:
                    // The tab's key is its key tip in Excel's ribbon; pressed in a window it does nothing.
                    break;
                default:
                    throw new UnexpectedException($"Command {command} is not available");
            }
        }
    }
}
