/*
 * Builds a diagnostics window in code with a form that sends one program change or one control
 * change, a checkbox tied to a settings flag, and a list showing a message log. The Send buttons
 * pass the entered numbers to MainWindow's MonitorSendPC and MonitorSendCC. The log collection
 * belongs to the caller, so the list updates as entries are added elsewhere, and the Clear button
 * empties it for every other user of the collection too.
 */
using System;
using System.Globalization;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace M350Remote;

/// <summary>
/// Diagnostics window: send individual MIDI messages by hand and watch
/// both directions go by. Everything it sends goes through MainWindow's
/// public Monitor* methods.
/// </summary>
public class MonitorWindow : Window
{
    private readonly ListBox lstMon;
    /// <summary>
    /// Shared with the caller; this window only reads it, except through the Clear button.
    /// </summary>
    private readonly ObservableCollection<string> log;

    public MonitorWindow(MainWindow main, ObservableCollection<string> log, AppSettings s)
    {
        this.log = log;
        Title = "Test & MIDI Monitor";
        Width = 860; Height = 440; MinWidth = 700; MinHeight = 320;
        FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Dynamic resource bindings make the window recolour whenever MelvolinTheme.Apply replaces
        // these brushes.
        Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("WinBg"));
        Bind(ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg"));

        // Inputs are limited to 0–127, the range of a MIDI data byte, and are shown as whole
        // numbers without spinner buttons.
        static NumericUpDown Num(int v) => new() { Width = 70, Height = 32, Minimum = 0, Maximum = 127, Increment = 1,
            Value = v, FormatString = "0",
            ParsingNumberStyle = NumberStyles.Integer, ShowButtonSpinner = false, AllowSpin = true,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        static TextBlock Lbl(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center };
        static Button Btn(string t, Action a) { var b = new Button { Content = t, Width = 70, Height = 32 }; b.Click += (_, _) => a(); return b; }

        var nPc = Num(0); var nCc = Num(82); var nVal = Num(127);
        // The odd columns and row 1 are 8-pixel gaps, which is why controls are placed only in
        // even cells.
        var g = new Grid { ColumnDefinitions = new("Auto,8,Auto,8,Auto,8,Auto,8,Auto"), RowDefinitions = new("Auto,8,Auto") };
        void Put(Control c, int r, int col) { Grid.SetRow(c, r); Grid.SetColumn(c, col); g.Children.Add(c); }
        // Value is null when the box is empty, so a blank field sends 0.
        Put(Lbl("Program change"), 0, 0); Put(nPc, 0, 2); Put(Btn("Send", () => main.MonitorSendPC((int)(nPc.Value ?? 0))), 0, 4);
        Put(Lbl("Control change"), 2, 0); Put(nCc, 2, 2);
        Put(Lbl("Value"), 2, 4); Put(nVal, 2, 6);
        Put(Btn("Send", () => main.MonitorSendCC((int)(nCc.Value ?? 0), (int)(nVal.Value ?? 0))), 2, 8);

        var chk = new CheckBox { Content = "Hide MIDI clock and active sensing", IsChecked = s.HideClock };
        // Writes straight into the shared settings object every time the box is toggled.
        chk.IsCheckedChanged += (_, _) => s.HideClock = chk.IsChecked == true;

        var note = new TextBlock
        {
            Text = "Found by testing on the M350:\n" +
                   "• Engines: CC 82 / 83 = 0 turns off, 127 turns on.\n" +
                   "• Types: CC 50 / 51 = 0 Off, 1–15 the types\n" +
                   "   (14 Studio Delay, 10 Slapback, 4 Smooth Chorus).\n" +
                   "• Mix (CC 13) sets reverb and delay only.\n" +
                   "Still to check: does turning an M350 knob\nsend a CC (watch for IN lines)?"
        };
        note.Classes.Add("note");

        var top = new StackPanel { Spacing = 12, Children = { g, chk, note } };

        lstMon = new ListBox { ItemsSource = log };
        lstMon.Classes.Add("monitor");
        var clear = new Button { Content = "Clear", Width = 80, Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        clear.Click += (_, _) => log.Clear();
        var monPanel = new DockPanel();
        // Clear is added before the list and docked to the bottom, so the list, as the last child,
        // fills the remaining space.
        monPanel.Children.Add(clear);
        monPanel.Children.Add(lstMon);
        DockPanel.SetDock(clear, Dock.Bottom);

        var grid = new Grid { ColumnDefinitions = new("Auto,16,*") };
        grid.Children.Add(top);
        grid.Children.Add(monPanel);
        Grid.SetColumn(monPanel, 2);
        Content = new Border { Padding = new Thickness(12), Child = new Border { Child = grid, Classes = { "card" } } };
        // Jumps to the newest log entry when the window opens.
        Opened += (_, _) => ScrollToEnd();
    }

    public void ScrollToEnd()
    {
        // The guard is needed because an empty log has no last index to scroll to.
        if (log.Count > 0) lstMon.ScrollIntoView(log.Count - 1);
    }
}
