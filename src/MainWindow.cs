/*
 * Builds and drives the main window of a MIDI remote for a hardware effects unit. A list of 99
 * stored presets sits on the left, knob, toggle and type controls for input, delay and reverb sit
 * on the right, and port selection sits above. Each control writes into the current preset held in
 * the settings object and, unless the loading flag is set, sends a control change on the chosen
 * channel. Recalling a preset either loads it onto the screen and sends every setting, or sends a
 * program change for a slot stored on the unit itself. Connection state, the link indicator, a
 * capped message log and the headless test hooks all work on the same fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace M350Remote;

public class MainWindow : Window
{
    public const string VersionText = "2.7";

    /// <summary>
    /// Control change numbers for each setting. The same numbers key CcNames for log labels and are
    /// passed to Cur.Get and Cur.Set to read or write the matching preset field.
    /// </summary>
    private const int CC_IN = 12;
    private const int CC_MIX = 13;
    private const int CC_BAL = 14;
    private const int CC_DIGI = 15;
    private const int CC_BYPASS = 81;
    private const int CC_DTYPE = 50;
    private const int CC_DOFF = 82;
    private const int CC_TIMING = 16;
    private const int CC_TAP = 80;
    private const int CC_FEEDBACK = 17;
    private const int CC_RTYPE = 51;
    private const int CC_ROFF = 83;
    private const int CC_PRE = 18;
    private const int CC_DECAY = 19;
    private const int CC_COLOR = 20;

    /// <summary>
    /// Loaded once in the constructor. Nearly every handler reads it, and it is saved after each
    /// change that should persist, not only on close.
    /// </summary>
    private readonly AppSettings s;
    private readonly MidiPorts midi;
    /// <summary>
    /// True between Connect and Disconnect, or when a test hook forces it. IsConnected also
    /// requires the port to be open, so this flag alone does not prove a port exists.
    /// </summary>
    private bool connected;
    /// <summary>Counts tap runs; a run stops once a newer one has started.</summary>
    private volatile int tapRun;

    // ---- UI ----
    private ComboBox cbOut = null!, cbIn = null!, cbChan = null!, cbStyle = null!;
    private ComboBox cbDelayType = null!, cbRevType = null!, cbNote = null!;
    private Ellipse linkDot = null!;
    private TextBlock linkText = null!;
    private LinkState link;
    private Button btnConnect = null!;
    private Button btnRecall = null!, btnTap = null!, btnTempo = null!;
    private ToggleButton tDigi = null!, tBypass = null!, tDelayOn = null!, tRevOn = null!;
    private Knob kIn = null!, kMix = null!, kBal = null!, kTiming = null!, kFeedback = null!;
    private Knob kPre = null!, kDecay = null!, kColor = null!;
    private ListBox lstPresets = null!;
    private TextBox txtName = null!;
    private TextBlock lblStatus = null!;
    /// <summary>
    /// One row per preset slot: rows[i] mirrors s.Presets[i]. It is not bound to the data, so
    /// RefreshRow must be called after any change to a slot's name or stored location.
    /// </summary>
    private readonly ObservableCollection<PresetRow> rows = new();
    /// <summary>
    /// Shared with the monitor window. Log appends to it and keeps at most 500 lines.
    /// </summary>
    private readonly ObservableCollection<string> monitor = new();
    /// <summary>
    /// While true, control handlers still update the current preset but send no MIDI and skip
    /// saving. This stops programmatic changes during construction and LoadScreen from echoing to
    /// the unit.
    /// </summary>
    private bool loading = true;
    private Border linkBox = null!;
    /// <summary>
    /// Created on the first Assumed link state and reused. SetLink stops it on every state change.
    /// </summary>
    private DispatcherTimer? blinkTimer;
    /// <summary>
    /// Null whenever no monitor window is open. OpenMonitor uses it to bring an existing window
    /// forward instead of opening a second one.
    /// </summary>
    private MonitorWindow? monWin;
    private Grid rightPanels = null!;
    /// <summary>
    /// The input, delay and reverb cards, in grid row order. FitPanels pins each of their rows to
    /// the card's measured height.
    /// </summary>
    private Border[] effectCards = null!;

    /// <summary>
    /// Passes null so the main constructor creates its own MidiPorts instance.
    /// </summary>
    public MainWindow() : this(null) { }

    public MainWindow(MidiPorts? ports)
    {
        // Settings come first because the theme, the preset rows and BuildUi all read from them.
        s = AppSettings.Load();
        midi = ports ?? new MidiPorts();
        MelvolinTheme.Apply(s.StyleId);
        Title = "TC Electronic M350 V" + VersionText + "  —  SyveVo";
        Width = 940;
        Height = 920;
        MinWidth = 920;
        MinHeight = 840;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontSize = 13;
        Bind(Window.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("WinBg"));
        Bind(Window.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg"));
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://M350Remote/Assets/M350Remote.png"))); } catch { }

        // Assumes at least 99 preset slots. CurrentPreset is 1-based, so a value of 0 marks no row
        // as current.
        for (int i = 0; i < 99; i++)
            rows.Add(new PresetRow { Index = i, Name = s.Presets[i].Name, M350Tag = TagFor(s.Presets[i]), IsCurrent = i + 1 == s.CurrentPreset });

        // BuildUi assigns every control field, and all of the following lines use those controls.
        Content = BuildUi();

        midi.MessageReceived += OnMidiIn;
        RefreshPorts();
        // Channel combo index equals channel minus one. loading is still true, so its handler
        // stores the value without saving or changing the status text.
        cbChan.SelectedIndex = s.Channel - 1;
        // FindIndex returns -1 for an unknown saved style, and Math.Max turns that into the first
        // style.
        cbStyle.SelectedIndex = Math.Max(0, Array.FindIndex(MelvolinTheme.All, p => p.Id == s.StyleId));
        // Copies the current preset onto the controls. The knobs were already set in MakeKnob, but
        // the type combos, toggles, tempo and note are set here.
        LoadScreen(Cur);
        tDigi.IsChecked = s.DigiIn;
        tBypass.IsChecked = s.Bypass;
        if (s.CurrentPreset > 0) lstPresets.SelectedIndex = s.CurrentPreset - 1;
        // Cleared only after every initial selection, so from now on user changes send MIDI and
        // save.
        loading = false;
        SetStatus("Not connected. Choose the MIDI Out port that feeds the M350's MIDI IN, then Connect. MIDI Setup shows how to set the M350's channel.");

        // Panel heights need real bounds, so FitPanels is posted at Loaded priority. Auto-connect
        // happens only when the saved output port is still listed and was selected by
        // RefreshPorts. fromStartup keeps the setup dialog from opening on launch.
        Opened += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(FitPanels, DispatcherPriority.Loaded);
            if (!string.IsNullOrEmpty(s.MidiOutName) && cbOut.SelectedItem as string == s.MidiOutName)
                Connect(fromStartup: true);
            if (lstPresets.SelectedIndex >= 0) lstPresets.ScrollIntoView(lstPresets.SelectedIndex);
        };
    }

    #region Construction

    /// <summary>
    /// Reads s.Current on every access. Handlers created in BuildUi therefore write into whatever
    /// object LoadScreen has most recently put there.
    /// </summary>
    private PresetData Cur => s.Current;

    /// <summary>
    /// Positions matter. SelectedIndex is stored as the delay type and sent through TypeValue with
    /// this length. IsDelayType treats index 9 and later as delays, and UpdateDelayCaptions
    /// switches on index ranges of this list.
    /// </summary>
    public static readonly string[] DelayTypes =
    {
        "Comp", "Hard Comp", "De-Esser", "Smooth Chorus", "Lush Chorus", "Instrument Flanger",
        "Tremolo", "Vintage Phaser", "Smooth Phaser", "Slapback Delay", "PingPong Delay",
        "Soft Delay", "Triplets Delay", "Studio Delay", "Dynamic Delay",
    };

    /// <summary>
    /// The selected index is stored as the reverb type and sent through TypeValue with this list's
    /// length.
    /// </summary>
    public static readonly string[] ReverbTypes =
    {
        "TC Classic Hall", "Cathedral", "Vocal Reverb", "Live Vocal", "Hall Acoustic", "Drum Ambience",
        "Drum Room", "Ambience", "Living Room", "Nearfield", "Damped Room", "Silver Plate",
        "Gold Plate", "Spring Vintage", "Live Stage",
    };

    /// <summary>
    /// Creates every control, wires its handler and assigns the control fields. Returns a three-row
    /// root: header, preset list with effect cards, then status bar.
    /// </summary>
    private Control BuildUi()
    {
        // ---------- top: MIDI ----------
        cbOut = Combo(210, null);
        cbIn = Combo(200, null);
        // Values 1 to 16, so index plus one is the MIDI channel.
        cbChan = Combo(72, Enumerable.Range(1, 16).Select(i => i.ToString()));
        cbChan.SelectionChanged += (_, _) =>
        {
            if (cbChan.SelectedIndex >= 0) s.Channel = cbChan.SelectedIndex + 1;
            // A link confirmation belongs to one channel, so changing channel while connected
            // drops the indicator back to untested.
            if (!loading)
            {
                if (connected) SetLink(LinkState.PortOpen);
                s.Save();
                SetStatus($"Sending on MIDI channel {s.Channel}. Set the M350 to the same channel (click Channel or MIDI Setup for how).");
            }
        };
        var chanLabel = T("Channel", "hdr");
        chanLabel.Cursor = new Cursor(StandardCursorType.Hand);
        chanLabel.TextDecorations = TextDecorations.Underline;
        chanLabel.PointerPressed += (_, _) => OpenMidiSetup(false);
        ToolTip.SetTip(chanLabel, "Click for how to set or check the M350's MIDI channel");
        ToolTip.SetTip(cbChan, "The M350 must be set to this same channel. Click the word Channel for how.");
        btnConnect = Btn("Connect", ToggleConnect, 100);

        linkDot = new Ellipse { Width = 11, Height = 11, VerticalAlignment = VerticalAlignment.Center };
        linkText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        linkText.Classes.Add("hdr");
        linkBox = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(4, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { linkDot, linkText } },
        };
        // Clicking the indicator opens setup and asks for a test run only when connected.
        linkBox.PointerPressed += (_, _) => OpenMidiSetup(connected);
        var coffee = Btn("☕  Buy Me a Coffee", OpenCoffee, cls: "coffee");
        ToolTip.SetTip(coffee, "Support SyveVo (opens your web browser)");
        coffee.Margin = new Thickness(12, 0, 0, 0);
        coffee.Width = 180;
        var topLeft = new DockPanel();
        DockPanel.SetDock(coffee, Dock.Right);
        topLeft.Children.Add(coffee);
        topLeft.Children.Add(Row(8, T("MIDI Out", "hdr"), cbOut, T("MIDI In", "hdr"), cbIn));

        var setupBtn = Btn("MIDI Setup", () => OpenMidiSetup(false), 180);
        ToolTip.SetTip(setupBtn, "Set the M350's MIDI channel and test the connection (Run Test blinks the M350's BYPASS light 3 times).");
        var topRight = new DockPanel();
        DockPanel.SetDock(setupBtn, Dock.Right);
        topRight.Children.Add(setupBtn);
        topRight.Children.Add(Row(8, chanLabel, cbChan, Btn("Refresh", () => RefreshPorts(true), 80), btnConnect, linkBox));
        var topBar = new StackPanel { Spacing = 8, Children = { topLeft, topRight } };
        var topWrap = new Border { Child = topBar };
        topWrap.Classes.Add("header");
        // Runs once linkDot, linkText and linkBox exist, so the first state gets its text, colour
        // and tooltip.
        SetLink(LinkState.NotConnected);
        cbStyle = Combo(160, MelvolinTheme.All.Select(p => p.Name));
        // The theme is applied immediately, even during construction. The choice is saved only
        // after loading ends.
        cbStyle.SelectionChanged += (_, _) =>
        {
            if (cbStyle.SelectedIndex < 0) return;
            s.StyleId = MelvolinTheme.All[cbStyle.SelectedIndex].Id;
            MelvolinTheme.Apply(s.StyleId);
            if (!loading) s.Save();
        };

        // ---------- left: presets ----------
        lstPresets = new ListBox { ItemsSource = rows, SelectionMode = SelectionMode.Single };
        lstPresets.Classes.Add("presets");
        // Uses a plain StackPanel as the items panel for all 99 rows.
        lstPresets.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new StackPanel());
        // Each row shows a current-preset bar, the slot number, the name with bound opacity, and
        // the unit-slot tag. All are bound to PresetRow properties, so RefreshRow and MarkCurrent
        // update the view.
        lstPresets.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PresetRow>((row, _) =>
        {
            var bar = new Rectangle { Width = 4, Margin = new Thickness(0, 3), Fill = new SolidColorBrush(MelvolinTheme.Orange) };
            bar.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(PresetRow.IsCurrent)));
            var number = new TextBlock { Width = 26, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            number.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PresetRow.Number)));
            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PresetRow.Display)));
            name.Bind(Visual.OpacityProperty, new Avalonia.Data.Binding(nameof(PresetRow.NameOpacity)));
            var tag = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Opacity = 0.7, Margin = new Thickness(6, 0, 8, 0) };
            tag.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(PresetRow.M350Tag)));
            ToolTip.SetTip(tag, "Stored on the M350 at this location");
            var g = new Grid { Height = 24, Background = Brushes.Transparent, ColumnDefinitions = new ColumnDefinitions("4,Auto,*,Auto") };
            Grid.SetColumn(number, 1); Grid.SetColumn(name, 2); Grid.SetColumn(tag, 3);
            g.Children.Add(bar); g.Children.Add(number); g.Children.Add(name); g.Children.Add(tag);
            return g;
        });
        // Selecting only fills the name box and status. Sending happens through Set Patch, a
        // double-click, or Step.
        lstPresets.SelectionChanged += (_, _) =>
        {
            int i = lstPresets.SelectedIndex;
            if (i < 0) return;
            var p = s.Presets[i];
            txtName.Text = p.Name;
            if (!loading) SetStatus(p.IsEmpty ? $"Slot {i + 1} is empty. Set up the screen, type a name and press Save Here." : $"{i + 1}. {p.Name}: {p.Notes}");
        };
        lstPresets.DoubleTapped += (_, _) => Recall();

        txtName = new TextBox { Height = 32, Watermark = "Preset name", VerticalContentAlignment = VerticalAlignment.Center };
        txtName.KeyDown += (_, e) =>
        {
            // Enter renames the selected slot. Marking the key handled keeps it from propagating
            // further.
            if (e.Key == Key.Enter) { RenamePreset(); e.Handled = true; }
        };
        btnRecall = Btn("Set Patch", Recall, 120, "accent");

        // Three equal columns with 8-pixel gaps. Rename stays in column 0 by default.
        var editRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*"), Height = 32 };
        var bRename = Btn("Rename", RenamePreset); bRename.HorizontalAlignment = HorizontalAlignment.Stretch;
        var bSave = Btn("Save Here", () => SavePreset()) ; bSave.HorizontalAlignment = HorizontalAlignment.Stretch;
        var bClear = Btn("Clear", () => ClearPreset(), cls: "danger"); bClear.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(bSave, 2); Grid.SetColumn(bClear, 4);
        editRow.Children.Add(bRename); editRow.Children.Add(bSave); editRow.Children.Add(bClear);

        var navGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,2*,8,*"), Height = 34 };
        var prev = Btn("◀", () => Step(-1)); prev.HorizontalAlignment = HorizontalAlignment.Stretch;
        var next = Btn("▶", () => Step(1)); next.HorizontalAlignment = HorizontalAlignment.Stretch;
        // NaN width clears the fixed width from Btn so the button stretches across the
        // double-width middle column.
        btnRecall.Width = double.NaN; btnRecall.HorizontalAlignment = HorizontalAlignment.Stretch; btnRecall.Height = 34;
        prev.Height = next.Height = 34;
        Grid.SetColumn(btnRecall, 2); Grid.SetColumn(next, 4);
        navGrid.Children.Add(prev); navGrid.Children.Add(btnRecall); navGrid.Children.Add(next);

        var btnStoreM = Btn("Store on M350…", () => OpenStore(), cls: null);
        btnStoreM.HorizontalAlignment = HorizontalAlignment.Stretch;
        ToolTip.SetTip(btnStoreM, "Saves the selected preset into the M350 itself, step by step, so the unit can recall it without the computer");

        var presetSide = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(0, 8, 0, 0),
            Children = { txtName, editRow, btnStoreM, navGrid,
                         Note("Set Patch (or double-click a name) sends the preset to the M350. Save Here stores the screen in the selected slot.") },
        };
        var presetPanel = new DockPanel { Children = { presetSide, lstPresets } };
        DockPanel.SetDock(presetSide, Dock.Bottom);
        var left = Card("Presets", presetPanel);
        left.Width = 320;

        // ---------- right: controls ----------
        kIn = MakeKnob("In Level", CC_IN);
        kMix = MakeKnob("Mix", CC_MIX);
        kBal = MakeKnob("Effect Bal.", CC_BAL);
        // The fixed 284-pixel first column puts the knob group at the same x position in all three
        // effect cards.
        Grid TwoCol(Control left, Control knobs)
        {
            left.VerticalAlignment = VerticalAlignment.Center; left.HorizontalAlignment = HorizontalAlignment.Left;
            knobs.VerticalAlignment = VerticalAlignment.Center;
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("284,8,Auto") };
            Grid.SetColumn(knobs, 2); g.Children.Add(left); g.Children.Add(knobs);
            return g;
        }

        // Digital In and Bypass are stored on the settings, not in the preset, so recalling a
        // preset does not change them. Both send 127 for on and 0 for off.
        tDigi = Toggle("Digital In", 120, on => { s.DigiIn = on; SendCC(CC_DIGI, on ? 127 : 0); });
        tBypass = Toggle("Bypass", 120, on => { s.Bypass = on; SendCC(CC_BYPASS, on ? 127 : 0); });

        var inputPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                TwoCol(Row(8, tDigi, tBypass), Row(2, kIn, kMix, kBal)),
                Note("Mix sets the reverb and delay level only: chorus, flanger, phaser and tremolo are fixed at 50% in Serial routing. Effect Bal. gives both engines full level at 12 o'clock (64)."),
                Note($"In Level CC {CC_IN} · Mix {CC_MIX} · Effect Bal. {CC_BAL} · Digital In {CC_DIGI} · Bypass {CC_BYPASS}"),
            },
        };
        var inputCard = Card("Input / Output", inputPanel);

        cbDelayType = Combo(180, DelayTypes);
        cbDelayType.SelectionChanged += (_, _) =>
        {
            if (cbDelayType.SelectedIndex < 0) return;
            // The type is stored and the captions and tempo button are updated even while loading.
            // Only the MIDI send waits for loading to end.
            Cur.DelayType = cbDelayType.SelectedIndex;
            UpdateDelayCaptions();
            UpdateTempoButton();
            if (!loading) SendCC(CC_DTYPE, TypeValue(Cur.DelayType, DelayTypes.Length));
        };
        // On and off values come from settings rather than fixed numbers. The reverb toggle below
        // uses the same pair.
        tDelayOn = Toggle("On", 76, on => { Cur.DelayOn = on; SendCC(CC_DOFF, on ? s.EngineOnValue : s.EngineOffValue); });
        kTiming = MakeKnob("Timing", CC_TIMING);
        kFeedback = MakeKnob("Feedback", CC_FEEDBACK);
        // Each click sends one tap of 127 directly, with no timing of its own.
        btnTap = Btn("TAP", () => SendCC(CC_TAP, 127), 128);
        btnTap.FontWeight = FontWeight.Bold;
        // Range 0 to 300, where 0 means no tempo. The field is declared after BuildUi.
        nBpm = Num(64, 0, 300);
        ToolTip.SetTip(nBpm, "Song tempo in BPM (0 = none). Type a number or use the mouse wheel.");
        // A cleared box gives a null Value, which is stored as 0 BPM.
        nBpm.ValueChanged += (_, _) => { Cur.Bpm = (int)(nBpm.Value ?? 0); UpdateTempoButton(); };
        cbNote = Combo(118, NoteValues.Names);
        // The note is stored only for a real selection, but the tempo button is refreshed either
        // way.
        cbNote.SelectionChanged += (_, _) => { if (cbNote.SelectedIndex >= 0) Cur.Note = cbNote.SelectedIndex; UpdateTempoButton(); };
        btnTempo = Btn("No tempo", SendTempo, 128);
        ToolTip.SetTip(btnTempo, "Sets Timing to 12 o'clock and taps this delay time into the M350.");

        var delayPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Row(8, cbDelayType, tDelayOn),
                Row(8, T("Tempo", "lbl"), nBpm, T("BPM", "lbl"), cbNote),
                Row(8, btnTap, btnTempo),
            },
        };
        
        var delaySection = new StackPanel
        {
            Spacing = 8,
            Children = { TwoCol(delayPanel, Row(2, kTiming, kFeedback)), Note($"Type CC {CC_DTYPE} · Off {CC_DOFF} · Timing {CC_TIMING} · Feedback {CC_FEEDBACK} · Tap {CC_TAP}. A tempo taps the delay time in for you.") },
        };
        var delayCard = Card("Delay / Effects", delaySection);
        
        cbRevType = Combo(180, ReverbTypes);
        cbRevType.SelectionChanged += (_, _) =>
        {
            if (cbRevType.SelectedIndex < 0) return;
            Cur.ReverbType = cbRevType.SelectedIndex;
            if (!loading) SendCC(CC_RTYPE, TypeValue(Cur.ReverbType, ReverbTypes.Length));
        };
        tRevOn = Toggle("On", 76, on => { Cur.ReverbOn = on; SendCC(CC_ROFF, on ? s.EngineOnValue : s.EngineOffValue); });
        kPre = MakeKnob("Pre Delay", CC_PRE);
        kDecay = MakeKnob("Decay", CC_DECAY);
        kColor = MakeKnob("Color", CC_COLOR);

        var reverbCard = Card("Reverb", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                TwoCol(Row(8, cbRevType, tRevOn), Row(2, kPre, kDecay, kColor)),
                Note($"Type CC {CC_RTYPE} · Off {CC_ROFF} · Pre Delay {CC_PRE} · Decay {CC_DECAY} · Color {CC_COLOR}"),
            },
        });

        var btnSendAll = Btn("Send All to M350", () => SendAll(), 150);
        ToolTip.SetTip(btnSendAll, "Send All to M350\nSends every setting on this screen to the M350: both effect types, the on/off switches, all eight knobs, Digital In, Bypass, and the tempo (tapped in).\n\nThe M350 can't tell the app what it is doing, so this makes the unit match the screen. Use it:\n• after you've turned a knob on the M350,\n• after the M350 has been switched off and on,\n• whenever the sound doesn't match what the screen shows.");
        var btnAllOff = Btn("All Effects Off", AllEffectsOff, 130);
        ToolTip.SetTip(btnAllOff, "Selects and sends the Dry preset: delay/effects and reverb both off");
        var actionRow = Row(8, btnSendAll, btnAllOff, Btn("Settings…", () => OpenSettings(), 100));
        var appHint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        appHint.Inlines = new InlineCollection
        {
            new Run("M350 display blinking a number: ") { FontWeight = FontWeight.SemiBold },
            new Run("the app is in control and the front knobs are ignored. Don't touch them: a knob you turn takes over its setting."),
        };
        var knobsHint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        knobsHint.Inlines = new InlineCollection
        {
            new Run("Display shows \"- -\": ") { FontWeight = FontWeight.SemiBold },
            new Run("the front knobs are in control. Press PRESET ON/OFF on the M350 to switch."),
        };
        var actionCard = Card(null, new StackPanel { Spacing = 10, Children = { actionRow, appHint, knobsHint } });

        // The effect rows get their minimum heights from FitPanels.
        rightPanels = new Grid { RowDefinitions = new RowDefinitions("*,10,*,10,*,10,Auto") };
        effectCards = new[] { inputCard, delayCard, reverbCard };
        Grid.SetRow(delayCard, 2); Grid.SetRow(reverbCard, 4); Grid.SetRow(actionCard, 6);
        rightPanels.Children.Add(inputCard);
        rightPanels.Children.Add(delayCard);
        rightPanels.Children.Add(reverbCard);
        rightPanels.Children.Add(actionCard);

        // Holds both the preset card (column 0) and the effect column (column 2).
        var right = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*") };
        Grid.SetColumn(rightPanels, 2);
        right.Children.Add(left); right.Children.Add(rightPanels);

        lblStatus = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        var btnMonitor = Btn("MIDI Monitor", OpenMonitor, 120);
        ToolTip.SetTip(btnMonitor, "Opens the Test & MIDI Monitor window. You can leave it open while you work.");
        var monitorSide = Row(8, btnMonitor);
        monitorSide.Margin = new Thickness(12, 0, 16, 0);
        var styleSide = Row(8, T("Style", "lbl"), cbStyle);
        var statusBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(monitorSide, 1); Grid.SetColumn(styleSide, 2);
        statusBar.Children.Add(lblStatus);
        statusBar.Children.Add(monitorSide); statusBar.Children.Add(styleSide);

        // Header, main area and status bar, with 10-pixel spacer rows between them.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,10,*,10,Auto"), Margin = new Thickness(12) };
        Grid.SetRow(topWrap, 0); Grid.SetRow(right, 2); Grid.SetRow(statusBar, 4);
        root.Children.Add(topWrap); root.Children.Add(right); root.Children.Add(statusBar);
        return root;
    }

    private NumericUpDown nBpm = null!;

    #endregion

    #region Presets

    /// <summary>
    /// Measures each effect card at the column's current width with unlimited height. It then sets
    /// that card's row MinHeight to the rounded-up desired height, so the star rows cannot squeeze
    /// a card below its content. 580 is used as the width before the first layout. Row i*2 skips
    /// the spacer rows.
    /// </summary>
    private void FitPanels()
    {
        if (rightPanels == null) return;
        double width = rightPanels.Bounds.Width > 0 ? rightPanels.Bounds.Width : 580;
        for (int i = 0; i < effectCards.Length; i++)
        {
            effectCards[i].Measure(new Size(width, double.PositiveInfinity));
            rightPanels.RowDefinitions[i * 2].MinHeight = Math.Ceiling(effectCards[i].DesiredSize.Height);
        }
        rightPanels.InvalidateMeasure();
    }

    /// <summary>
    /// Copies name and unit tag from the stored slot into its list row.
    /// </summary>
    private void RefreshRow(int i)
    {
        rows[i].Name = s.Presets[i].Name;
        rows[i].M350Tag = TagFor(s.Presets[i]);
    }

    /// <summary>
    /// Blank for empty presets or slot 0 or below. Otherwise the slot is padded to two digits after
    /// the prefix, so slot 7 shows as 07.
    /// </summary>
    private static string TagFor(PresetData p)
        => p.IsEmpty || p.M350Slot <= 0 ? "" : $"M350 {p.M350Slot:00}";

    /// <summary>
    /// Takes a 1-based number, where 0 clears the mark. It sets the setting and rewrites the flag
    /// on every row.
    /// </summary>
    private void MarkCurrent(int presetNumber)
    {
        s.CurrentPreset = presetNumber;
        foreach (var r in rows) r.IsCurrent = r.Index + 1 == presetNumber;
    }

    /// <summary>
    /// Changes only the name. It refuses empty slots and names that are empty after trimming.
    /// </summary>
    private void RenamePreset()
    {
        int i = lstPresets.SelectedIndex;
        if (i < 0) { SetStatus("Select a preset first."); return; }
        if (s.Presets[i].IsEmpty) { SetStatus("That slot is empty. Use Save Here to store the screen in it."); return; }
        string newName = (txtName.Text ?? "").Trim();
        if (newName.Length == 0) { SetStatus("Type a name first."); return; }
        s.Presets[i].Name = newName;
        RefreshRow(i);
        s.Save();
        SetStatus($"Preset {i + 1} renamed.");
    }

    /// <summary>
    /// Replaces the selected slot with a copy of the screen. Confirmation is asked only when
    /// overwriting a non-empty slot. Notes survive a replace, and the unit slot is reset because
    /// the copy stored on the unit no longer matches.
    /// </summary>
    private async Task SavePreset()
    {
        int i = lstPresets.SelectedIndex;
        if (i < 0) { SetStatus("Select a slot first."); return; }
        string name = (txtName.Text ?? "").Trim();
        if (name.Length == 0) { SetStatus("Type a name for the preset first."); return; }
        var old = s.Presets[i];
        if (!old.IsEmpty && !await Dialogs.Confirm(this, "Save Here", $"Replace preset {i + 1} ({old.Name}) with the settings on the screen?", "Replace", false)) return;
        var p = Cur.Clone();
        p.Name = name;
        p.Notes = old.IsEmpty ? "" : old.Notes;
        // What was stored on the M350 no longer matches this slot.
        p.M350Slot = 0;
        s.Presets[i] = p;
        RefreshRow(i);
        MarkCurrent(i + 1);
        s.Save();
        SetStatus($"Saved the screen as preset {i + 1} ({name})." + (old.M350Slot > 0 ? " Its copy on the M350 is now out of date: use Store on M350 again if you want it updated." : ""));
    }

    /// <summary>
    /// Does nothing without a selection or on an empty slot. A cleared slot that was current leaves
    /// no preset marked current.
    /// </summary>
    private async Task ClearPreset()
    {
        int i = lstPresets.SelectedIndex;
        if (i < 0 || s.Presets[i].IsEmpty) return;
        if (!await Dialogs.Confirm(this, "Clear", $"Clear preset {i + 1} ({s.Presets[i].Name})?", "Clear", true)) return;
        s.Presets[i] = new PresetData();
        if (s.CurrentPreset == i + 1) MarkCurrent(0);
        txtName.Text = "";
        RefreshRow(i);
        s.Save();
        SetStatus($"Preset {i + 1} cleared.");
    }

    /// <summary>
    /// Moves from the selection in direction dir, skipping empty slots, then recalls. Example:
    /// index 4 selected, dir 1, indexes 5 and 6 empty, so it selects and recalls index 7. With no
    /// selection it starts at index 0 in either direction. Running past either end changes nothing.
    /// </summary>
    private void Step(int dir)
    {
        int i = lstPresets.SelectedIndex;
        i = i < 0 ? 0 : i + dir;
        while (i >= 0 && i < 99 && s.Presets[i].IsEmpty) i += dir;
        if (i < 0 || i > 98) return;
        lstPresets.SelectedIndex = i;
        lstPresets.ScrollIntoView(i);
        Recall();
    }

    /// <summary>
    /// Loads the selected preset onto the screen and marks it current. It then either sends a
    /// program change for its unit slot or sends every setting.
    /// </summary>
    public void Recall()
    {
        int i = lstPresets.SelectedIndex;
        if (i < 0) { SetStatus("Select a preset first."); return; }
        var p = s.Presets[i];
        if (p.IsEmpty) { SetStatus($"Slot {i + 1} is empty."); return; }
        LoadScreen(p);
        MarkCurrent(i + 1);
        // The program-change path needs the setting enabled and a recorded unit slot. Otherwise
        // the whole screen is sent.
        if (s.RecallSendsProgramChange && p.M350Slot > 0)
        {
            // Saves anyway, so the new current preset persists even though nothing was sent.
            if (!midi.IsOpen) { SetStatus($"Showing {p.Name}. Not connected, so nothing was sent."); s.Save(); return; }
            // Example: unit slot 3 with the program for slot 1 set to 1 gives program 3.
            // ProgramFor clamps the result to 0 to 127.
            int pc = ProgramFor(p.M350Slot);
            SendPC(pc);
            // The stored preset brings its own settings, but a tempo still has
            // to be tapped in.
            if (p.DelayOn && p.Bpm > 0 && IsDelayType(p.DelayType))
                SendTaps(NoteValues.Ms(p.Bpm, p.Note));
            SetStatus($"Set patch {p.Name}: recalled the M350's stored preset {p.M350Slot} (program change {pc}).");
        }
        else
        {
            // Returns false without sending when the port is closed. The screen has already
            // changed.
            bool ok = SendAll();
            string tempo = p.DelayOn && p.Bpm > 0 && IsDelayType(p.DelayType) ? $" Tempo {p.Bpm} BPM, {NoteValues.Names[p.Note]} = {NoteValues.Ms(p.Bpm, p.Note)} ms." : "";
            SetStatus(ok ? $"Set patch {p.Name}." + tempo : $"Showing {p.Name}. Not connected, so nothing was sent.");
        }
        s.Save();
    }

    /// <summary>
    /// Saves and restores loading rather than clearing it, because the constructor calls this while
    /// already loading. The preset is cloned so screen edits never touch the stored slot, and the
    /// screen buffer keeps its own name.
    /// </summary>
    private void LoadScreen(PresetData p)
    {
        bool was = loading;
        loading = true;
        string keep = Cur.Name;
        s.Current = p.Clone();
        s.Current.Name = keep;

        // These assignments fire the combo handlers. Under loading they only update the current
        // preset and captions.
        cbDelayType.SelectedIndex = Cur.DelayType;
        cbRevType.SelectedIndex = Cur.ReverbType;
        // SetValueSilently sets each knob from the new current preset.
        kIn.SetValueSilently(Cur.InLevel);
        kMix.SetValueSilently(Cur.Mix);
        kBal.SetValueSilently(Cur.Balance);
        kTiming.SetValueSilently(Cur.Timing);
        kFeedback.SetValueSilently(Cur.Feedback);
        kPre.SetValueSilently(Cur.PreDelay);
        kDecay.SetValueSilently(Cur.Decay);
        kColor.SetValueSilently(Cur.Color);
        tDelayOn.IsChecked = Cur.DelayOn;
        tRevOn.IsChecked = Cur.ReverbOn;
        nBpm.Value = Cur.Bpm;
        cbNote.SelectedIndex = Cur.Note;
        // Run again at the end because the delay-type handler fired before Bpm and Note were
        // loaded.
        UpdateDelayCaptions();
        UpdateTempoButton();

        loading = was;
    }

    #endregion

    #region MIDI

    /// <summary>
    /// Zero-based channel for the status byte, so channel 16 becomes 15 and control changes go out
    /// as 0xBF.
    /// </summary>
    private int Channel0 => s.Channel - 1;

    /// TypeMode 1 spreads the types over 0-127; otherwise a type is sent as its 1-based number.
    private int TypeValue(int index, int count)
        => s.TypeMode == 1 ? (int)Math.Round(index * 127.0 / (count - 1)) : index + 1;

    /// <summary>
    /// Labels used only in log lines, both outgoing and incoming.
    /// </summary>
    private static readonly Dictionary<int, string> CcNames = new()
    {
        [CC_IN] = "In Level", [CC_MIX] = "Mix", [CC_BAL] = "Effect Bal.", [CC_DIGI] = "Digi In",
        [CC_BYPASS] = "Bypass", [CC_DTYPE] = "Delay Type", [CC_DOFF] = "Delay/Effects On/Off",
        [CC_TIMING] = "Timing", [CC_TAP] = "Tap", [CC_FEEDBACK] = "Feedback",
        [CC_RTYPE] = "Rev. Type", [CC_ROFF] = "Rev. On/Off", [CC_PRE] = "PreDelay",
        [CC_DECAY] = "Decay", [CC_COLOR] = "Color",
    };

    /// <summary>
    /// Control change status is 0xB0 OR the channel, so channel 3 sends 0xB2. Send is called and a
    /// log line is written even when the port is closed; the line is then marked not connected.
    /// </summary>
    private void SendCC(int cc, int value)
    {
        midi.Send(0xB0 | Channel0, cc, value);
        string who = CcNames.TryGetValue(cc, out var n) ? "  " + n : "";
        Log($"OUT  CC {cc} = {value}{who}{(midi.IsOpen ? "" : "   (not connected)")}");
    }
    /// <summary>
    /// Program change status 0xC0 OR the channel. The program is the only data byte, and 0 fills
    /// the unused third argument.
    /// </summary>
    private void SendPC(int program)
    {
        midi.Send(0xC0 | Channel0, program, 0);
        Log($"OUT  Program change {program}{(midi.IsOpen ? "" : "   (not connected)")}");
    }

    /// <summary>
    /// Sends every screen setting in a fixed order: both types, both on/off switches, the eight
    /// knobs, Digital In, Bypass, and finally the tempo taps. Returns false only when the port is
    /// closed, before anything is sent.
    /// </summary>
    private bool SendAll()
    {
        if (!midi.IsOpen)
        {
            SetStatus("Not connected: the screen changed but nothing was sent.");
            return false;
        }
        SendCC(CC_DTYPE, TypeValue(Cur.DelayType, DelayTypes.Length));
        SendCC(CC_DOFF, Cur.DelayOn ? s.EngineOnValue : s.EngineOffValue);
        SendCC(CC_RTYPE, TypeValue(Cur.ReverbType, ReverbTypes.Length));
        SendCC(CC_ROFF, Cur.ReverbOn ? s.EngineOnValue : s.EngineOffValue);
        SendCC(CC_IN, kIn.Value);
        SendCC(CC_MIX, kMix.Value);
        SendCC(CC_BAL, kBal.Value);
        SendCC(CC_TIMING, kTiming.Value);
        SendCC(CC_FEEDBACK, kFeedback.Value);
        SendCC(CC_PRE, kPre.Value);
        SendCC(CC_DECAY, kDecay.Value);
        SendCC(CC_COLOR, kColor.Value);
        SendCC(CC_DIGI, s.DigiIn ? 127 : 0);
        SendCC(CC_BYPASS, s.Bypass ? 127 : 0);
        // Taps go out only when the delay engine is on, a tempo is set and the type is a delay.
        if (Cur.DelayOn && Cur.Bpm > 0 && IsDelayType(Cur.DelayType))
            SendTaps(NoteValues.Ms(Cur.Bpm, Cur.Note));
        SetStatus("All settings sent to the M350.");
        return true;
    }

    /// The types from Slapback Delay (9) on are delays; only they take a tempo.
    private static bool IsDelayType(int t) => t >= 9;

    /// <summary>
    /// Also runs from the delay-type handler, which exists before btnTempo is created, hence the
    /// null check. The caption shows the time for any type, but the button is enabled only for
    /// delays.
    /// </summary>
    private void UpdateTempoButton()
    {
        if (btnTempo == null) return;
        int ms = NoteValues.Ms(Cur.Bpm, Cur.Note);
        btnTempo.Content = ms > 0 ? $"Tap {ms} ms" : "No tempo";
        btnTempo.IsEnabled = ms > 0 && IsDelayType(Cur.DelayType);
    }

    /// <summary>
    /// Returns quietly when there is no tempo or the type is not a delay. It puts the Timing knob
    /// at its centre value, 64, before tapping.
    /// </summary>
    private void SendTempo()
    {
        int ms = NoteValues.Ms(Cur.Bpm, Cur.Note);
        if (ms <= 0 || !IsDelayType(Cur.DelayType)) return;
        if (!midi.IsOpen) { SetStatus("Connect first."); return; }
        if (kTiming.Value != 64) kTiming.Value = 64;
        SendTaps(ms);
        SetStatus($"Tapped {ms} ms ({Cur.Bpm} BPM, {NoteValues.Names[Cur.Note]}) into the M350.");
    }

    /// Four taps, the given delay time apart. Each tap is due at a fixed time
    /// from the start; the thread sleeps while a tap is far off and spins
    /// through the last few milliseconds.
    private void SendTaps(int ms)
    {
        // Each call takes a new run number. An older tap thread sees the mismatch and stops, so a
        // new series cancels one still in progress.
        if (!midi.IsOpen || ms <= 0) return;
        int status = 0xB0 | Channel0;
        Log($"OUT  Tap x4, {ms} ms apart  (CC {CC_TAP} = 127)");
        int run = ++tapRun;
        var t = new System.Threading.Thread(() =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int tap = 0; tap < 4; tap++)
            {
                // Due times are measured from the start, so delays do not add up. At 500 ms, taps
                // go at 0, 500, 1000 and 1500 ms, with the first sent at once.
                long due = (long)tap * ms;
                while (true)
                {
                    long wait = due - clock.ElapsedMilliseconds;
                    if (run != tapRun) return;
                    if (wait <= 0) break;
                    // Sleeps in 1 ms steps while more than 12 ms remain, then spins for finer
                    // timing.
                    if (wait > 12) System.Threading.Thread.Sleep(1);
                    else System.Threading.Thread.SpinWait(100);
                }
                midi.Send(status, CC_TAP, 127);
            }
        });
        t.IsBackground = true;
        // A background thread does not keep the process alive. Highest priority reduces late taps.
        t.Priority = System.Threading.ThreadPriority.Highest;
        t.Start();
    }

    /// <summary>
    /// With HideClock set, statuses 0xF8 and above (real-time messages such as clock and active
    /// sensing) are dropped. Logging is posted to the UI thread because the log list is bound to
    /// the monitor window.
    /// </summary>
    private void OnMidiIn(int status, int d1, int d2)
    {
        if (s.HideClock && status >= 0xF8) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Log($"IN   {Describe(status, d1, d2)}"));
    }

    /// <summary>
    /// Turns one incoming message into a log line. System messages are named from the full status
    /// byte; channel messages are named from the high nibble, with the channel taken from the low
    /// nibble.
    /// </summary>
    private static string Describe(int st, int d1, int d2)
    {
        if (st >= 0xF0)
            return st switch
            {
                0xF0 => $"SysEx, {d1} bytes",
                0xF8 => "MIDI clock",
                0xFA => "Start",
                0xFB => "Continue",
                0xFC => "Stop",
                0xFE => "Active sensing",
                _ => $"System message {st:X2}",
            };
        // Example: status 0xB3 gives channel 4.
        int ch = (st & 0x0F) + 1;
        return (st & 0xF0) switch
        {
            0x80 => $"Note off {d1}  (ch {ch})",
            0x90 => $"Note on {d1} vel {d2}  (ch {ch})",
            0xB0 => $"CC {d1} = {d2}{(CcNames.TryGetValue(d1, out var n) ? "  " + n : "")}  (ch {ch})",
            0xC0 => $"Program change {d1}  (ch {ch})",
            0xE0 => $"Pitch bend {d1 | (d2 << 7)}  (ch {ch})",
            _ => $"{st:X2} {d1:X2} {d2:X2}",
        };
    }

    /// <summary>
    /// Stamps each line to the millisecond and drops the oldest lines beyond 500, then scrolls any
    /// open monitor to the end.
    /// </summary>
    private void Log(string text)
    {
        monitor.Add($"{DateTime.Now:HH:mm:ss.fff}  {text}");
        while (monitor.Count > 500) monitor.RemoveAt(0);
        monWin?.ScrollToEnd();
    }

    #endregion

    #region Connection

    /// <summary>
    /// Disconnects first, since the port boxes are locked while connected. The out box falls back
    /// to the first port, or to no selection when none exist. The in box has "(none)" at index 0,
    /// so a saved input's index is shifted by one.
    /// </summary>
    private void RefreshPorts(bool announce = false)
    {
        if (connected) Disconnect();
        var outs = MidiPorts.OutputNames();
        cbOut.Items.Clear();
        foreach (var n in outs) cbOut.Items.Add(n);
        int sel = outs.IndexOf(s.MidiOutName);
        cbOut.SelectedIndex = sel >= 0 ? sel : (outs.Count > 0 ? 0 : -1);

        var ins = MidiPorts.InputNames();
        cbIn.Items.Clear();
        cbIn.Items.Add("(none)");
        foreach (var n in ins) cbIn.Items.Add(n);
        int sel2 = ins.IndexOf(s.MidiInName);
        cbIn.SelectedIndex = sel2 >= 0 ? sel2 + 1 : 0;
        if (announce) SetStatus($"Found {outs.Count} MIDI out and {ins.Count} MIDI in ports.");
    }

    private void ToggleConnect()
    {
        if (connected) Disconnect();
        else Connect();
    }

    /// <summary>
    /// A failed output open aborts the connect. A failed input open does not; it only adds a note
    /// to the status. Choosing "(none)" clears the saved input name.
    /// </summary>
    private void Connect(bool fromStartup = false)
    {
        if (cbOut.SelectedItem is not string outName) { SetStatus("No MIDI Out port. Connect a MIDI interface and press Refresh."); return; }
        if (!midi.OpenOutput(outName)) { SetStatus($"Could not open {outName}. Another program may be using it."); return; }
        s.MidiOutName = outName;

        string inDesc = "";
        if (cbIn.SelectedIndex > 0 && cbIn.SelectedItem is string inName)
        {
            if (midi.OpenInput(inName)) { s.MidiInName = inName; }
            else inDesc = $"  (Could not open MIDI In {inName}.)";
        }
        else s.MidiInName = "";

        connected = true;
        btnConnect.Content = "Disconnect";
        cbOut.IsEnabled = cbIn.IsEnabled = false;
        // Counts as already confirmed when the last confirmed port and channel both match. The
        // link then shows Assumed, a blinking dot.
        bool already = s.LastConfirmedPort == outName && s.LastConfirmedChannel == s.Channel;
        SetLink(already ? LinkState.Assumed : LinkState.PortOpen);
        s.Save();
        SetStatus($"Connected to {outName} on MIDI channel {s.Channel}.{inDesc}" +
                  (already ? " The M350 was confirmed last time; click Test Connection to check it again." : ""));

        // Opens the setup test only when the setting asks for it, the user clicked Connect, and
        // there is no earlier confirmation. It is posted at Background priority so Connect
        // finishes updating the window first.
        if (s.CheckOnConnect && !fromStartup && !already)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenMidiSetup(true), DispatcherPriority.Background);
    }

    /// <summary>
    /// Closes both ports and unlocks the port boxes for a new choice.
    /// </summary>
    private void Disconnect()
    {
        midi.Close();
        connected = false;
        btnConnect.Content = "Connect";
        SetLink(LinkState.NotConnected);
        cbOut.IsEnabled = cbIn.IsEnabled = true;
        SetStatus("Disconnected.");
    }

    internal int Channel => s.Channel;
    internal bool IsConnected => connected && midi.IsOpen;

    /// <summary>
    /// Guards that keep a second setup or store dialog from opening while one is shown.
    /// </summary>
    private bool setupOpen, storeOpen;

    /// <summary>
    /// A test runs only when requested and the port is actually open. The flag is reset in finally
    /// so a failed dialog does not block later ones.
    /// </summary>
    private async Task OpenMidiSetup(bool runTest)
    {
        if (setupOpen) return;
        setupOpen = true;
        try { await new MidiSetupWindow(this, runTest && IsConnected).ShowDialog(this); }
        finally { setupOpen = false; }
    }

    /// Switches the M350's Bypass on and off three times, then puts back the
    /// Bypass state of the screen.
    internal async Task BlinkBypass()
    {
        // Three on/off cycles of 500 ms each, about three seconds in all.
        for (int i = 0; i < 3; i++)
        {
            SendCC(CC_BYPASS, 127);
            await Task.Delay(500);
            SendCC(CC_BYPASS, 0);
            await Task.Delay(500);
        }
        // The loop always ends with bypass off, so only an on state needs resending.
        if (s.Bypass) SendCC(CC_BYPASS, 127);
    }

    /// <summary>
    /// Sets the indicator text, colour, tooltip and blinking for a link state. Confirmed and
    /// NotResponding also update the stored confirmation and the status line.
    /// </summary>
    internal void SetLink(LinkState state)
    {
        link = state;
        var (text, color, tip) = state switch
        {
            LinkState.Confirmed => ("M350 confirmed", "#16A34A",
                "You confirmed the BYPASS light blinked. Click to test again."),
            LinkState.Assumed => ("M350 connected", "#16A34A",
                "Confirmed in an earlier session on this port and channel (slowly blinking). Click to test it now."),
            LinkState.NotResponding => ("Not responding", "#F59E0B",
                "The M350 did not respond to the last test. Click for the checklist and to test again."),
            LinkState.PortOpen => ("Not tested", "#60A5FA",
                "The MIDI port is open but the M350 has not been tested. Click to test."),
            _ => ("Not connected", "#9CA3AF", "Choose the MIDI Out port and click Connect."),
        };
        linkText.Text = text;
        linkDot.Fill = new SolidColorBrush(Color.Parse(color));
        if (linkBox != null) ToolTip.SetTip(linkBox, tip);

        // Stopping the timer and resetting opacity means every state other than Assumed shows a
        // solid dot.
        blinkTimer?.Stop();
        linkDot.Opacity = 1;
        if (state == LinkState.Assumed)
        {
            // Made once, then flips the dot between full and quarter opacity every 800 ms.
            blinkTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(800), DispatcherPriority.Background,
                (_, _) => linkDot.Opacity = linkDot.Opacity > 0.5 ? 0.25 : 1);
            blinkTimer.Start();
        }
        if (state == LinkState.Confirmed)
        {
            // Records port and channel so the next Connect with the same pair starts as Assumed.
            s.LastConfirmedPort = s.MidiOutName;
            s.LastConfirmedChannel = s.Channel;
            s.Save();
            SetStatus($"M350 confirmed on MIDI channel {s.Channel}.");
        }
        if (state == LinkState.NotResponding)
        {
            // Clearing the port alone is enough, because the Assumed check needs both port and
            // channel to match.
            s.LastConfirmedPort = "";
            s.Save();
            SetStatus("The M350 did not respond. Check the channel and cables, then run the test again (MIDI Setup).");
        }
    }

    /// Selects and sends the preset named "Dry" when there is one; otherwise
    /// switches both effect engines off.
    private void AllEffectsOff()
    {
        // Name match ignores case and surrounding spaces. The first match is recalled through the
        // normal Recall path.
        int i = s.Presets.FindIndex(pr =>
            string.Equals(pr.Name?.Trim(), "Dry", StringComparison.OrdinalIgnoreCase));
        if (i >= 0)
        {
            lstPresets.SelectedIndex = i;
            lstPresets.ScrollIntoView(i);
            Recall();
            return;
        }
        // The toggles are switched under loading so their handlers stay silent, and the two
        // engine-off messages are then sent explicitly.
        bool was = loading;
        loading = true;
        Cur.DelayOn = Cur.ReverbOn = false;
        tDelayOn.IsChecked = false;
        tRevOn.IsChecked = false;
        loading = was;
        // These are sent even when not connected; SendCC then only logs them as not connected.
        SendCC(CC_DOFF, s.EngineOffValue);
        SendCC(CC_ROFF, s.EngineOffValue);
        SetStatus(midi.IsOpen ? "All effects off." : "Not connected, so nothing was sent.");
    }

    /// <summary>
    /// Keeps a single monitor window. Its Closed handler clears monWin so the next call opens a
    /// fresh one.
    /// </summary>
    private void OpenMonitor()
    {
        if (monWin != null) { monWin.Activate(); return; }
        monWin = new MonitorWindow(this, monitor, s);
        monWin.Closed += (_, _) => monWin = null;
        monWin.Show(this);
    }

    /// Program change for a stored M350 slot, counted from the program set for slot 1.
    internal int ProgramFor(int m350Slot) => Math.Clamp(m350Slot - 1 + s.ProgramForPreset1, 0, 127);

    internal AppSettings Settings => s;

    /// <summary>
    /// Needs a non-empty selection before the store dialog opens.
    /// </summary>
    private async Task OpenStore()
    {
        int i = lstPresets.SelectedIndex;
        if (i < 0 || s.Presets[i].IsEmpty) { SetStatus("Select a preset to store on the M350 first."); return; }
        if (storeOpen) return;
        storeOpen = true;
        try { await new StoreWindow(this, i).ShowDialog(this); }
        finally { storeOpen = false; }
    }

    /// Makes a screen preset's settings the M350's current ones and sends them.
    internal bool StoreSend(int index)
    {
        // Setting the selection fires its handler, which updates the name box and status before
        // the preset is loaded.
        lstPresets.SelectedIndex = index;
        var p = s.Presets[index];
        LoadScreen(p);
        MarkCurrent(index + 1);
        return SendAll();
    }

    /// Records where a preset now lives on the M350, which is what lets it be
    /// recalled with a MIDI program change afterwards.
    internal void MarkStored(int index, int slot)
    {
        // A unit slot can belong to only one preset, so any other preset that recorded this slot
        // loses it.
        for (int i = 0; i < 99; i++)
            if (i != index && s.Presets[i].M350Slot == slot) { s.Presets[i].M350Slot = 0; RefreshRow(i); }
        s.Presets[index].M350Slot = slot;
        RefreshRow(index);
        s.Save();
        SetStatus($"{s.Presets[index].Name} is stored on the M350 at location {slot}.");
    }

    /// Switches both effect engines off.
    internal void EnginesOff()
    {
        // Both engines get the configured off value, with no change to the screen.
        SendCC(CC_DOFF, s.EngineOffValue);
        SendCC(CC_ROFF, s.EngineOffValue);
    }

    /// <summary>
    /// Entry points that let the other windows send through this window's channel and logging.
    /// </summary>
    internal void SendProgram(int program) => SendPC(program);
    internal void MonitorSendCC(int cc, int value) => SendCC(cc, value);
    internal void MonitorSendPC(int program) => SendPC(program);

    /// <summary>
    /// If the window has no top level, nothing happens. Any launch failure is reported in the
    /// status line instead.
    /// </summary>
    private async void OpenCoffee()
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top != null)
                await top.Launcher.LaunchUriAsync(new Uri("https://buymeacoffee.com/syvevo"));
        }
        catch { SetStatus("Could not open the web browser. The page is buymeacoffee.com/syvevo"); }
    }

    /// <summary>
    /// Indexes 0 to 1 use Drive and Ratio, index 2 uses Amount and Frequency, indexes 3 to 8 use
    /// Speed and Depth, and everything else, including no selection, uses Timing and Feedback.
    /// </summary>
    private void UpdateDelayCaptions()
    {
        (kTiming.Caption, kFeedback.Caption) = cbDelayType.SelectedIndex switch
        {
            >= 0 and <= 1 => ("Drive", "Ratio"),
            2 => ("Amount", "Frequency"),
            >= 3 and <= 8 => ("Speed", "Depth"),
            _ => ("Timing", "Feedback"),
        };
        // Tap only applies to the delay types.
        btnTap.IsEnabled = IsDelayType(cbDelayType.SelectedIndex);
    }

    /// <summary>
    /// The dialog edits the settings object directly. Restored means the presets were replaced, so
    /// every row is refreshed and no preset stays current. Saved writes the settings to storage.
    /// </summary>
    private async Task OpenSettings()
    {
        var w = new SettingsWindow(s);
        await w.ShowDialog(this);
        if (w.Restored)
        {
            for (int i = 0; i < 99; i++) RefreshRow(i);
            MarkCurrent(0);
        }
        if (w.Saved)
        {
            s.Save();
            SetStatus("Settings saved.");
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Uses the "lbl" class by default. Passing null adds no class.
    /// </summary>
    private static TextBlock T(string text, string? cls = "lbl")
    {
        var t = new TextBlock { Text = text };
        if (cls != null) t.Classes.Add(cls);
        return t;
    }
    private static TextBlock Note(string text) => T(text, "note");

    /// <summary>
    /// Untitled cards hold the body alone. Titled ones dock a heading above it.
    /// </summary>
    private static Border Card(string? title, Control body)
    {
        var b = new Border();
        b.Classes.Add("card");
        if (title == null) { b.Child = body; return b; }
        var head = T(title, "h");
        head.Margin = new Thickness(0, 0, 0, 10);
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        // Centres short bodies in the space left below the heading. List boxes and dock panels
        // keep stretching to fill it.
        if (body.VerticalAlignment == VerticalAlignment.Stretch && body is not ListBox && body is not DockPanel)
            body.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(body);
        b.Child = dock;
        return b;
    }

    /// <summary>
    /// A NaN width lets the button size to its text. Every button is 32 pixels high.
    /// </summary>
    private static Button Btn(string text, Action click, double width = double.NaN, string? cls = null)
    {
        var b = new Button { Content = text, Width = width, Height = 32, Padding = new Thickness(10, 0) };
        if (cls != null) b.Classes.Add(cls);
        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Row(double spacing, params Control[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    private static ComboBox Combo(double width, IEnumerable<string>? items = null)
    {
        var cb = new ComboBox { Width = width, Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
        if (items != null) foreach (var i in items) cb.Items.Add(i);
        return cb;
    }

    /// <summary>
    /// Integers only. The mouse wheel steps the value because the spinner buttons are hidden.
    /// </summary>
    private static NumericUpDown Num(double width, int value, int max = 127)
    {
        return new NumericUpDown
        {
            Width = width, Height = 32, Minimum = 0, Maximum = max, Increment = 1,
            Value = value, FormatString = "0", ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
            VerticalContentAlignment = VerticalAlignment.Center, ShowButtonSpinner = false, AllowSpin = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// A toggle labelled "On" shows On or Off to match its state; other toggles keep their label.
    /// The caption updates even while loading, but the callback does not run.
    /// </summary>
    private ToggleButton Toggle(string text, double width, Action<bool> changed)
    {
        var t = new ToggleButton { Content = text == "On" ? "Off" : text, Width = width, Height = 32 };
        t.IsCheckedChanged += (_, _) =>
        {
            if (text == "On") t.Content = t.IsChecked == true ? "On" : "Off";
            if (loading) return;
            changed(t.IsChecked == true);
        };
        return t;
    }

    /// <summary>
    /// Starts from the current preset's value for this CC. Each change is written to the preset,
    /// even while loading, and sent only once loading is over.
    /// </summary>
    private Knob MakeKnob(string caption, int cc)
    {
        var k = new Knob { Caption = caption };
        k.SetValueSilently(Cur.Get(cc));
        k.ValueChanged += (_, _) =>
        {
            Cur.Set(cc, k.Value);
            if (!loading) SendCC(cc, k.Value);
        };
        return k;
    }

    private void SetStatus(string text) => lblStatus.Text = text;

    /// <summary>
    /// Saves, unhooks the incoming-message handler, then disposes the ports.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        s.Save();
        midi.MessageReceived -= OnMidiIn;
        midi.Dispose();
        base.OnClosing(e);
    }

    #endregion

    #region Headless test hooks

    /// <summary>
    /// Test hooks that drive private members directly. They bypass the usual status and dialog
    /// steps.
    /// </summary>
    public void TestStyle(int index) => cbStyle.SelectedIndex = index;

    public void TestSelect(int index)
    {
        lstPresets.SelectedIndex = index;
        lstPresets.ScrollIntoView(index);
    }

    public void TestConnect() => Connect();

    public string TestLinkText => linkText.Text;
    public void TestSetLink(LinkState l) => SetLink(l);

    /// <summary>
    /// Marks the window connected and untested without opening any port, so sends still find the
    /// port closed.
    /// </summary>
    public void TestForceConnected()
    {
        connected = true;
        btnConnect.Content = "Disconnect";
        SetLink(LinkState.PortOpen);
    }

    public void TestAllEffectsOff() => AllEffectsOff();
    public string? TestDelayButton => tDelayOn.Content as string;

    public void TestFitPanels() => FitPanels();

    /// Top of the first effect card, bottom of the card below the effects, top
    /// and bottom of the preset card, and the left edge of the first knob of
    /// each effect card.
    public (double In, double End, double Presets, double Status, double[] In3) TestAlignment()
    {
        // The preset card is the nearest ancestor Border with the card class. Points that cannot
        // be translated give -1.
        var c = lstPresets.GetVisualAncestors().OfType<Border>().First(b => b.Classes.Contains("card"));
        double Y(Visual v) => v.TranslatePoint(new Point(0, 0), this)?.Y ?? -1;
        double X(Visual v) => v.TranslatePoint(new Point(0, 0), this)?.X ?? -1;
        // Child 3 is the action card, the fourth child added to the effect grid.
        var row3 = (Border)rightPanels.Children[3];
        return (Y(effectCards[0]), Y(row3) + row3.Bounds.Height, Y(c), Y(c) + c.Bounds.Height,
                new[] { X(kIn), X(kTiming), X(kPre) });
    }

    public string? TestReverbButton => tRevOn.Content as string;

    public void TestMarkStored(int index, int slot) => MarkStored(index, slot);

    /// <summary>
    /// Changes the recall settings in memory only, without saving.
    /// </summary>
    public void TestStoredRecall(bool usePc, int offset)
    {
        s.RecallSendsProgramChange = usePc;
        s.ProgramForPreset1 = offset;
    }

    public Window TestStoreWindow(int index) => new StoreWindow(this, index);
    public string TestTag(int index) => rows[index].M350Tag;
    public int TestSelected => lstPresets.SelectedIndex;
    public void TestOpenMonitor() => OpenMonitor();
    public Window? TestMonitorWindow => monWin;
    /// <summary>
    /// Stores the port name as a side effect, then applies the same already-confirmed test that
    /// Connect uses.
    /// </summary>
    public bool TestStartupAssumed(string port)
    {
        s.MidiOutName = port;
        return s.LastConfirmedPort == port && s.LastConfirmedChannel == s.Channel;
    }
    public string TestStatus => lblStatus.Text;
    public IReadOnlyList<string> TestMonitor => monitor;

    #endregion
}
