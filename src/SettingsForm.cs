/*
 * Shows a fixed-size dialog for editing screensaver settings, with a live WebView2 preview. The
 * constructor loads the saved Settings and the catalog once, lays out the controls, and fills them
 * from the settings while _loading is true, so that preview refreshes are held off. Filter and
 * selection changes restart a 400 ms debounce timer. Its tick builds a throwaway Settings from the
 * controls and navigates the preview to the player URL. The preview stays inert until the
 * asynchronous WebView2 attach sets _thumbReady. Save copies the controls into the loaded
 * settings, and Install registers the screensaver with the chosen idle time.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelveRix.Screensaver;

sealed class SettingsForm : Form
{
    /// <summary>
    /// Converts 96-DPI design units to device pixels: at 144 DPI, S(16) = 16 * 144 / 96 = 24. Until
    /// the constructor reads the real DPI, _dpi is 96, so any call made before that returns the
    /// input unchanged.
    /// </summary>
    int S(int units) => (int)Math.Round(units * _dpi / 96.0);

    /// <summary>
    /// Both are loaded once per form; _all is the unfiltered source for every ApplyFilter pass.
    /// </summary>
    readonly Settings _settings = Settings.Load();
    readonly List<BackgroundEntry> _all = Catalog.Load().Backgrounds;

    readonly TextBox _search   = new();
    readonly ListBox _list     = new();
    readonly Label _listCount  = new();
    readonly CheckBox _light   = new() { Text = "Light" };
    readonly CheckBox _medium  = new() { Text = "Medium" };
    readonly CheckBox _heavy   = new() { Text = "Heavy" };
    readonly ComboBox _tech    = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    readonly RadioButton _rotate = new() { Text = "Shuffle everything that matches" };
    readonly RadioButton _pin    = new() { Text = "Only the selected background" };
    readonly NumericUpDown _seconds = new() { Minimum = 10, Maximum = 3600, Increment = 30 };
    readonly ComboBox _fps      = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _quality  = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _secondary = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _theme    = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox _clock    = new() { Text = "Show the time and date" };
    readonly CheckBox _title    = new() { Text = "Show each background's name briefly" };
    readonly NumericUpDown _idle = new() { Minimum = 1, Maximum = 120 };

    readonly Button _install   = new();
    readonly Label _status     = new();

    readonly WebView2 _thumb   = new();
    readonly Label _thumbNote  = new();
    /// <summary>
    /// Coalesces bursts of selection or filter changes into one preview navigation 400 ms after the
    /// last one.
    /// </summary>
    readonly System.Windows.Forms.Timer _thumbDebounce = new() { Interval = 400 };
    /// <summary>
    /// Set only after Host.AttachAsync succeeds; RefreshThumb does nothing while it is false.
    /// </summary>
    bool _thumbReady;
    /// <summary>
    /// True while LoadFromSettings assigns control values, so their change handlers skip the
    /// debounce and the immediate refreshes.
    /// </summary>
    bool _loading = true;
    int _dpi = 96;

    internal SettingsForm()
    {
        Text = "telveRix Screensaver";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Scaling is done by hand through S, so WinForms auto-scaling is off to avoid scaling
        // twice.
        AutoScaleMode = AutoScaleMode.None;
        // Comfortable reading size at 100%; ClientSize below is in device pixels.
        Font = SystemFonts.MessageBoxFont ?? Font;
        // DPI must be known before the first S call that matters; the fractional DpiX is rounded.
        using (var g = CreateGraphics()) _dpi = (int)Math.Round(g.DpiX);
        // Provisional size; BuildLayout replaces it with one computed from where the controls
        // actually land.
        ClientSize = new Size(S(980), S(646));

        BuildLayout();
        LoadFromSettings();
        _loading = false;
        // Runs after _loading is cleared, so it starts the debounce timer. The Tick handler below
        // is still attached before any tick can fire, because the timer only ticks from the
        // message loop.
        ApplyFilter();

        _thumbDebounce.Tick += (_, _) => { _thumbDebounce.Stop(); RefreshThumb(); };

        // Fire-and-forget; InitThumbAsync catches its own failures and reports them in the note
        // label.
        _ = InitThumbAsync();

        UpdateStatus();
    }

    void BuildLayout()
    {
        // Layout runs top-down in two columns: y ends at the bottom of the left column and ry at
        // the bottom of the right one. The action row goes below whichever is lower.
        int lm = S(16), y, row = S(26);
        int leftW = S(420), rightX = lm + leftW + S(20), rightW = S(408);
        int ry = 0;

        Controls.Add(CreateLabel("Background", lm, lm));
        _search.SetBounds(lm, lm + S(24), leftW, row);
        _search.PlaceholderText = $"Search {_all.Count} backgrounds by name, palette or tag";
        _search.TextChanged += (_, _) => ApplyFilter();
        Controls.Add(_search);

        int wy = lm + S(60);
        var weightLabel = CreateCaptionLabel("Runtime cost", lm, wy + S(4));
        Controls.Add(weightLabel);
        // The checkboxes start at least 96 units from the margin, or further if the caption is
        // wider.
        int wx = lm + Math.Max(S(96), weightLabel.PreferredWidth + S(12));
        foreach (var w in new[] { _light, _medium, _heavy })
        {
            w.AutoSize = true;
            w.SetBounds(wx, wy + S(2), 0, 0);
            w.CheckedChanged += (_, _) => ApplyFilter();
            Controls.Add(w);
            // Each checkbox sizes itself, and the next one starts 10 units after its preferred
            // width.
            wx += w.PreferredSize.Width + S(10);
        }

        int techY = wy + S(30);
        var techLabel = CreateCaptionLabel("Technique", lm, techY + S(5));
        Controls.Add(techLabel);
        _tech.SetBounds(lm + Math.Max(S(96), techLabel.PreferredWidth + S(12)), techY, S(180), row);
        // Item order is relied on by index in LoadFromSettings, CollectInto and ApplyFilter: 0
        // means all, then 1 css, 2 canvas, 3 three, 4 glsl.
        _tech.Items.AddRange(new object[] { "All techniques", "CSS", "Canvas 2D", "Three.js", "GLSL shader" });
        _tech.SelectedIndexChanged += (_, _) => ApplyFilter();
        Controls.Add(_tech);

        int listY = techY + S(36);
        int listH = S(340);
        _list.SetBounds(lm, listY, leftW, listH);
        // Lets the list keep exactly listH instead of snapping to a whole number of rows.
        _list.IntegralHeight = false;
        // Restarting rather than just starting the timer means holding an arrow key gives one
        // refresh after the keys stop.
        _list.SelectedIndexChanged += (_, _) => { if (!_loading) { _thumbDebounce.Stop(); _thumbDebounce.Start(); } };
        Controls.Add(_list);

        int countY = listY + listH + S(6);
        _listCount.SetBounds(lm, countY, leftW, S(20));
        _listCount.ForeColor = SystemColors.GrayText;
        Controls.Add(_listCount);

        int chkY = countY + S(26);
        _clock.SetBounds(lm, chkY, leftW, S(22));
        // The clock refreshes at once, without the debounce. The title checkbox below has no
        // handler, so toggling it does not change the preview.
        _clock.CheckedChanged += (_, _) => { if (!_loading) RefreshThumb(); };
        Controls.Add(_clock);
        chkY += S(26);
        _title.SetBounds(lm, chkY, leftW, S(22));
        Controls.Add(_title);

        y = chkY + S(22);

        // ---- Right: preview + playback + cost ----
        Controls.Add(CreateLabel("Preview", rightX, lm));
        // Keeps the preview at 16:9: at 96 DPI, 408 * 9 / 16 = 229.5, which Math.Round rounds to
        // 230.
        int thumbH = (int)Math.Round(rightW * 9 / 16.0);
        _thumb.SetBounds(rightX, lm + S(24), rightW, thumbH);
        _thumb.DefaultBackgroundColor = Color.FromArgb(6, 7, 12);
        Controls.Add(_thumb);
        // The note label covers the same rectangle and is brought to the front; it hides the
        // WebView2 until the attach succeeds or explains why it failed.
        _thumbNote.SetBounds(rightX, lm + S(24), rightW, thumbH);
        _thumbNote.TextAlign = ContentAlignment.MiddleCenter;
        _thumbNote.BackColor = Color.FromArgb(6, 7, 12);
        _thumbNote.ForeColor = Color.Gainsboro;
        _thumbNote.Text = "Starting preview...";
        Controls.Add(_thumbNote);
        _thumbNote.BringToFront();

        ry = lm + S(24) + thumbH + S(16);
        Controls.Add(CreateLabel("Playback", rightX, ry));
        ry += S(24);
        _rotate.SetBounds(rightX, ry, rightW, S(22));
        // Only _rotate gets a handler; because the two radio buttons are exclusive, checking _pin
        // also unchecks _rotate and fires it.
        _rotate.CheckedChanged += (_, _) => OnModeChanged();
        Controls.Add(_rotate);
        ry += S(26);
        _pin.SetBounds(rightX, ry, rightW, S(22));
        Controls.Add(_pin);
        ry += S(30);
        var secLabel = CreateCaptionLabel("Change every", rightX + S(4), ry + S(5));
        Controls.Add(secLabel);
        int sx = rightX + S(4) + secLabel.PreferredWidth + S(10);
        _seconds.SetBounds(sx, ry, S(72), row);
        Controls.Add(_seconds);
        Controls.Add(CreateCaptionLabel("seconds", sx + S(80), ry + S(5)));
        ry += S(36);

        Controls.Add(CreateLabel("Cost", rightX, ry));
        ry += S(24);
        int fieldX = rightX + S(4), labelW = S(104), fieldW = S(200);
        // Local helper that captures ry and moves it down 30 units per labelled row.
        void AddLabeledField(string caption, Control control)
        {
            Controls.Add(CreateCaptionLabel(caption, fieldX, ry + S(5)));
            control.SetBounds(fieldX + labelW, ry, fieldW, row);
            Controls.Add(control);
            ry += S(30);
        }
        // The order of these three lists is mapped by index in LoadFromSettings and CollectInto;
        // the Other screens and Colours items follow the SecondaryMode and ThemeMode values.
        _fps.Items.AddRange(new object[] { "20 fps (quietest)", "30 fps (recommended)", "60 fps (smoothest)" });
        AddLabeledField("Frame rate", _fps);
        _quality.Items.AddRange(new object[] { "1x (cheapest)", "1.5x (recommended)", "2x (sharpest)" });
        AddLabeledField("Sharpness", _quality);
        _secondary.Items.AddRange(new object[] { "Black", "One still frame", "Full animation" });
        AddLabeledField("Other screens", _secondary);
        _theme.Items.AddRange(new object[] { "Dark", "Light", "Follow Windows" });
        _theme.SelectedIndexChanged += (_, _) => { if (!_loading) RefreshThumb(); };
        AddLabeledField("Colours", _theme);

        // ---- Bottom: actions ----
        int actions = Math.Max(y, ry) + S(14);
        // The actions row sits 14 units below the taller column; bh is the height shared by every
        // button.
        int bh = S(28);
        var idleLabel = CreateCaptionLabel("Start after", lm, actions + S(6));
        Controls.Add(idleLabel);
        int ix = lm + idleLabel.PreferredWidth + S(8);
        _idle.SetBounds(ix, actions + S(2), S(56), row);
        Controls.Add(_idle);
        ix += S(64);
        var idleUnit = CreateCaptionLabel("minutes idle", ix, actions + S(6));
        Controls.Add(idleUnit);
        ix += idleUnit.PreferredWidth + S(16);

        _install.SetBounds(ix, actions, S(168), bh);
        _install.Text = "Set as my screensaver";
        _install.Click += (_, _) => DoInstall();
        Controls.Add(_install);
        ix += S(176);
        var winSettings = new Button { Text = "Windows settings..." };
        winSettings.SetBounds(ix, actions, S(140), bh);
        winSettings.Click += (_, _) =>
        {
            // A failure here is only logged; the user sees nothing.
            try { Installer.OpenWindowsDialog(); }
            catch (Exception ex) { Host.Log("open desk.cpl failed: " + ex.Message); }
        };
        Controls.Add(winSettings);
        ix += S(148);
        var fullscreenTest = new Button { Text = "Full-screen test" };
        fullscreenTest.SetBounds(ix, actions, S(130), bh);
        fullscreenTest.Click += (_, _) => RunFullScreenTest();
        Controls.Add(fullscreenTest);

        int statusY = actions + bh + S(10);
        _status.SetBounds(lm, statusY + S(6), S(520), S(20));
        _status.ForeColor = SystemColors.GrayText;
        Controls.Add(_status);

        // Right edge of the preview column plus a margin; it right-aligns Save and Cancel and sets
        // the final width.
        int rightEdge = rightX + rightW + lm;
        var ok = new Button { Text = "Save", DialogResult = DialogResult.OK };
        ok.SetBounds(rightEdge - lm - S(200), statusY, S(94), bh);
        // SaveToSettings reports its own errors in a message box, so the form closes even when
        // saving failed.
        ok.Click += (_, _) => { SaveToSettings(); Close(); };
        Controls.Add(ok);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(rightEdge - lm - S(98), statusY, S(94), bh);
        cancel.Click += (_, _) => Close();
        Controls.Add(cancel);

        AcceptButton = ok;
        CancelButton = cancel;
        // Final size, fitted to the layout rather than to the provisional constructor size.
        ClientSize = new Size(rightEdge, statusY + bh + lm);

        // With no catalog entries, ApplyFilter and InitThumbAsync return early, so this message
        // stays on the preview area.
        if (_all.Count == 0)
        {
            _thumbNote.Text = "No backgrounds found.\n\nThe content folder is missing from\n" + Host.ContentDir;
            _list.Enabled = false;
            _search.Enabled = false;
        }
    }

    internal static Label CreateCaptionLabel(string text, int x, int y) => new()
    {
        Text = text, Left = x, Top = y, AutoSize = true, ForeColor = SystemColors.GrayText,
    };
    /// <summary>
    /// Creates a new bold Font from the form's font on each call.
    /// </summary>
    Label CreateLabel(string text, int x, int y) => new()
    {
        Text = text, Left = x, Top = y, AutoSize = true,
        Font = new Font(Font, FontStyle.Bold),
    };

    // ------------------------------------------------------------------ values ---

    void LoadFromSettings()
    {
        // Each weight box is checked by exact string match against the saved list.
        _light.Checked = _settings.Weights.Contains("light");
        _medium.Checked = _settings.Weights.Contains("medium");
        _heavy.Checked = _settings.Weights.Contains("heavy");
        // Only a single saved technique selects its own entry; zero or several saved techniques
        // show "All techniques".
        _tech.SelectedIndex = _settings.Techs.Count == 1 ? _settings.Techs[0] switch
        {
            "css" => 1, "canvas" => 2, "three" => 3, "glsl" => 4, _ => 0,
        } : 0;

        // A saved slug means pinned mode; an empty slug means shuffle.
        _pin.Checked = _settings.Slug.Length > 0;
        _rotate.Checked = !_pin.Checked;
        // A stored 0 becomes 300 seconds, then the value is clamped to 10..3600, so 5 becomes 10
        // and 7200 becomes 3600.
        _seconds.Value = Math.Clamp(_settings.ShuffleSeconds == 0 ? 300 : _settings.ShuffleSeconds,
            (int)_seconds.Minimum, (int)_seconds.Maximum);

        // Stored values are bucketed to the nearest offered option: 25 fps selects 30, 50 selects
        // 60.
        _fps.SelectedIndex = _settings.Fps <= 20 ? 0 : _settings.Fps <= 45 ? 1 : 2;
        // Same bucketing for Dpr: 1.3 selects 1.5x and 1.8 selects 2x.
        _quality.SelectedIndex = _settings.Dpr < 1.25 ? 0 : _settings.Dpr < 1.75 ? 1 : 2;
        // Enum values are used directly as item indexes, matching the combo item order.
        _secondary.SelectedIndex = (int)_settings.Secondary;
        _theme.SelectedIndex = (int)_settings.Theme;
        _clock.Checked = _settings.ShowClock;
        _title.Checked = _settings.ShowTitle;
        // The idle time comes from Installer, not from Settings.
        _idle.Value = Installer.IdleMinutes();
    }

    void CollectInto(Settings s)
    {
        s.Weights = new List<string>();
        if (_light.Checked) s.Weights.Add("light");
        if (_medium.Checked) s.Weights.Add("medium");
        if (_heavy.Checked) s.Weights.Add("heavy");
        // If no weight is ticked, light and medium are saved, while ApplyFilter treats no ticks as
        // every weight.
        if (s.Weights.Count == 0) s.Weights = new() { "light", "medium" };

        // Index 0, or any unmapped index, gives an empty list.
        s.Techs = _tech.SelectedIndex switch
        {
            1 => new() { "css" },
            2 => new() { "canvas" },
            3 => new() { "three" },
            4 => new() { "glsl" },
            _ => new(),
        };

        // The pinned slug is whatever is highlighted in the list; with nothing selected it saves
        // an empty slug, which LoadFromSettings later reads as shuffle.
        s.Slug = _pin.Checked ? (_list.SelectedItem as BackgroundEntry)?.Slug ?? "" : "";
        s.ShuffleSeconds = (int)_seconds.Value;
        s.Fps = _fps.SelectedIndex switch { 0 => 20, 1 => 30, _ => 60 };
        s.Dpr = _quality.SelectedIndex switch { 0 => 1.0, 1 => 1.5, _ => 2.0 };
        // Math.Max turns -1 (no selection) into the first enum value.
        s.Secondary = (SecondaryMode)Math.Max(0, _secondary.SelectedIndex);
        s.Theme = (ThemeMode)Math.Max(0, _theme.SelectedIndex);
        s.ShowClock = _clock.Checked;
        s.ShowTitle = _title.Checked;
    }

    void SaveToSettings()
    {
        // CollectInto only sets the fields it knows about, so other fields keep their loaded
        // values.
        CollectInto(_settings);
        try
        {
            _settings.Save();
            // Install runs again only if already registered, to push the new idle time; save and
            // install failures share the message below.
            if (Installer.IsInstalled()) Installer.Install((int)_idle.Value);   // refresh idle period
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save settings.\n\n" + ex.Message, "telveRix Screensaver",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void OnModeChanged()
    {
        // The interval only matters while shuffling. During load this also sets the initial
        // enabled state, and RefreshThumb returns early then.
        _seconds.Enabled = _rotate.Checked;
        RefreshThumb();
    }

    // ------------------------------------------------------------- catalog list ---

    void ApplyFilter()
    {
        // With an empty catalog the list stays empty and disabled.
        if (_all.Count == 0) return;

        string needle = _search.Text.Trim();
        var weights = new List<string>();
        if (_light.Checked) weights.Add("light");
        if (_medium.Checked) weights.Add("medium");
        if (_heavy.Checked) weights.Add("heavy");
        string? tech = _tech.SelectedIndex switch { 1 => "css", 2 => "canvas", 3 => "three", 4 => "glsl", _ => null };

        // Keeps the selection across refilters: on the first pass nothing is selected yet, so the
        // saved slug is used.
        string previous = (_list.SelectedItem as BackgroundEntry)?.Slug ?? _settings.Slug;
        // An empty weight set or a null technique means no restriction on that field.
        var shown = _all.Where(b => b.Matches(needle)
            && (weights.Count == 0 || weights.Contains(b.Weight))
            && (tech == null || b.Tech == tech)).ToArray();

        // Suspends repainting while the whole list is replaced.
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Items.AddRange(shown);
        _list.EndUpdate();
        _listCount.Text = shown.Length == _all.Count
            ? $"{shown.Length} backgrounds"
            : $"{shown.Length} of {_all.Count} backgrounds match";

        // Reselects the previous background if it still matches, otherwise the first row; if
        // nothing matches, nothing is selected.
        int at = Array.FindIndex(shown, b => b.Slug == previous);
        if (shown.Length > 0) _list.SelectedIndex = at >= 0 ? at : 0;

        if (!_loading) { _thumbDebounce.Stop(); _thumbDebounce.Start(); }
    }

    // ---------------------------------------------------------------- thumbnail ---

    async Task InitThumbAsync()
    {
        if (_all.Count == 0) return;
        try
        {
            // Runs on the UI thread and resumes there after the await, so the control updates
            // below are made on the thread that owns them.
            await Host.AttachAsync(_thumb, (ThemeMode)Math.Max(0, _theme.SelectedIndex));
            _thumbReady = true;
            _thumbNote.Visible = false;
            RefreshThumb();
        }
        catch (Exception e)
        {
            Host.Log("thumbnail init failed: " + e.Message);
            // A null runtime version is taken to mean WebView2 is missing, which gets its own
            // message.
            _thumbNote.Text = Host.RuntimeVersion() == null
                ? "The Microsoft Edge WebView2 runtime is not installed.\n\nInstall it, then reopen these settings."
                : "Preview unavailable.\n\n" + e.Message;
            _thumbNote.Visible = true;
            _thumbNote.BringToFront();
        }
    }

    void RefreshThumb()
    {
        if (!_thumbReady || _thumb.CoreWebView2 == null) return;
        // A fresh Settings lets the preview show unsaved choices without changing _settings. The
        // slug follows the highlighted row even in shuffle mode, so the preview shows that
        // background.
        var s = new Settings();
        CollectInto(s);
        if (_list.SelectedItem is BackgroundEntry e) s.Slug = e.Slug;
        var theme = (ThemeMode)Math.Max(0, _theme.SelectedIndex);
        // The web content's colour scheme follows the Colours choice; Follow Windows maps to Auto.
        _thumb.CoreWebView2.Profile.PreferredColorScheme = theme switch
        {
            ThemeMode.Dark => CoreWebView2PreferredColorScheme.Dark,
            ThemeMode.Light => CoreWebView2PreferredColorScheme.Light,
            _ => CoreWebView2PreferredColorScheme.Auto,
        };
        string query = s.PlayerQuery(preview: true);
        // The preview query turns the clock off; appended last, this clock=1 is the one the player
        // takes.
        if (_clock.Checked) query += "&clock=1";
        _thumb.CoreWebView2.Navigate(Host.PlayerUrl(query));
    }

    // ------------------------------------------------------------------ install ---

    void DoInstall()
    {
        try
        {
            // SaveToSettings handles its own errors, so Install still runs after a failed save.
            // The button is disabled once installed, so this path covers first registration.
            SaveToSettings();
            Installer.Install((int)_idle.Value);
            UpdateStatus();
            MessageBox.Show(this,
                $"telveRix is now your screensaver and starts after {(int)_idle.Value} minutes idle.",
                "telveRix Screensaver", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not register the screensaver.\n\n" + ex.Message,
                "telveRix Screensaver", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void RunFullScreenTest()
    {
        SaveToSettings();
        // Starts this executable with /s after saving, so the test runs with the current choices.
        try { Process.Start(new ProcessStartInfo(Installer.ExePath, "/s") { UseShellExecute = false }); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not start the test.\n\n" + ex.Message,
                "telveRix Screensaver", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void UpdateStatus()
    {
        bool installed = Installer.IsInstalled();
        // UpdateStatus only runs in the constructor and after DoInstall, so the button and text
        // reflect those moments.
        _install.Enabled = !installed;
        _status.Text = installed
            ? "Active screensaver. Content revision " + Catalog.Load().Revision + "."
            : "Not yet your screensaver. Click \"Set as my screensaver\".";
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _thumbDebounce.Dispose();
        // Exceptions from disposing the WebView2 are ignored so closing always completes.
        try { _thumb.Dispose(); } catch { }
    }
}
