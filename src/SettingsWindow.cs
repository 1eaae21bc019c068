/*
 * A modal dialog that shows the fields of the AppSettings object it is given and writes them back
 * into it. OK copies every control's value into s, sets Saved and closes. Cancel closes without
 * writing anything. Restore is separate from both: once confirmed, it replaces the presets and
 * saves to disk straight away, then sets Restored. The two flags let the owner tell afterwards
 * which of these actions happened.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace M350Remote;

public class SettingsWindow : Window {
    /// <summary>
    /// This is true only after OK. OK writes into s but does not call s.Save itself.
    /// </summary>
    public bool Saved { get; private set; }
    /// <summary>
    /// This stays true even if the dialog is then cancelled, because the restore has already been
    /// saved.
    /// </summary>
    public bool Restored { get; private set; }

    public SettingsWindow(AppSettings s) {
        // The starting value is clamped to the range, so an out-of-range stored value shows as the
        // nearest limit. For example, 200 shows as 127, and 127 is written back on OK.
        static NumericUpDown Num(int min, int max, int v) => new NumericUpDown {
            Width = 130,
            Minimum = min,
            Maximum = max,
            Increment = 1,
            Value = Math.Clamp(v, min, max),
            FormatString = "0",
            ParsingNumberStyle = System.Globalization.NumberStyles.Integer
        };
        static TextBlock Lbl(string t) => new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center };
        static TextBlock Note(string t) => new TextBlock { Text = t, Classes = { "note" } };

        Title = "Settings";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The colours use dynamic resource bindings, so they follow changes to the "WinBg" and
        // "Fg" resources while the window is open.
        this.Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("WinBg"));
        this.Bind(ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg"));FontSize = 13;

        var nProg = Num(0, 1, s.ProgramForPreset1);
        var nOff = Num(0, 127, s.EngineOffValue);
        var nOn = Num(0, 127, s.EngineOnValue);
        // The radio buttons share a group, so checking one clears the other. A stored TypeMode
        // other than 0 or 1 leaves both unchecked, and OK then saves 0.
        var rEnum = new RadioButton { Content = "0 = Off, 1–15 = types (tested)", GroupName = "types", IsChecked = s.TypeMode == 0 };
        var rScaled = new RadioButton { Content = "Spread over 0–127", GroupName = "types", IsChecked = s.TypeMode == 1 };
        var chkPc = new CheckBox { Content = "Set Patch recalls the M350's stored copy when a preset has one", IsChecked = s.RecallSendsProgramChange };
        var chkCheck = new CheckBox { Content = "Test the M350 connection (BYPASS light) when connecting", IsChecked = s.CheckOnConnect };

        var g = new Grid {
            ColumnDefinitions = new("*,Auto"),
            RowDefinitions = new("Auto,Auto,Auto,Auto,Auto"),
        };
        // Column 0 holds labels and notes, and column 1 holds the number boxes. Each control gets
        // a vertical margin of 4.
        void Row(Control c, int r, int col) { Grid.SetRow(c, r); Grid.SetColumn(c, col); c.Margin = new(0, 4); g.Children.Add(c); }
        Row(Lbl("Program change that recalls M350 preset 1"), 0, 0); Row(nProg, 0, 1);
        // ProgramOffsetTested is read only once, when the window is built.
        Row(Note(s.ProgramOffsetTested ? "Confirmed by the recall test in Store on M350."
                                       : "Set automatically by the recall test in Store on M350."), 1, 0);
        Row(Lbl("CC 82 / 83 value that turns an engine OFF"), 2, 0); Row(nOff, 2, 1);
        Row(Lbl("CC 82 / 83 value that turns an engine ON"), 3, 0); Row(nOn, 3, 1);
        Row(Note("Tested on the M350: OFF = 0, ON = 127."), 4, 0);

        var restore = new Button { Content = "Restore factory presets…", Classes = { "danger" } };
        restore.Click += async (_, _) => {
            // If the confirmation is declined, nothing is changed.
            if (!await Dialogs.Confirm(this, "Restore factory presets", "Replace all 99 presets with the factory list? Your own presets will be lost.", "Restore", true))
                return;
            // CurrentPreset is reset to 0 so it points into the new list. s.Save then persists the
            // whole object, but the control edits are not yet copied into it.
            s.Presets = FactoryPresets.Create();
            s.CurrentPreset = 0;
            s.Save();
            Restored = true;
            await Dialogs.Message(this, "Restore factory presets", "Factory presets restored.");
        };

        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true, Classes = { "accent" } };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
        ok.Click += (_, _) => {
            // Value is null when a box is cleared. In that case the fallback is used: 0 for
            // program and OFF, 127 for ON.
            s.ProgramForPreset1 = (int)(nProg.Value ?? 0);
            s.EngineOffValue = (int)(nOff.Value ?? 0);
            s.EngineOnValue = (int)(nOn.Value ?? 127);
            // TypeMode becomes 1 only when the scaled option is checked, and 0 otherwise.
            s.TypeMode = rScaled.IsChecked == true ? 1 : 0;
            s.RecallSendsProgramChange = chkPc.IsChecked == true;
            s.CheckOnConnect = chkCheck.IsChecked == true;
            Saved = true;
            Close();
        };
        // IsCancel makes Escape do the same. Here s is left untouched.
        cancel.Click += (_, _) => Close();

        Content = new StackPanel {
            Margin = new(16), Spacing = 14, Children = {
                new Border { Classes = { "card" }, Child = new StackPanel {
                    Spacing = 8, Children = {
                        g,
                        Lbl("Delay and reverb type values (CC 50 / 51)"),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, Margin = new(12, 0, 0, 0),
                            Children = { rEnum, rScaled } },
                        Note("Tested on the M350: CC 50 = 14 is Studio Delay, 10 Slapback, 4 Smooth Chorus."),
                        new Separator(),
                        chkPc,
                        Note("Presets stored on the M350 show an \"M350 nn\" tag in the list. Recall uses a program change (the tempo is still tapped in). Unticked: every preset's settings are sent."),
                        new Separator(),
                        chkCheck,
                        Note("Blinks the M350's BYPASS light 3 times after Connect and asks whether you saw it."),
                        new Separator(),
                        restore,
                    }
                } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, cancel } },
            }
        };
    }
}
