// Stand-in for Excel's ribbon, part of Excel's program window: the add-in's customUI XML shown as buttons, its
// callbacks called by name on the add-in object as Excel calls them, and the IRibbonUI that Excel hands to the
// onLoad callback (Invalidate, InvalidateControl).

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using log4net;
using Microsoft.Office.Core;

namespace ExcelHost
{
    /// <summary>The control Excel passes to a callback.</summary>
    internal sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; }
    }

    internal sealed class RibbonHost : IRibbonUI
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RibbonHost));

        private static readonly Size ButtonSize = new Size(96, 78);

        private readonly object _addIn;
        private readonly Control _window;
        private readonly Action _afterAction;
        private readonly ToolTip _tips = new ToolTip();
        private readonly Dictionary<string, (XElement Xml, Control Control)> _controls = new Dictionary<string, (XElement, Control)>();
        private XElement _root;

        public RibbonHost(object addIn, Control window, Action afterAction)
        {
            _addIn = addIn;
            _window = window;
            _afterAction = afterAction;
        }

        /// <summary>Calls the callback an attribute names, if any: the add-in's public instance method of that name,
        /// as Excel calls it. What it throws is shown and logged.</summary>
        private object TryCall(XElement xml, string attribute, params object[] args)
        {
            string callback = (string)xml.Attribute(attribute);
            if (string.IsNullOrEmpty(callback)) return null;
            try
            {
                var method = _addIn.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == callback
                    && m.GetParameters().Length == args.Length
                    && m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok))
                    ?? throw new MissingMethodException(_addIn.GetType().FullName, callback);
                return method.Invoke(_addIn, args);
            }
            catch (Exception e)
            {
                HostForm.Report($"{callback} ({xml.Attribute("id")?.Value})", (e as TargetInvocationException)?.InnerException ?? e);
                return null;
            }
        }

        /// <summary>Shows the ribbon's tabs, groups and controls, then calls its onLoad callback with this IRibbonUI.</summary>
        public void Build(string customUI, TabControl tabs)
        {
            var root = _root = XDocument.Parse(customUI).Root;
            foreach (var tab in root.Descendants().Where(e => e.Name.LocalName == "tab"))
            {
                var page = new TabPage();
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                page.Controls.Add(groups);
                // A tab named by idMso becomes a new page of its own here, not Excel's built-in
                // tab of that name.
                Add(tab, page);
                foreach (var group in tab.Elements().Where(e => e.Name.LocalName == "group"))
                {
                    var box = new GroupBox { Height = 104, Margin = new Padding(3, 0, 3, 0) };
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                    box.Controls.Add(buttons);
                    groups.Controls.Add(box);
                    Add(group, box);
                    // Only buttons, menus and dynamic menus of a group become controls; toggle
                    // buttons, check boxes, split buttons, galleries and other kinds are dropped,
                    // while Excel shows them.
                    foreach (var item in group.Elements().Where(e => e.Name.LocalName == "button" || IsMenu(e)))
                    {
                        // Every button has this one size; the size attribute is not read, unlike
                        // Excel.
                        var button = new Button { Size = ButtonSize, TextImageRelation = TextImageRelation.ImageAboveText };
                        button.Click += (s, e) => Click(item, button);
                        buttons.Controls.Add(button);
                        Add(item, button);
                    }
                    box.Width = Math.Max(80, 12 + buttons.Controls.Count * (ButtonSize.Width + 6));
                }
                tabs.TabPages.Add(page);
            }
            TryCall(root, "onLoad", this);
        }

        private static bool IsMenu(XElement xml) => xml.Name.LocalName == "menu" || xml.Name.LocalName == "dynamicMenu";

        private void Add(XElement xml, Control control)
        {
            string id = (string)xml.Attribute("id") ?? Guid.NewGuid().ToString();
            _controls[id] = (xml, control);
            Show(xml, control);
        }

        /// <summary>Label, image, tip and enabled state of a control, from its callbacks or attributes.</summary>
        private (string Label, Image Image, string Tip, bool Enabled) Describe(XElement xml)
        {
            // Neither visible nor getVisible is read, so a control that Excel would hide is shown.
            var control = new RibbonControl((string)xml.Attribute("id") ?? "");
            string label = xml.Attribute("getLabel") != null ? TryCall(xml, "getLabel", control) as string : (string)xml.Attribute("label");
            // Only getImage gives an image; imageMso and image attributes show nothing here,
            // unlike Excel.
            var image = xml.Attribute("getImage") != null ? TryCall(xml, "getImage", control) as Image : null;
            string screentip = xml.Attribute("getScreentip") != null ? TryCall(xml, "getScreentip", control) as string : (string)xml.Attribute("screentip");
            string supertip = xml.Attribute("getSupertip") != null ? TryCall(xml, "getSupertip", control) as string : (string)xml.Attribute("supertip");
            bool enabled = xml.Attribute("getEnabled") != null ? TryCall(xml, "getEnabled", control) as bool? ?? true : (string)xml.Attribute("enabled") != "false";
            string tip = string.Join(Environment.NewLine, new[] { screentip, supertip }.Where(t => !string.IsNullOrEmpty(t)));
            // A control without a label shows its id as text, where Excel shows no text.
            return (label ?? control.Id, image == null ? null : new Bitmap(image, 32, 32), tip, enabled);
        }

        private void Show(XElement xml, Control control)
        {
            var d = Describe(xml);
            control.Text = IsMenu(xml) ? d.Label + " \u25BE" : d.Label;
            control.Enabled = d.Enabled;
            if (control is Button button)
            {
                button.Image = d.Image;
                _tips.SetToolTip(button, d.Tip);
            }
        }

        private void Click(XElement xml, Control button)
        {
            var control = new RibbonControl((string)xml.Attribute("id"));
            log.Info($"Ribbon: {control.Id} pressed");
            switch (xml.Name.LocalName)
            {
                case "button":
                    TryCall(xml, "onAction", control);
                    _afterAction();
                    break;
                case "dynamicMenu":
                    // getContent is called on every opening here; Excel asks for it again only
                    // after the control is invalidated or when invalidateContentOnDrop is true.
                    if (TryCall(xml, "getContent", control) is string content)
                        ShowMenu(XDocument.Parse(content).Root, button);
                    break;
                default:
                    ShowMenu(xml, button);
                    break;
            }
        }

        private void ShowMenu(XElement menu, Control button)
        {
            var strip = new ContextMenuStrip();
            strip.Items.AddRange(MenuItems(menu).ToArray());
            strip.Closed += (s, e) => _window.BeginInvoke(new Action(strip.Dispose));
            strip.Show(button, new Point(0, button.Height));
        }

        private IEnumerable<ToolStripItem> MenuItems(XElement menu)
        {
            foreach (var xml in menu.Elements())
            {
                if (xml.Name.LocalName == "menuSeparator")
                {
                    yield return new ToolStripSeparator();
                    continue;
                }
                // Inside a menu, kinds other than button, menu and separator are skipped, unlike
                // Excel.
                if (xml.Name.LocalName != "button" && xml.Name.LocalName != "menu") continue;
                var d = Describe(xml);
                var item = new ToolStripMenuItem(d.Label, d.Image) { ToolTipText = d.Tip, Enabled = d.Enabled };
                if (xml.Name.LocalName == "menu")
                    item.DropDownItems.AddRange(MenuItems(xml).ToArray());
                else
                {
                    var control = new RibbonControl((string)xml.Attribute("id"));
                    item.Click += (s, e) =>
                    {
                        log.Info($"Ribbon: {control.Id} pressed");
                        TryCall(xml, "onAction", control);
                        _afterAction();
                    };
                }
                yield return item;
            }
        }

        /// <summary>Presses a control by id, as the user would (--press).</summary>
        public void Press(string id)
        {
            if (!_controls.TryGetValue(id, out var c) || !(c.Control is Button))
            {
                PressInMenu(id);
                return;
            }
            if (!c.Control.Enabled)
                log.Warn($"Ribbon: {id} is disabled");
            else
                Click(c.Xml, c.Control);
        }

        /// <summary>Presses a button inside a menu, a dynamic menu's content asked for as Excel asks when it opens.</summary>
        private void PressInMenu(string id)
        {
            foreach (var (xml, _) in _controls.Values.Where(c => IsMenu(c.Xml)).ToList())
            {
                var menu = xml.Name.LocalName == "dynamicMenu" && TryCall(xml, "getContent", new RibbonControl((string)xml.Attribute("id"))) is string content
                    ? XDocument.Parse(content).Root : xml;
                var button = menu.Descendants().FirstOrDefault(e => e.Name.LocalName == "button" && (string)e.Attribute("id") == id);
                if (button == null) continue;
                log.Info($"Ribbon: {id} pressed");
                TryCall(button, "onAction", new RibbonControl(id));
                _afterAction();
                return;
            }
            throw new ArgumentException($"The ribbon has no button or menu '{id}'");
        }

        // ---- IRibbonUI: the add-in may call these from any thread

        public void Invalidate() => OnWindowThread(() =>
        {
            foreach (var c in _controls.Values) Show(c.Xml, c.Control);
        });

        public void InvalidateControl(string ControlID) => OnWindowThread(() =>
        {
            if (_controls.TryGetValue(ControlID, out var c)) Show(c.Xml, c.Control);
        });

        /// <summary>
        /// Later, on the window's thread: as Excel, which asks the callbacks again only after the
        /// add-in's code that invalidated has returned.
        /// </summary>
        private void OnWindowThread(Action action)
        {
            if (_window.IsDisposed || !_window.IsHandleCreated) return;
            _window.BeginInvoke(action);
        }
    }
}
