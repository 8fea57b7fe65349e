/*
 * Holds the main window of a tool that measures the memory and store read load of a list of
 * servers, then shows a result row and notes per server. Servers come in as text specs through
 * AddServers, through the add and edit dialogs, or from the farm through LoadFarm, which also
 * fills _farmInfo and the memory inventory for a preview. StartMeasurement validates the window,
 * runs MeasurementEngine and feeds progress into _live, and a 200 ms timer turns that into live
 * rows. When the run returns, or when LoadFile reads a saved result, Assessor rates it and
 * RenderResult draws it. Several fields carry the form's state: _run is null while idle,
 * previewing or measuring, and _cts is non-null exactly while a measurement is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;
using PvsRamHealthCheck.Core.Report;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>
    /// Das Hauptfenster: Menü und Kopfzeile, links die Server und das Messfenster,
    /// rechts die Ergebnisliste, darunter Hinweiszeile, Aktionsleiste und Statuszeile.
    /// Ein Klick auf den Verlauf einer Zeile öffnet deren Messwerte.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// One entry of the server list. ToString gives the text DrawServerItem draws, with the
        /// down marker appended when the farm reports the server as down. An empty Stores list
        /// means no store is configured for it.
        /// </summary>
        private sealed class ServerEntry
        {
            public string Name;
            public bool Down;
            public override string ToString() => Down ? Name + "   " + L.Get("List_Down") : Name;
            public List<StoreSpec> Stores = new List<StoreSpec>();
        }

        /// <summary>
        /// Progress for one computer during a run, written by OnProgress and read by RenderLive.
        /// Series holds one value per received sample: the read rate of the busiest store in MB/s.
        /// </summary>
        private sealed class LiveState
        {
            public ProgressStage Stage;
            public int Done;
            public int Planned;
            public Sample Latest;
            public readonly List<double> Series = new List<double>();
        }

        /// <summary>
        /// Facts about a result file that is currently shown. It is non-null only while a loaded
        /// file is on screen, and RenderResult uses it to pick the meta and info texts.
        /// </summary>
        private sealed class LoadedFile
        {
            public string FileName;
            public string ToolVersion;
            public int SchemaVersion;
            public bool Partial;
        }

        /// <summary>
        /// Set by LoadFarm or taken from a loaded file. While it is null, the sizing helpers return
        /// 0 and the vDisk hint stays on its unknown text.
        /// </summary>
        private FarmInfo _farmInfo;
        /// <summary>
        /// Only the Shown handler sets this, after the availability check. SetRunning reads it to
        /// decide whether the farm controls come back on after a run.
        /// </summary>
        private bool _farmAvailable;
        /// <summary>
        /// The result on screen. Null while idle, while previewing and while measuring, and save,
        /// copy and the vDisk hint all branch on it.
        /// </summary>
        private MeasurementRun _run;

        private readonly List<ServerEntry> _servers = new List<ServerEntry>();
        /// <summary>
        /// Keys are compared case-insensitively, so a progress report whose computer name differs
        /// only in case still finds its entry. StartMeasurement fills one entry per target.
        /// </summary>
        private readonly Dictionary<string, LiveState> _live =
            new Dictionary<string, LiveState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-null exactly while a measurement runs. Busy and the guards in StartMeasurement,
        /// EditSelected and OpenMeasurement test it.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly string _version;
        private readonly bool _demo;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so RenderLive runs there at most once
        /// every 200 ms, however often progress arrives.
        /// </summary>
        private readonly System.Windows.Forms.Timer _liveFlush = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// Set by OnProgress and cleared by the flush tick, so a tick that follows no new progress
        /// does not redraw.
        /// </summary>
        private bool _liveDirty;
        private LoadedFile _loaded;
        /// <summary>"en" or "de" when the user picked a language; the shell asks the caller to restart then.</summary>
        public string RequestedLanguage { get; private set; }

        // Menu bar
        private ToolStripMenuItem _miOpen, _miSave, _miCopy, _miStart, _miCancel, _miFarm, _miEn, _miDe;
        /// <summary>The listed servers as specs: the name, optionally followed by "=" and the store paths.</summary>
        public List<string> ServerSpecs => _servers.Select(s => s.Stores.Count == 0
            ? s.Name : s.Name + "=" + string.Join(";", s.Stores.Select(x => x.Path))).ToList();

        /// <summary>Raised when a result set is complete: a fresh measurement or a loaded file.</summary>
        public event EventHandler RunFinished;
        private Panel _header;
        private Label _headerStatus;

        private readonly ListBox _list = new ListBox();
        private readonly Button _add = new Button(), _remove = new Button(), _farm = new Button();
        private readonly TextBox _duration = new TextBox { Text = "15" }, _interval = new TextBox { Text = "15" };
        private readonly Label _vdiskHint = new Label();
        /// <summary>
        /// Physical memory per farm server, from LoadInventoryAsync or LoadPreview. RenderPreview
        /// draws it while no result is shown.
        /// </summary>
        private List<ServerMemory> _inventory = new List<ServerMemory>();
        private readonly Label _panelError = new Label { AutoSize = false, ForeColor = Theme.Bad, Font = Theme.UiSmall, Height = 40 };
        private readonly MarkedLabel _windowHelp = new MarkedLabel();
        private readonly MarkedLabel _windowWhen = new MarkedLabel();
        /// <summary>Only rewritten when its text changes: writing Label.Text repeatedly flickers it under a busy message loop.</summary>
        private Label _info;
        /// <summary>
        /// True when SetWindow was given a preset. ReadOptions then only enforces the floor and
        /// Validate, and it does not store the window in the settings.
        /// </summary>
        private bool _labWindow;
        private readonly Label _meta = new Label();
        private readonly ResultTable _table = new ResultTable();
        private readonly NotesPanel _notes = new NotesPanel();
        private readonly Panel _scroll = new Panel { AutoScroll = true };
        private Label _summary;
        private Button _start;
        private Label _status;
        private Button _saveJson, _copyReport;

        /// <summary>
        /// The demo flag decides whether the form opens on fixed demo rows or on the idle view.
        /// BuildLayout has to run first, because both views write into controls that it creates.
        /// </summary>
        public MainForm(bool demo)
        {
            _demo = demo;
            // ToString(3) keeps three version parts, for example "1.4.2" from 1.4.2.0. The status
            // bar and the saved JSON both show this value.
            _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Text = L.Get("App_Title") + " - by Quanenex IT";
            BackColor = Theme.Frame;
            ForeColor = Theme.Ink;
            Font = Theme.Ui;
            AutoScaleMode = AutoScaleMode.Dpi;
            // From 14" notebooks up: the full window with both panes and the window field.
            MinimumSize = new Size(1270, 640);
            ClientSize = new Size(1320, 800);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = AppIcon.Get();
            // Redraws only when progress arrived since the last tick.
            _liveFlush.Tick += (_, _) => { if (_liveDirty) { _liveDirty = false; RenderLive(); } };
            BuildLayout();
            if (demo) ShowDemo(); else ShowIdle();
        }

        protected override void Dispose(bool disposing)
        {
            // The flush timer is stopped and released together with the form.
            if (disposing) { _liveFlush.Stop(); _liveFlush.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Parses specs of the form "name" or "name=path;path". For example "pvs01 = D:\a;;E:\b"
        /// gives the name "pvs01" and the stores "D:\a" and "E:\b", because the empty piece is
        /// dropped and each part is trimmed. A name already in the list, compared
        /// case-insensitively, is skipped along with its stores, and so is an empty name.
        /// </summary>
        public void AddServers(IEnumerable<string> specs)
        {
            foreach (var spec in specs)
            {
                // Only the first '=' splits the spec, so any later '=' stays in the store text.
                int cut = spec.IndexOf('=');
                var entry = new ServerEntry { Name = (cut < 0 ? spec : spec.Substring(0, cut)).Trim() };
                if (cut >= 0)
                    entry.Stores = spec.Substring(cut + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(p => new StoreSpec(p.Trim())).ToList();
                if (entry.Name.Length > 0 && !_servers.Any(s => s.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)))
                    _servers.Add(entry);
            }
            RefreshList();
            // The demo table and a shown result stay in place.
            if (!_demo && _run == null) ShowIdle();
        }

        /// <summary>
        /// Takes the same path as the Start button, so a window that fails validation starts
        /// nothing and shows the error instead.
        /// </summary>
        public void AutoStart() => StartMeasurement();

        /// <summary>
        /// A null or empty value leaves its field unchanged. Any given value marks the window as a
        /// lab preset, and a call with both values empty clears that mark again.
        /// </summary>
        public void SetWindow(string minutes, string interval)
        {
            if (!string.IsNullOrEmpty(minutes)) _duration.Text = minutes;
            if (!string.IsNullOrEmpty(interval)) _interval.Text = interval;
            _labWindow = !string.IsNullOrEmpty(minutes) || !string.IsNullOrEmpty(interval);
        }

        /// <summary>
        /// Puts the last window the user measured with into the duration and interval fields.
        /// </summary>
        public void SetRememberedWindow(int minutes, int seconds)
        {
            // Zero or negative values leave the field's current text, which is "15" from the field
            // initializer unless something else has changed it.
            if (minutes > 0) _duration.Text = minutes.ToString(System.Globalization.CultureInfo.CurrentCulture);
            if (seconds > 0) _interval.Text = seconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        // ---------------------------------------------------------------- layout

        private void BuildLayout()
        {
            // Six stacked rows. The body row takes whatever height the fixed and auto-sized rows
            // leave over.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6,
                BackColor = Theme.Frame, Margin = Padding.Empty,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 0 menu
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));   // 1 header
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 2 body
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));   // 3 info bar
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));   // 4 action bar
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));   // 5 status bar
            layout.Controls.Add(BuildMenu(), 0, 0);
            layout.Controls.Add(BuildHeader(), 0, 1);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty,
            };
            // The left panel keeps a fixed width of 290, and the results pane takes the remaining
            // width.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290)); // left panel
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // results
            body.Controls.Add(BuildLeftPanel(), 0, 0);
            body.Controls.Add(BuildMain(), 1, 0);
            layout.Controls.Add(body, 0, 2);

            layout.Controls.Add(BuildInfoBar(), 0, 3);
            layout.Controls.Add(BuildActionBar(), 0, 4);
            layout.Controls.Add(BuildStatusStrip(), 0, 5);
            Controls.Add(layout);
        }

        /// <summary>
        /// Menüleiste: Datei mit Öffnen, Speichern, Kopieren und Beenden; Messung mit Start,
        /// Abbruch und Farm laden; Hilfe mit Sprache und Info.
        /// </summary>
        private Control BuildMenu()
        {
            // The system render mode draws the menu in the standard Windows look instead of the
            // default ToolStrip renderer.
            var menu = new MenuStrip
            {
                Dock = DockStyle.Top, BackColor = Theme.Frame, Font = Theme.Ui,
                Margin = Padding.Empty, RenderMode = ToolStripRenderMode.System,
            };

            var file = new ToolStripMenuItem(L.Get("Menu_File"));
            _miOpen = new ToolStripMenuItem(L.Get("Menu_Open"), null, (_, _) => OpenMeasurement())
            { ShortcutKeys = Keys.Control | Keys.O };
            // Save and copy stay disabled until a result exists. RenderResult enables them, and
            // SetRunning and DisableSaveAndCopy turn them off again.
            _miSave = new ToolStripMenuItem(L.Get("Btn_SaveJson"), null, (_, _) => SaveJson())
            { Enabled = false, ShortcutKeys = Keys.Control | Keys.S };
            _miCopy = new ToolStripMenuItem(L.Get("Btn_CopyReport"), null, (_, _) => CopyReport())
            { Enabled = false, ShortcutKeys = Keys.Control | Keys.C };
            file.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miOpen, new ToolStripSeparator(), _miSave, _miCopy,
                new ToolStripSeparator(),
                new ToolStripMenuItem(L.Get("Menu_Exit"), null, (_, _) => Close()),
            });

            var measurement = new ToolStripMenuItem(L.Get("Menu_Measurement"));
            _miStart = new ToolStripMenuItem(L.Get("Rail_Start"), null, (_, _) => StartMeasurement())
            { ShortcutKeys = Keys.F5 };
            // Only SetRunning(true) enables cancel.
            _miCancel = new ToolStripMenuItem(L.Get("Rail_Cancel"), null, (_, _) => CancelRun()) { Enabled = false };
            // Stays off until the Shown check finds the farm source available.
            _miFarm = new ToolStripMenuItem(L.Get("Rail_LoadFarm"), null, (_, _) => LoadFarm()) { Enabled = false };
            measurement.DropDownItems.AddRange(new ToolStripItem[]
            {
                _miStart, _miCancel, new ToolStripSeparator(), _miFarm,
            });

            var help = new ToolStripMenuItem(L.Get("Menu_Help"));
            var language = new ToolStripMenuItem(L.Get("Menu_Language"));
            // The check mark shows the current language. Choosing the other entry goes through
            // SwitchLanguage, which closes the form rather than relabelling it.
            _miEn = new ToolStripMenuItem("English", null, (_, _) => SwitchLanguage("en")) { Checked = L.Language == "en" };
            _miDe = new ToolStripMenuItem("Deutsch", null, (_, _) => SwitchLanguage("de")) { Checked = L.Language == "de" };
            language.DropDownItems.AddRange(new ToolStripItem[] { _miEn, _miDe });
            help.DropDownItems.AddRange(new ToolStripItem[]
            {
                language, new ToolStripSeparator(),
                new ToolStripMenuItem(L.Get("Menu_About"), null, (_, _) => ShowAbout()),
            });

            menu.Items.AddRange(new ToolStripItem[] { file, measurement, help });
            // Registering the strip as MainMenuStrip lets the form route menu keys and shortcuts
            // through it.
            MainMenuStrip = menu;
            return menu;
        }

        private Control BuildHeader()
        {
            // The header draws its icon and titles in its own Paint handler. Only the status text
            // on the right is a real control.
            _header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Brand, Margin = Padding.Empty };
            _header.Paint += (_, e) =>
            {
                int x = 16;
                if (Icon != null)
                {
                    // Asks the form icon for a 32 px image and releases it again after each paint.
                    using (var icon = new Icon(Icon, 32, 32))
                        e.Graphics.DrawIcon(icon, new Rectangle(x, 15, 32, 32));
                    x += 44;
                }
                TextRenderer.DrawText(e.Graphics, L.Get("App_Title"), Theme.UiHeader, new Point(x, 9),
                    Color.White, TextFormatFlags.NoPadding);
                // Alpha 235 dims the subtitle slightly against the brand background.
                TextRenderer.DrawText(e.Graphics, L.Get("App_Subtitle"), Theme.Ui, new Point(x, 35),
                    Color.FromArgb(235, Color.White), TextFormatFlags.NoPadding);
            };
            _headerStatus = new Label
            {
                AutoSize = true, Font = Theme.Ui, ForeColor = Color.White, BackColor = Theme.Brand,
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
            };
            // Keeps the status label 18 px from the right edge. This is recomputed both when its
            // text changes size and when the header is resized, and the header is repainted on
            // resize.
            _headerStatus.SizeChanged += (_, _) =>
                _headerStatus.Location = new Point(_header.Width - _headerStatus.Width - 18, 22);
            _header.Resize += (_, _) =>
            { _headerStatus.Location = new Point(_header.Width - _headerStatus.Width - 18, 22); _header.Invalidate(); };
            _header.Controls.Add(_headerStatus);
            return _header;
        }

        private Control BuildLeftPanel()
        {
            // AutoScroll lets the left side scroll when the window is shorter than its content.
            var panel = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Theme.Panel, Padding = new Padding(14, 14, 14, 10), Margin = Padding.Empty,
            };
            // Draws a one-pixel separator on the panel's right edge.
            panel.Paint += (_, e) =>
            {
                using (var line = new Pen(Theme.Line))
                    e.Graphics.DrawLine(line, panel.Width - 1, 0, panel.Width - 1, panel.Height);
            };

            // The body grows with its content. Its sixteen AutoSize rows cover the ten rows that
            // are added below.
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Margin = Padding.Empty,
            };
            for (int i = 0; i < 16; i++)
                body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Counts rows upward as each section is added, so sections can be reordered without
            // renumbering.
            int row = 0;

            // Server
            body.Controls.Add(SectionLabel("Rail_Servers"), 0, row++);
            _list.BackColor = Theme.ListBg;
            _list.ForeColor = Theme.Ink;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Font = Theme.Ui;
            _list.Height = 190;
            _list.Dock = DockStyle.Top;
            // Without IntegralHeight the list keeps exactly 190 px instead of snapping to whole
            // items.
            _list.IntegralHeight = false;
            // Items are owner-drawn by DrawServerItem at a fixed height of 24 px.
            _list.DrawMode = DrawMode.OwnerDrawFixed;
            _list.ItemHeight = 24;
            _list.DrawItem += DrawServerItem;
            _list.Margin = new Padding(0, 0, 0, 6);
            // A double-click opens the edit dialog for the selected server. EditSelected ignores
            // it while a run is active.
            _list.DoubleClick += (_, _) => EditSelected();
            body.Controls.Add(_list, 0, row++);
            var table = new TableLayoutPanel
            {
                ColumnCount = 2, RowCount = 2, Dock = DockStyle.Top, Height = 64,
                Margin = new Padding(0, 0, 0, 16),
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            // All three buttons share one style. Add then gets a right margin as the gap to
            // Remove.
            foreach (var b in new[] { _add, _remove, _farm })
            {
                Theme.Style(b, false);
                b.Dock = DockStyle.Fill;
                b.Margin = new Padding(0, 0, 0, 4);
            }
            _add.Margin = new Padding(0, 0, 4, 4);
            _add.Text = L.Get("Rail_Add");
            _remove.Text = L.Get("Rail_Remove");
            _farm.Text = L.Get("Rail_LoadFarm");
            _farm.Enabled = false; // offered once the farm responds
            // The tooltip starts with the "unavailable" text, and the Shown handler replaces it
            // once the farm answers.
            var farmTip = new ToolTip();
            farmTip.SetToolTip(_farm, L.Get("Rail_LoadFarmUnavailable"));
            _add.Click += (_, _) => AddServer();
            _remove.Click += (_, _) => RemoveSelected();
            _farm.Click += (_, _) => LoadFarm();
            // Checked once the window shows; the farm button is enabled only when the farm source is available.
            Shown += async (_, _) =>
            {
                // The check is awaited after the window is visible. If it reports false, the farm
                // button and menu item simply stay disabled.
                if (await PvsFarmSource.IsAvailableAsync())
                {
                    // The form may have been closed while the check was running, so its controls
                    // are no longer touched in that case.
                    if (IsDisposed) return;
                    _farm.Enabled = _miFarm.Enabled = _farmAvailable = true;
                    farmTip.SetToolTip(_farm, L.Get("Rail_LoadFarmHint"));
                }
            };
            table.Controls.Add(_add, 0, 0);
            table.Controls.Add(_remove, 1, 0);
            table.Controls.Add(_farm, 0, 1);
            // The farm button spans both columns of the second button row.
            table.SetColumnSpan(_farm, 2);
            body.Controls.Add(table, 0, row++);

            // The hint is configured here but added further down, below the "when" section.
            _vdiskHint.AutoSize = false;
            _vdiskHint.Dock = DockStyle.Top;
            _vdiskHint.Height = 136;
            _vdiskHint.Font = Theme.UiSmall;
            _vdiskHint.ForeColor = Theme.Ink2;
            _vdiskHint.Margin = new Padding(0, 4, 0, 0);

            // Zeitfenster
            body.Controls.Add(SectionLabel("Rail_Window", 14), 0, row++);
            var window = new TableLayoutPanel
            {
                ColumnCount = 2, RowCount = 2, Dock = DockStyle.Top, Height = 52,
                Margin = new Padding(0, 0, 0, 4),
            };
            window.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            window.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            window.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            window.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            window.Controls.Add(FieldLabel("Rail_Duration"), 0, 0);
            window.Controls.Add(FieldLabel("Rail_Interval"), 1, 0);
            foreach (var t in new[] { _duration, _interval })
            {
                Theme.Style(t);
                t.Dock = DockStyle.Fill;
                t.Margin = Padding.Empty;
                t.TextAlign = HorizontalAlignment.Right;
            }
            _duration.Margin = new Padding(0, 0, 8, 0);
            window.Controls.Add(_duration, 0, 1);
            window.Controls.Add(_interval, 1, 1);
            body.Controls.Add(window, 0, row++);
            // At this point no run and no farm exist yet, so the hint shows its unknown text.
            UpdateVDiskHint();
            _windowHelp.Dock = DockStyle.Top;
            _windowHelp.Font = Theme.UiSmall;
            _windowHelp.ForeColor = Theme.Ink2;
            _windowHelp.Margin = new Padding(0, 8, 0, 0);
            // Both fields recompute the sample count shown in the help on every keystroke.
            _duration.TextChanged += (_, _) => UpdateWindowHelp();
            _interval.TextChanged += (_, _) => UpdateWindowHelp();
            UpdateWindowHelp();
            body.Controls.Add(_windowHelp, 0, row++);

            body.Controls.Add(SectionLabel("Rail_WhenTitle", 14), 0, row++);
            _windowWhen.Dock = DockStyle.Top;
            _windowWhen.Font = Theme.UiSmall;
            _windowWhen.ForeColor = Theme.Ink;
            // MarkedLabel renders the markup of this text.
            _windowWhen.Markup = L.Get("Rail_WindowWhen");
            body.Controls.Add(_windowWhen, 0, row++);
            body.Controls.Add(_vdiskHint, 0, row++);

            _panelError.Dock = DockStyle.Top;
            _panelError.Margin = new Padding(0, 6, 0, 0);
            body.Controls.Add(_panelError, 0, row++);

            panel.Controls.Add(body);
            return panel;
        }

        /// <summary>
        /// Section titles are shown in upper case, whatever the case of the localized text.
        /// </summary>
        private static Label SectionLabel(string key, int topGap = 0) => new Label
        {
            Text = L.Get(key).ToUpperInvariant(), Font = Theme.UiLabel, ForeColor = Theme.Ink3,
            AutoSize = true, Margin = new Padding(0, topGap, 0, 6),
        };

        private static Label FieldLabel(string key) => new Label
        {
            Text = L.Get(key), Font = Theme.UiSmall, ForeColor = Theme.Ink2,
            AutoSize = true, Margin = new Padding(0, 0, 0, 2),
        };

        /// <summary>
        /// Draws one server item: a background and a dot that reflect selection, then the name and,
        /// when stores are set, their count in parentheses, for example "pvs01   (2)". The text is
        /// drawn directly from _servers by index, which matches the list's items because
        /// RefreshList rebuilds the list in the same order. The text turns grey while the list is
        /// disabled during a run.
        /// </summary>
        private void DrawServerItem(object sender, DrawItemEventArgs e)
        {
            // The list raises DrawItem with index -1 when it has no items.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var fill = new SolidBrush(selected ? Theme.ListSel : Theme.ListBg))
                e.Graphics.FillRectangle(fill, e.Bounds);
            using (var dot = new SolidBrush(selected ? Theme.Brand : Theme.Ink3))
                e.Graphics.FillEllipse(dot, e.Bounds.X + 9, e.Bounds.Y + 9, 6, 6);
            var entry = _servers[e.Index];
            var text = entry + (entry.Stores.Count > 0 ? "   (" + entry.Stores.Count + ")" : "");
            TextRenderer.DrawText(e.Graphics, text, Theme.Ui,
                new Rectangle(e.Bounds.X + 22, e.Bounds.Y, e.Bounds.Width - 24, e.Bounds.Height),
                _list.Enabled ? Theme.Ink : Theme.Ink3,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Builds the results pane: a title row with the meta text on the right, above a scroll
        /// panel that holds the result table and the notes.
        /// </summary>
        private Control BuildMain()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = Padding.Empty };
            // The panel title row: title left, the measurement's own facts right.
            var head = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Theme.Surface };
            head.Paint += (_, e) =>
            {
                using (var line = new Pen(Theme.Line))
                    e.Graphics.DrawLine(line, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            var title = new Label
            {
                Text = L.Get("Main_Result"), Font = Theme.UiTitle, ForeColor = Theme.Ink, AutoSize = true,
                Location = new Point(18, 12),
            };
            _meta.Font = Theme.UiSmall;
            _meta.ForeColor = Theme.Ink3;
            _meta.AutoSize = true;
            // Keeps the meta text 18 px from the right edge, both when the head is resized and
            // when the text changes its width.
            head.Resize += (_, _) => _meta.Location = new Point(head.Width - _meta.Width - 18, 16);
            _meta.SizeChanged += (_, _) => _meta.Location = new Point(head.Width - _meta.Width - 18, 16);
            head.Controls.Add(title);
            head.Controls.Add(_meta);

            // The body scrolls in its own panel, so the table keeps its preferred height.
            _scroll.Dock = DockStyle.Fill;
            _scroll.BackColor = Theme.Surface;
            _table.Dock = DockStyle.Top;
            // A click on a row's strip opens its sample chart.
            _table.StripClicked += (_, row) =>
            {
                // Rows without a result, such as idle, preview, live or demo rows, open nothing.
                if (row.Result == null) return;
                using (var dialog = new SampleChartForm(row.Result)) dialog.ShowDialog(this);
            };
            _notes.Dock = DockStyle.Top;
            // WinForms docks the control that was added last first. So the table sits above the
            // notes, and the head row sits above the scroll panel, which fills what is left.
            _scroll.Controls.Add(_notes);
            _scroll.Controls.Add(_table);
            panel.Controls.Add(_scroll);
            panel.Controls.Add(head);
            return panel;
        }

        /// <summary>
        /// The strip that carries what the user is working with at any moment: before a
        /// measurement its footnote stays in view, while measuring and after it the measurement
        /// facts are shown, and an error replaces both.
        /// </summary>
        private Control BuildInfoBar()
        {
            // The left padding of 36 on the label leaves room for the brand dot this handler
            // paints at x 16.
            var bar = new Panel { Dock = DockStyle.Fill, BackColor = Theme.InfoBg, Margin = Padding.Empty };
            bar.Paint += (_, e) =>
            {
                using (var line = new Pen(Theme.InfoLine))
                {
                    e.Graphics.DrawLine(line, 0, 0, bar.Width, 0);
                    e.Graphics.DrawLine(line, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
                using (var brush = new SolidBrush(Theme.Brand))
                    e.Graphics.FillEllipse(brush, 16, 15, 10, 10);
            };
            _info = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill,
                Padding = new Padding(36, 0, 12, 0),
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.InfoInk, BackColor = Theme.InfoBg,
                Font = Theme.Ui,
            };
            // Sets the first text right after the label exists, because ShowInfo writes to _info.
            ShowInfo(IdleInfo(), false);
            // The disclaimer, right aligned.
            var brand = new Label
            {
                Text = L.Get("Disclaimer"), AutoSize = false, Dock = DockStyle.Right, Width = 260,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 14, 0),
                ForeColor = Theme.InfoInk, BackColor = Theme.InfoBg, Font = Theme.UiBold,
            };
            bar.Controls.Add(_info);
            bar.Controls.Add(brand);
            return bar;
        }

        /// <summary>
        /// Builds the action bar: the summary text on the left and the right-docked start, save and
        /// copy buttons with spacers between them.
        /// </summary>
        private Control BuildActionBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Theme.Frame, Margin = Padding.Empty,
                Padding = new Padding(14, 8, 14, 8),
            };
            _summary = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Ink2, Font = Theme.Ui,
            };

            _start = new Button();
            Theme.Style(_start, true);
            _start.Dock = DockStyle.Right;
            _start.Width = 240;
            _start.Text = L.Get("Rail_Start");
            // One button does both jobs: while a run is active it cancels it, and otherwise it
            // starts a new one.
            _start.Click += (_, _) => { if (Busy) CancelRun(); else StartMeasurement(); };

            _saveJson = new Button();
            _copyReport = new Button();
            foreach (var b in new[] { _copyReport, _saveJson })
            {
                Theme.Style(b, false);
                b.Dock = DockStyle.Right;
                b.Width = 150;
                b.Enabled = false;
                b.Margin = new Padding(0, 0, 8, 0);
            }
            _saveJson.Text = L.Get("Btn_SaveJson");
            _copyReport.Text = L.Get("Btn_CopyReport");
            _saveJson.Click += (_, _) => SaveJson();
            _copyReport.Click += (_, _) => CopyReport();

            // Explicit spacers between the right-docked buttons.
            var gap = new Panel { Dock = DockStyle.Right, Width = 10 };
            var gap2 = new Panel { Dock = DockStyle.Right, Width = 8 };
            bar.Controls.Add(_summary);
            bar.Controls.Add(gap);
            bar.Controls.Add(_copyReport);
            bar.Controls.Add(gap2);
            bar.Controls.Add(_saveJson);
            bar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 18 });
            bar.Controls.Add(_start);
            _start.BringToFront();
            _start.SendToBack();
            // Moving _start to the last index makes it dock first, so it takes the right edge. The
            // spacer and the other buttons follow leftward in the reverse of the order they were
            // added, and _summary fills the rest.
            bar.Controls.SetChildIndex(_start, bar.Controls.Count - 1);
            return bar;
        }

        private Control BuildStatusStrip()
        {
            var bar = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Chrome, Margin = Padding.Empty };
            bar.Paint += (_, e) =>
            {
                using (var line = new Pen(Theme.Line))
                    e.Graphics.DrawLine(line, 0, 0, bar.Width, 0);
            };
            // The status label fills the bar, and the version label takes 80 px on the right.
            _status = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0), ForeColor = Theme.Ink2, Font = Theme.UiSmall,
            };
            var version = new Label
            {
                Text = "v" + _version, AutoSize = false, Dock = DockStyle.Right, Width = 80,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0),
                ForeColor = Theme.Ink3, Font = Theme.UiSmall,
            };
            bar.Controls.Add(_status);
            bar.Controls.Add(version);
            return bar;
        }

        // --------------------------------------------------------------- servers

        private void AddServer()
        {
            // When the dialog's name already exists, compared case-insensitively, that entry's
            // stores are replaced through ToSpecs, which keeps the settings of paths that stay.
            // Otherwise a new entry is added. The idle table is redrawn only when no result is on
            // screen.
            using (var dlg = new AddServerDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var existing = _servers.FirstOrDefault(s =>
                    s.Name.Equals(dlg.ServerName, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Stores = ToSpecs(dlg.StorePaths, existing.Stores);
                else _servers.Add(new ServerEntry { Name = dlg.ServerName, Stores = ToSpecs(dlg.StorePaths, null) });
                RefreshList();
                if (_run == null) ShowIdle();
            }
        }

        private void EditSelected()
        {
            // Does nothing without a selection or while a run is active.
            if (_list.SelectedIndex < 0 || _cts != null) return;
            var entry = _servers[_list.SelectedIndex];
            using (var dlg = new AddServerDialog(entry.Name, entry.Stores.Select(s => s.Path)))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                entry.Name = dlg.ServerName;
                // Passing the old specs keeps the configuration of every store path that stays in
                // the list.
                entry.Stores = ToSpecs(dlg.StorePaths, entry.Stores);
                RefreshList();
                if (_run == null) ShowIdle();
            }
        }

        /// <summary>
        /// Reuses the configuration already made for a store, so editing a server keeps its
        /// store settings.
        /// </summary>
        private static List<StoreSpec> ToSpecs(IEnumerable<string> paths, List<StoreSpec> previous)
            => paths.Select(p => previous?.FirstOrDefault(x => x.Path.Equals(p, StringComparison.OrdinalIgnoreCase))
                                   ?? new StoreSpec(p)).ToList();

        private void RemoveSelected()
        {
            // The list's selected index equals the index in _servers, because RefreshList adds
            // items in the same order.
            if (_list.SelectedIndex < 0) return;
            _servers.RemoveAt(_list.SelectedIndex);
            RefreshList();
            if (_run == null) ShowIdle();
        }

        private void RefreshList()
        {
            // BeginUpdate and EndUpdate suppress a repaint for each added item.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var s in _servers) _list.Items.Add(s);
            _list.EndUpdate();
        }

        /// <summary>
        /// Reads the farm and merges its servers into the list: name, stores and down state.
        /// </summary>
        private async void LoadFarm()
        {
            _panelError.Text = "";
            _farm.Enabled = _miFarm.Enabled = false;
            _status.Text = L.Get("Status_FarmLoading");
            try
            {
                // The names already in the list are passed to the farm source.
                var farm = await PvsFarmSource.LoadAsync(_servers.Select(x => x.Name));
                _farmInfo = farm;
                foreach (var server in farm.Servers)
                {
                    string name = server.BestName;
                    // A farm server matches an entry by its best name, or by the entry's short
                    // name against the farm name. For example, "pvs01.corp.local" matches the farm
                    // server "pvs01". A server without a match is added with its best name.
                    var entry = _servers.FirstOrDefault(x =>
                        x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                        x.Name.Split('.')[0].Equals(server.Name, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        entry = new ServerEntry { Name = name };
                        _servers.Add(entry);
                    }
                    // Stores and down state come from the farm, replacing what the entry had.
                    // Entries the farm does not list keep their values.
                    entry.Stores = farm.StoresFor(server).ToList();
                    entry.Down = server.State == ServerState.Down;
                }
                RefreshList();
                if (_run == null) ShowIdle();
                // Runs before the final status line, so the farm summary replaces the inventory
                // message that LoadInventoryAsync writes.
                await LoadInventoryAsync(farm);
                // Times are shown in seconds with one optional decimal, for example 2345 ms gives
                // "2.3", and the fetch mode falls back to "?" when it is empty.
                _status.Text = L.Get("Status_FarmLoaded",
                    farm.Servers.Count, farm.Stores.Count,
                    (farm.LoadMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture),
                    string.IsNullOrEmpty(farm.DeviceFetchMode) ? "?" : farm.DeviceFetchMode,
                    (farm.DeviceWaitMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
            }
            catch (PvsFarmSource.NoConnectionException)
            {
                // A missing connection gets its own message, separate from the generic load error
                // below.
                var message = L.Get("Err_FarmNoConnection");
                _panelError.Text = message;
                ShowInfo(message, true);
                _status.Text = L.Get("Status_Ready");
            }
            catch (Exception ex)
            {
                _panelError.Text = L.Get("Err_FarmLoad", ex.Message);
                ShowInfo(L.Get("Err_FarmLoad", ex.Message), true);
                _status.Text = L.Get("Status_Ready");
            }
            finally { _farm.Enabled = _miFarm.Enabled = true; }
        }

        private FarmServer FarmEntryFor(string computerName)
        {
            if (_farmInfo == null || computerName == null) return null;
            string shortName = computerName.Split('.')[0];
            return _farmInfo.Servers.FirstOrDefault(x =>
                x.Name.Equals(computerName, StringComparison.OrdinalIgnoreCase) ||
                x.Name.Equals(shortName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// How many devices the farm registers for a server. Zero when the farm is not loaded
        /// or the server is not listed in it.
        /// </summary>
        private int FarmDeviceCount(string computerName)
        {
            if (_farmInfo == null) return 0;
            string shortName = computerName.Split('.')[0];
            var entry = _farmInfo.Servers.FirstOrDefault(x =>
                x.Name.Equals(computerName, StringComparison.OrdinalIgnoreCase) ||
                x.Name.Equals(shortName, StringComparison.OrdinalIgnoreCase));
            return entry == null ? 0 : (entry.Devices.Count > 0 ? entry.Devices.Count : entry.DeviceCount ?? 0);
        }

        private List<NoteView> RetryNotes() => new List<NoteView>();

        /// <summary>
        /// Reads the physical memory of every farm server that is not down, for the preview
        /// shown before a measurement.
        /// </summary>
        private async System.Threading.Tasks.Task LoadInventoryAsync(FarmInfo farm)
        {
            // Only servers that are not reported as down are queried, by their best names.
            var names = farm.Servers
                .Where(x => x.State != ServerState.Down)
                .Select(x => x.BestName)
                .ToList();
            if (names.Count == 0) return;
            _status.Text = L.Get("Status_Inventory", names.Count);
            // Any failure leaves an empty inventory, and RenderPreview then draws nothing.
            try { _inventory = await new ServerInventory().MemoryOfAsync(names); }
            catch (Exception) { _inventory = new List<ServerMemory>(); }
            // The preview is drawn only when no result is on screen.
            if (_run == null) RenderPreview();
        }

        /// <summary>
        /// Loads a measurement result by path, the same path the Open button takes, and shows
        /// only its servers' memory as a preview. The open dialog itself is OpenMeasurement.
        /// </summary>
        public bool LoadPreview(string path)
        {
            // Reads the file through LoadFile without anonymizing and without rendering. On a read
            // failure the error is already shown and false is returned.
            if (!LoadFile(path, false, false)) return false;
            // Servers whose memory is zero in the file are left out of the preview.
            _inventory = _run.Results.Where(r => r.TotalPhysicalMemory != 0)
                .Select(r => new ServerMemory { ComputerName = r.ComputerName, TotalPhysicalMemory = r.TotalPhysicalMemory })
                .ToList();
            // Dropping the run and the file facts returns the form to the no-result state, while
            // the file's farm info and server list stay for RenderPreview and the hint.
            _run = null;
            _loaded = null;
            DisableSaveAndCopy();
            RenderPreview();
            _status.Text = L.Get("Status_Inventory", _inventory.Count);
            return true;
        }

        private void DisableSaveAndCopy()
        {
            _miSave.Enabled = _miCopy.Enabled = false;
            _saveJson.Enabled = _copyReport.Enabled = false;
        }

        /// <summary>
        /// Draws one row per inventory server, in name order, with its memory next to two Citrix
        /// sizes: the full size from the active vDisks of the server's site, and the size needed
        /// today from the vDisks still in use. Servers below the full size get a note, and a
        /// summary note on top counts them. It returns without drawing when there is no farm info
        /// or no inventory.
        /// </summary>
        private void RenderPreview()
        {
            if (_farmInfo == null || _inventory.Count == 0) return;
            var rows = new List<RowView>();
            var notes = new List<NoteView>();
            int below = 0;
            int todayPossible = 0;
            var minimumGroups = new List<int>();
            foreach (var server in _inventory.OrderBy(x => x.ComputerName, StringComparer.OrdinalIgnoreCase))
            {
                var entry = _farmInfo.ServerFor(server.ComputerName);
                // The size needed today follows the vDisks still in use; the full size follows the site's active vDisks.
                int sizing = _farmInfo.SizingVDiskCount(entry, 1);
                int site = SiteVDisksOf(_farmInfo, entry);
                ulong citrix = CitrixSizing.RecommendedBytes(site);
                ulong citrixToday = CitrixSizing.RecommendedBytes(sizing);
                // Collects the distinct site counts, so the summary can show their range.
                if (site > 0 && !minimumGroups.Contains(site)) minimumGroups.Add(site);
                rows.Add(new RowView
                {
                    Server = server.ComputerName,
                    Subline = L.Get("Sub_NotMeasured"),
                    Ram = server.Known ? Texts.Gb(server.TotalPhysicalMemory) : "",
                    TotalBytes = server.TotalPhysicalMemory,
                    CitrixBytes = citrix,
                    CitrixTodayBytes = citrixToday,
                    VerdictText = "",
                    StoreReads = "",
                });
                // Servers with unknown memory, and servers whose full size is zero, get no note.
                if (server.Known && citrix != 0 && server.TotalPhysicalMemory < citrix)
                {
                    below++;
                    string key = "Note_BelowCitrix";
                    // The key is chosen in a fixed order. No vDisk in use gives the idle text.
                    // Memory below even today's size gives the "today" text and is counted.
                    // Anything else gives the general text.
                    if (sizing == 0) key = "Note_BelowCitrixIdle";
                    else if (server.TotalPhysicalMemory < citrixToday) { key = "Note_BelowCitrixToday"; todayPossible++; }
                    notes.Add(new NoteView
                    {
                        Label = server.ComputerName.Split('.')[0], Emphasis = true,
                        Text = L.Get(key, Texts.Gb(server.TotalPhysicalMemory), Texts.Gb(citrix),
                                     Texts.Gb(citrix - server.TotalPhysicalMemory), site, sizing,
                                     Texts.Gb(citrixToday)),
                    });
                }
            }
            if (below > 0)
            {
                // Sorting makes the first and last entries the smallest and largest. For example,
                // site counts [5, 3] give "3-5", and the sizes of those two counts are shown the
                // same way.
                minimumGroups.Sort();
                string groups = minimumGroups.Count == 1
                    ? Texts.Gb(CitrixSizing.RecommendedBytes(minimumGroups[0]))
                    : Texts.Gb(CitrixSizing.RecommendedBytes(minimumGroups[0])) + "-" +
                      Texts.Gb(CitrixSizing.RecommendedBytes(minimumGroups[minimumGroups.Count - 1]));
                string text = L.Get("Note_MeasureAfterCitrix", below, _inventory.Count, Span(minimumGroups), groups);
                if (todayPossible > 0) text += " " + L.Get("Note_MeasureAfterCitrixToday", todayPossible);
                // The summary goes in front of the per-server notes.
                notes.Insert(0, new NoteView { Label = "Citrix", Emphasis = true, Text = text });
            }
            _table.SetRows(rows);
            _notes.SetNotes(notes);
            // Shows how many servers had a known memory size out of all queried.
            _meta.Text = L.Get("Main_MetaInventory", _inventory.Count(x => x.Known), _inventory.Count);
            _summary.Text = L.Get("Status_Summary", _inventory.Count, 0);
            ShowInfo(IdleInfo(), false);
            UpdateVDiskHint();
        }

        /// <summary>
        /// Returns 0 when no farm info is loaded. Otherwise the count comes from the farm entry for
        /// the result's computer.
        /// </summary>
        private int SizingVDisksOf(ServerResult r)
        {
            var farm = _farmInfo;
            return farm == null ? 0 : farm.SizingVDiskCount(farm.ServerFor(r.ComputerName), 1);
        }

        /// <summary>The active vDisks in this host's own site.</summary>
        private int SiteVDisksOf(ServerResult r)
        {
            var farm = _farmInfo;
            return farm == null ? 0 : SiteVDisksOf(farm, farm.ServerFor(r.ComputerName));
        }

        /// <summary>
        /// Returns 0 for a server the farm does not list.
        /// </summary>
        private static int SiteVDisksOf(FarmInfo farm, FarmServer server)
            => server == null ? 0 : farm.ActiveVDisksInSite(server.Site, 1);

        /// <summary>
        /// Expects a non-empty, ascending list and shows its extremes. For example [2] gives "2",
        /// and [2, 3, 5] gives "2-5".
        /// </summary>
        private static string Span(List<int> sorted)
            => sorted.Count == 1 ? sorted[0].ToString(System.Globalization.CultureInfo.CurrentCulture)
                                 : sorted[0] + "-" + sorted[sorted.Count - 1];

        private List<NoteView> FarmNotes() => new List<NoteView>();

        // -------------------------------------------------------------- running

        private MeasurementOptions ReadOptions()
        {
            // Checks the servers and the window in order and returns null after the first failure,
            // which Refuse reports. Numbers are parsed with the current culture, so "7,5" reads as
            // 7.5 under German settings.
            _panelError.Text = "";
            if (_servers.Count == 0) return Refuse(L.Get("Err_NoServers"), _add);
            if (!double.TryParse(_duration.Text, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.CurrentCulture, out var minutes) ||
                !double.TryParse(_interval.Text, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.CurrentCulture, out var seconds))
                return Refuse(L.Get("Err_NotNumber"), _duration);
            var options = new MeasurementOptions
            {
                Duration = TimeSpan.FromMinutes(minutes),
                Interval = TimeSpan.FromSeconds(seconds),
            };
            // A lab preset only has to meet the minimum duration and the option's own Validate. A
            // regular window also has to stay within the verdict limits and produce enough
            // samples.
            if (_labWindow)
            {
                // Only the floor applies; a lab preset may shorten the default window.
                if (options.Duration < MeasurementOptions.MinimumDuration) return Refuse(L.Get("Err_WindowTooShort"), _duration);
                try { options.Validate(); }
                catch (ArgumentOutOfRangeException) { return Refuse(L.Get("Err_IntervalInvalid"), _interval); }
            }
            else
            {
                // A regular window has to be long enough for a verdict.
                if (options.Duration < MeasurementOptions.MinimumVerdictDuration || options.Duration > MeasurementOptions.MaximumDuration)
                    return Refuse(L.Get("Err_WindowTooShort"), _duration);
                if (options.Interval < MeasurementOptions.MinimumInterval || options.Interval > MeasurementOptions.MaximumInterval
                    || options.SampleCount < MeasurementOptions.MinimumSampleCount)
                    return Refuse(L.Get("Err_IntervalInvalid"), _interval);
                // Only a regular window is stored, so a lab preset never replaces the remembered
                // default.
                RememberWindow(minutes, seconds);
            }
            // Clear a stale validation message only after every check passed.
            ShowInfo(IdleInfo(), false);
            return options;
        }

        /// <summary>Writes a changed window (whole minutes and seconds) into the settings file.</summary>
        private static void RememberWindow(double minutes, double seconds)
        {
            // Rounds to whole numbers, for example 14.6 minutes to 15. Math.Round rounds halves to
            // even, so 2.5 becomes 2. The settings file is written only when a value changed.
            int minutesWhole = (int)Math.Round(minutes);
            int secondsWhole = (int)Math.Round(seconds);
            if (minutesWhole == Settings.WindowMinutes && secondsWhole == Settings.IntervalSeconds) return;
            Settings.WindowMinutes = minutesWhole;
            Settings.IntervalSeconds = secondsWhole;
            Settings.Save();
        }

        private MeasurementOptions Refuse(string message, Control focus)
        {
            // Shows the message both in the left panel and in the info bar. A text box also gets
            // focus with its text selected, so it can be retyped. Returning null lets callers
            // write "return Refuse(...)".
            _panelError.Text = message;
            ShowInfo(L.Get("Err_Title") + ": " + message, true);
            if (focus is TextBox t) { t.Focus(); t.SelectAll(); } else focus?.Focus();
            return null;
        }

        /// <summary>
        /// Writes the bottom line only where text, color or font actually change.
        /// </summary>
        private void ShowInfo(string text, bool error)
        {
            var font = error ? Theme.UiBold : Theme.Ui;
            var color = error ? Theme.Bad : Theme.InfoInk;
            // Writing Text repaints the bar even when the value is identical; write only a real change.
            if (_info.Text != text) _info.Text = text;
            if (_info.ForeColor != color) _info.ForeColor = color;
            // Fonts are compared by reference, so the font is only reassigned when a different
            // Theme instance is chosen.
            if (!ReferenceEquals(_info.Font, font)) _info.Font = font;
        }

        private async void StartMeasurement()
        {
            // Ignored while a run is active, or when the window input fails validation.
            if (_cts != null) return;
            var options = ReadOptions();
            if (options == null) return;

            // Servers the farm reports as down are not measured.
            var targets = _servers.Where(s => !s.Down).Select(s =>
            {
                var t = new ServerTarget(s.Name);
                t.Stores.AddRange(s.Stores);
                return t;
            }).ToList();
            // When every listed server is down, nothing starts and the user is told why.
            if (targets.Count == 0) { Refuse(L.Get("Err_AllDown"), _add); return; }

            // Clearing the old result first makes SetRunning keep save and copy disabled during
            // the run.
            _run = null;
            _loaded = null;
            _live.Clear();
            foreach (var t in targets)
                _live[t.ComputerName] = new LiveState { Planned = options.SampleCount };
            SetRunning(true);
            ShowInfo(L.Get("Info_Measuring"), false);
            RenderLive();

            _cts = new CancellationTokenSource();
            // Progress<T> created on the UI thread posts each report back to it, so OnProgress can
            // touch _live and the flag without locking.
            var progress = new Progress<MeasurementProgress>(OnProgress);
            try
            {
                var run = await new MeasurementEngine().RunAsync(targets, options, progress, _cts.Token);
                // The run is assessed before it is stored, so RenderResult always finds verdicts.
                new Assessor().Assess(run);
                _run = run;
            }
            finally
            {
                // The finally block releases the token and restores the controls even when
                // RunAsync throws. RenderResult is reached only when the run returned.
                _cts.Dispose();
                _cts = null;
                SetRunning(false);
            }
            RenderResult();
        }

        private bool Busy => _cts != null;
        /// <summary>
        /// Only signals cancellation. The cleanup happens in StartMeasurement's finally block.
        /// </summary>
        private void CancelRun() => _cts?.Cancel();

        private void OnProgress(MeasurementProgress p)
        {
            // Reports for computers without a live entry are dropped.
            if (!_live.TryGetValue(p.ComputerName, out var v)) return;
            v.Stage = p.Stage;
            v.Done = p.SamplesDone;
            v.Planned = p.SamplesPlanned;
            if (p.LatestSample != null)
            {
                // The value is divided by 1048576 to turn bytes into MB, so 52428800 bytes/s
                // becomes 50. A sample without stores adds 0.
                v.Latest = p.LatestSample;
                // The read rate of the busiest store, in MB/s.
                v.Series.Add(p.LatestSample.Stores.Count > 0
                    ? p.LatestSample.Stores.Values.Max(x => x.ReadBytesPerSec) / 1048576.0 : 0);
            }
            _liveDirty = true; // coalesced at the 200 ms flush tick
        }

        private void SetRunning(bool running)
        {
            // Switches the main button between start and cancel, and sets the enabled state of
            // every control that must not change mid-run.
            _start.Text = L.Get(running ? "Rail_Cancel" : "Rail_Start");
            Theme.Style(_start, !running);
            _miStart.Enabled = !running;
            _miCancel.Enabled = running;
            _miOpen.Enabled = !running;
            foreach (var c in new Control[] { _add, _remove, _duration, _interval, _list })
                c.Enabled = !running;
            // During a run the farm controls are off. Afterwards they follow the farm's
            // availability, which the Shown handler found.
            _farm.Enabled = _miFarm.Enabled = !running && _farmAvailable;
            // Save and copy are enabled only when idle with a result.
            _saveJson.Enabled = _copyReport.Enabled = _miSave.Enabled = _miCopy.Enabled = !running && _run != null;
            _headerStatus.Text = L.Get(running ? "Header_Measuring" : "Header_Ready");
            // The list is redrawn so DrawServerItem picks up the new enabled state for its text
            // color.
            _list.Invalidate();
            // While running, live rows are redrawn on the flush timer.
            if (running)
            {
                // Clears any leftover flag before the timer starts.
                _liveDirty = false;
                _liveFlush.Start();
            }
            else _liveFlush.Stop();
        }

        // ------------------------------------------------------------ rendering

        private void ShowIdle()
        {
            // Draws one row per listed server without figures. The subline shows "no store", the
            // single path, or the store count.
            _meta.Text = L.Get("Main_MetaIdle");
            _table.SetRows(_servers.Select(s => new RowView
            {
                Server = s.Name,
                Subline = s.Stores.Count == 0 ? L.Get("Sub_NoStore") : s.Stores.Count == 1 ? s.Stores[0].Path : L.Get("Sub_Stores", s.Stores.Count),
                VerdictText = "",
            }));
            _notes.SetNotes(new NoteView[0]);
            _summary.Text = _servers.Count == 0 ? L.Get("Table_Empty") : L.Get("Summary_Idle", _servers.Count);
            _status.Text = L.Get("Status_Ready");
            _headerStatus.Text = L.Get("Header_Ready");
            ShowInfo(IdleInfo(), false);
        }

        private void ShowDemo()
        {
            // Fills the list with the demo servers and the table with fixed demo rows and notes.
            // No run is set, so save and copy stay disabled.
            foreach (var row in DemoData.Rows()) _servers.Add(new ServerEntry { Name = row.Server });
            RefreshList();
            int planned = MeasurementOptions.StandardSampleCount;
            _meta.Text = L.Get("Main_MetaDone", DateTime.Now.ToString("g", System.Globalization.CultureInfo.CurrentCulture), planned);
            _table.SetRows(DemoData.Rows());
            _notes.SetNotes(DemoData.Notes());
            _summary.Text = L.Get("Status_Summary", 4, 1);
            _status.Text = L.Get("Status_Running", planned, planned) + "   ·   " + L.Get("Status_WindowDone", "15:00");
            _headerStatus.Text = L.Get("Header_Ready");
            ShowInfo(IdleInfo(), false);
        }

        private void RenderLive()
        {
            // Totals over all live servers. For example, two servers that each plan 60 samples,
            // with 10 and 12 done, show 22 of 120.
            int done = _live.Values.Sum(v => v.Done);
            int planned = _live.Values.Sum(v => v.Planned);
            _meta.Text = L.Get("Main_MetaRunning", done, planned);
            _status.Text = L.Get("Status_Running", done, planned);
            _summary.Text = L.Get("Main_MetaRunning", done, planned);
            // Only servers that are being measured appear, in list order, with an unassessed
            // verdict.
            _table.SetRows(_servers.Where(s => _live.ContainsKey(s.Name)).Select(s =>
            {
                var v = _live[s.Name];
                var row = new RowView
                {
                    Server = s.Name,
                    VerdictText = Texts.Verdict(Verdict.Unassessed),
                    Subline = v.Stage == ProgressStage.Connecting
                        ? L.Get("Sub_Connecting") : L.Get("Sub_Sampling", v.Done, v.Planned),
                };
                // Available memory and the sparkline appear once the first sample has arrived.
                if (v.Latest != null)
                {
                    row.Available = Texts.GbFine(v.Latest.AvailableBytes);
                    row.Series = v.Series;
                }
                return row;
            }));
            _notes.SetNotes(new NoteView[0]);
        }

        private void RenderResult()
        {
            // Draws the result of a fresh run or a loaded file: one row and at most one note per
            // server, then the meta, summary, status and info texts. At the end it enables save
            // and copy and raises RunFinished.
            if (_run == null) return;
            var rows = new List<RowView>();
            var notes = new List<NoteView>();
            foreach (var r in _run.Results)
            {
                var row = new RowView
                {
                    Result = r,
                    Server = r.ComputerName,
                    Subline = Texts.StoreSubline(r, SizingVDisksOf(r), SiteVDisksOf(r)),
                    Ram = r.TotalPhysicalMemory > 0 ? Texts.Gb(r.TotalPhysicalMemory) : "",
                    Verdict = r.Verdict,
                    VerdictText = Texts.Ram(r.RamVerdict),
                    RamState = r.RamVerdict,
                    Provisional = r.Provisional,
                    StoreReads = Texts.StoreReadsCell(r),
                    StoreReadsRate = Texts.StoreReadsRateCell(r),
                    // Not applicable when the host was not measured or none of its stores was.
                    StoreNa = r.Status != ResultStatus.Completed
                        || !r.Stores.Any(s => s.State == StoreMeasureState.Measured),
                    NetworkSent = Texts.NetworkSentCell(r),
                    NetworkSentRate = Texts.NetworkSentRateCell(r),
                    NetworkNa = r.Status != ResultStatus.Completed || r.NetworkSentBytesInWindow == null,
                    // What the physical memory holds compared with its whole Citrix need,
                    // and against what is still needed for the vDisks in use.
                    TotalBytes = r.TotalPhysicalMemory,
                    CitrixBytes = CitrixSizing.RecommendedBytes(SiteVDisksOf(r)),
                    CitrixTodayBytes = CitrixSizing.RecommendedBytes(SizingVDisksOf(r)),
                    Available = r.MeanAvailableBytes.HasValue ? Texts.GbFine(r.MeanAvailableBytes.Value) : null,
                    AvailablePercent = r.MeanAvailableBytes.HasValue ? Texts.Percent(r.AvailablePercent.Value) : null,
                    Split = r.MemorySplitOf(),
                };
                // Only measured stores count. With none, or when the host is not completed, the
                // row has no sparkline or mean.
                var stores = r.Stores.Where(s => s.State == StoreMeasureState.Measured).ToList();
                if (r.Status == ResultStatus.Completed && stores.Count > 0)
                {
                    // Sparkline from the store that is read hardest.
                    var busiest = stores.OrderByDescending(s => s.MeanReadBytesPerSec ?? 0).First();
                    // A sample that lacks the busiest store's path contributes 0 to the sparkline.
                    row.Series = r.Samples.Select(s => s.Stores.TryGetValue(busiest.Spec.Path, out var b)
                        ? b.ReadBytesPerSec / 1048576.0 : 0).ToList();
                    row.Mean = busiest.MeanReadBytesPerSec / 1048576.0;
                }
                rows.Add(row);
                // The note label is the short host name before the first dot.
                string label = r.ComputerName.Split('.')[0];
                // A quiet verdict gets an explanation built from the run-comparison thresholds.
                // Otherwise a recommendation note appears unless it is None, and it is emphasised
                // when the RAM verdict is TooLittle.
                if (r.RamVerdict == RamVerdict.Quiet)
                {
                    notes.Add(new NoteView { Label = label, Text = L.Get("Ram_QuietWhyFree", RunComparison.MinimumRuns, (int)RunComparison.MinimumSpan.TotalDays) });
                }
                else if (r.Recommendation != Recommendation.None)
                {
                    notes.Add(new NoteView { Label = label,
                        Emphasis = r.RamVerdict == RamVerdict.TooLittle,
                        Text = Texts.Recommendation(r.Recommendation) });
                }
            }
            UpdateVDiskHint();
            notes.AddRange(FarmNotes());
            notes.AddRange(RetryNotes());
            _table.SetRows(rows);
            _notes.SetNotes(notes);

            string when = _run.FinishedAt.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            // A loaded file names its file, a cancelled run says so, and a finished run shows the
            // planned sample count.
            _meta.Text = _loaded != null
                ? L.Get("Main_MetaLoaded", _loaded.FileName, when, _run.Options.SampleCount)
                : _run.Cancelled ? L.Get("Main_MetaCancelled", when) : L.Get("Main_MetaDone", when, _run.Options.SampleCount);
            int incomplete = _run.Results.Count(r => r.Verdict == Verdict.Incomplete);
            _summary.Text = L.Get("Status_Summary", _run.Results.Count, incomplete);
            // Samples taken are shown against those planned, followed by the window as m:ss, for
            // example "15:00" for 15 minutes, or by the cancelled text.
            _status.Text = L.Get("Status_Running",
                _run.Results.Sum(r => r.Samples.Count), _run.Results.Sum(r => r.PlannedSamples))
                + "   ·   " + (_run.Cancelled
                    ? L.Get("Status_WindowCancelled") : L.Get("Status_WindowDone", _run.Options.Duration.ToString(@"m\:ss")));
            // A loaded file shows the tool version that wrote it, plus the schema version when it
            // was only partly readable. Otherwise the footnote returns.
            ShowInfo(_loaded == null ? IdleInfo() : _loaded.Partial ? L.Get("Info_LoadedPartial", _loaded.ToolVersion, _loaded.SchemaVersion)
                     : L.Get("Info_Loaded", _loaded.ToolVersion), false);
            _saveJson.Enabled = _copyReport.Enabled = _miSave.Enabled = _miCopy.Enabled = true;
            RunFinished?.Invoke(this, EventArgs.Empty);
        }

        private void OpenMeasurement()
        {
            // Opening is blocked while a run is active. LoadFile reports read errors on screen
            // itself.
            if (_cts != null) return;
            using (var dlg = new OpenFileDialog
            {
                Filter = L.Get("Json_Filter"),
                Title = L.Get("Json_OpenTitle"),
                CheckFileExists = true,
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Loads a result file; on bad data it tells the user on screen instead of throwing.
        /// </summary>
        public bool LoadFile(string path) => LoadFile(path, false, true);

        /// <summary>
        /// Only the listed read and format exceptions are reported on screen. On success the run,
        /// farm info and server list are replaced by the file's content, and the live state is
        /// cleared. With anonymize set, names are masked before anything is kept, and a placeholder
        /// replaces the file name.
        /// </summary>
        private bool LoadFile(string path, bool anonymize, bool show)
        {
            ResultJson.LoadedRun loaded;
            try { loaded = ResultJson.Deserialize(System.IO.File.ReadAllText(path)); }
            catch (Exception ex) when (ex is FormatException || ex is System.IO.IOException
                                       || ex is UnauthorizedAccessException || ex is ArgumentException
                                       || ex is NotSupportedException)
            {
                var message = L.Get("Err_OpenFailed", Texts.ReadFailure(ex));
                _panelError.Text = message;
                ShowInfo(message, true);
                return false;
            }
            _panelError.Text = "";
            // A loaded file is assessed again with this tool's own rules, so the same
            // numbers never come out with two different verdicts depending on the tool
            // version that wrote the file.
            if (anonymize) Anonymizer.Apply(loaded.Run, loaded.Farm);
            _run = loaded.Run;
            _farmInfo = loaded.Farm;
            new Assessor().Assess(loaded.Run);
            _loaded = new LoadedFile
            {
                FileName = anonymize ? L.Get("Play_AnonFile") : System.IO.Path.GetFileName(path),
                ToolVersion = string.IsNullOrWhiteSpace(loaded.ToolVersion) ? "?" : loaded.ToolVersion,
                SchemaVersion = loaded.SchemaVersion,
                Partial = loaded.Partial,
            };
            // The server list is rebuilt from the results, each entry with the store specs it was
            // measured with.
            _live.Clear();
            _servers.Clear();
            foreach (var r in loaded.Run.Results)
            {
                var entry = new ServerEntry { Name = r.ComputerName };
                entry.Stores.AddRange(r.Stores.Select(s => s.Spec));
                _servers.Add(entry);
            }
            RefreshList();
            // With show false, the run and list are taken over but nothing is rendered.
            // LoadPreview relies on this path.
            if (!show) return true;
            RenderResult();
            _status.Text = L.Get("Msg_Loaded", _loaded.FileName, loaded.Run.Results.Count);
            return true;
        }

        private void SaveJson()
        {
            // The proposed file name carries the run's finish time as yyyyMMdd-HHmm. The farm info
            // is saved too, so loading the file restores the sizing numbers.
            if (_run == null) return;
            using (var dlg = new SaveFileDialog
            {
                Filter = L.Get("Json_Filter"),
                FileName = "pvs-ram-health-check-" + _run.FinishedAt.ToString("yyyyMMdd-HHmm") + ".json",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                System.IO.File.WriteAllText(dlg.FileName, ResultJson.Serialize(_run, _version, _farmInfo));
                _status.Text = L.Get("Msg_Saved", System.IO.Path.GetFileName(dlg.FileName));
            }
        }

        private void CopyReport()
        {
            if (_run == null) return;
            // Copies a text report of the shown run to the clipboard.
            Clipboard.SetText(Texts.Report(_run, FarmNotes().Select(n => n.Text).ToList()));
            _status.Text = L.Get("Msg_Copied");
        }

        /// <summary>Shows which vDisk counts the current server set produces.</summary>
        private void UpdateVDiskHint()
        {
            List<int> needed;
            List<int> active;
            // Takes the counts from the shown run when there is one, otherwise from the farm
            // servers that are not down. Only distinct positive counts are kept, in ascending
            // order. For example, needed [2, 4] and active [5] give "2-4" and "5".
            if (_run != null)
            {
                needed = _run.Results.Select(SizingVDisksOf).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
                active = _run.Results.Select(SiteVDisksOf).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
            }
            else if (_farmInfo != null)
            {
                var onServers = _farmInfo.Servers.Where(x => x.State != ServerState.Down).ToList();
                needed = onServers.Select(x => _farmInfo.SizingVDiskCount(x, 1)).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
                active = onServers.Select(x => SiteVDisksOf(_farmInfo, x)).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
            }
            else { needed = active = new List<int>(); }
            // When either list is empty, the unknown text is shown instead of counts.
            if (needed.Count == 0 || active.Count == 0)
            {
                // Nothing known yet: say so instead of showing counts.
                _vdiskHint.Text = L.Get("Rail_VDisksUnknown");
                return;
            }
            _vdiskHint.Text = L.Get("Rail_VDisksOk", Span(needed), Span(active));
        }

        private void UpdateWindowHelp()
        {
            string samples = "-";
            // Counts whole samples. For example, 15 minutes at 15 s gives 60, and 10 minutes at 7
            // s gives 600/7, floored to 85. Text that does not parse, or a value that is zero or
            // negative, shows "-".
            if (double.TryParse(_duration.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var minutes)
                && double.TryParse(_interval.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var seconds)
                && seconds > 0 && minutes > 0)
                samples = Math.Floor(minutes * 60 / seconds).ToString(System.Globalization.CultureInfo.CurrentCulture);
            _windowHelp.Markup = L.Get("Rail_WindowHelp", samples);
        }

        /// <summary>
        /// Line breaks are removed so the footnote fits the single-line info bar.
        /// </summary>
        private static string IdleInfo() => L.Get("Rail_Footnote").Replace("\r", "").Replace("\n", " ");

        /// <summary>Saves the choice and asks the shell to restart; the language can only change before a run.</summary>
        private void SwitchLanguage(string lang)
        {
            // Choosing the current language, or choosing any language while a run is active, does
            // nothing. Otherwise the choice is saved and the form closes, so the caller can read
            // RequestedLanguage.
            if (lang == L.Language || Busy) return;
            Settings.Language = lang;
            Settings.Save();
            RequestedLanguage = lang;
            Close();
        }

        private void ShowAbout()
        {
            using (var dlg = new AboutDialog(_version))
                dlg.ShowDialog(this);
        }
    }
}
