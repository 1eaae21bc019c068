/*
 * A fixed-width dialog walks the user through storing the bank preset at position index on the
 * M350, showing each step's panel only after the step before it succeeds. Send to M350 hands off
 * to main.StoreSend, and success reveals step 2. The Yes answer records the chosen location
 * through main.MarkStored and reveals step 3. The recall test turns the effects off, waits, then
 * sends the program number that main.ProgramFor gives for the stored location. Answer then updates
 * the shared main.Settings from the user's reply. Persistent data lives in main.Settings; the
 * window holds only its controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace M350Remote;

/// <summary>Guides storing the currently loaded (and possibly tweaked) bank preset into an M350 preset
/// location. Three steps: which location, store on the M350,
/// recall test (which can also determine whether the M350 recalls slot N by program change N or N-1).</summary>
public class StoreWindow : Window
{
    readonly MainWindow main;
    readonly int index;
    readonly NumericUpDown nSlot;
    readonly StackPanel step2, step2Result, step3, step3Result;
    readonly TextBlock step2Text;
    readonly Button recallBtn;
    readonly TextBlock statusText;
    /// <summary>
    /// Reads the location box and falls back to 1 when the box is empty (Value is null).
    /// </summary>
    int Slot => (int)(nSlot.Value ?? 1);
    /// <summary>The location confirmed in step 2, which the recall test recalls.</summary>
    int StoredSlot => main.Settings.Presets[index].M350Slot;

    public StoreWindow(MainWindow main, int index)
    {
        this.main = main; this.index = index;
        var preset = main.Settings.Presets[index];
        Title = "Store on M350"; Width = 600; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; FontSize = 13;
        this.Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("WinBg"));
        this.Bind(ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg"));

        // Starts at the preset's saved location if it has one, otherwise at its list position plus
        // one; e.g. index 4 with no saved location starts at 5.
        nSlot = new NumericUpDown
        {
            Width = 70, Height = 32, Minimum = 1, Maximum = 99, Increment = 1,
            Value = preset.M350Slot > 0 ? preset.M350Slot : index + 1,
            ShowButtonSpinner = false, AllowSpin = true, FormatString = "0",
            ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Keeps the step 2 instructions in step with the number in the box.
        nSlot.ValueChanged += (_, _) => UpdateStep2Text();

        var sendBtn = new Button { Content = "Send to M350", MinWidth = 130 };
        sendBtn.Classes.Add("accent");
        sendBtn.Click += (_, _) =>
        {
            // When StoreSend returns false, step 2 is hidden and a hint is shown. On success, old
            // results, step 3 and the hint are hidden, so each resend restarts from step 2.
            if (!main.StoreSend(index)) { step2.IsVisible = false; Status("Connect to the M350 first (top bar)."); return; }
            step2.IsVisible = true; step2Result.IsVisible = false; step3.IsVisible = false; statusText.IsVisible = false;
        };

        var card1 = Card("1.  Choose the M350 location and send the preset",
            Para($"Preset: {preset.Name}" + (preset.M350Slot > 0 ? $"   (already stored at M350 location {preset.M350Slot})" : "")),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Lbl("M350 location (1–99)"), nSlot, sendBtn } },
            Note("Using the same number as the app's list keeps things simple. Storing overwrites whatever is in that location on the M350."));

        step2Text = Para("");
        var yesBtn = new Button { Content = "Yes, it stopped blinking", MinWidth = 180 };
        yesBtn.Classes.Add("accent");
        var noBtn = new Button { Content = "No", MinWidth = 70 };
        step2Result = new StackPanel { Spacing = 6 }; step2Result.IsVisible = false;
        yesBtn.Click += (_, _) =>
        {
            // Records the number in the box at the moment Yes is clicked, so changing the box
            // afterwards needs another Yes.
            main.MarkStored(index, Slot);
            step2Result.Children.Clear(); step2Result.Children.Add(Result($"●  Stored at M350 location {Slot}", Color.Parse("#16A34A")));
            // Re-enables the recall button and hides any earlier recall answer, so step 3 starts
            // fresh after every confirmed store.
            step2Result.IsVisible = true; step3.IsVisible = true; step3Result.IsVisible = false; recallBtn.IsEnabled = true;
        };
        noBtn.Click += (_, _) =>
        {
            step2Result.Children.Clear(); step2Result.Children.Add(Result("●  Not stored yet", Color.Parse("#D97706")));
            step2Result.Children.Add(Bullet("If the display shows \"- -\": press PRESET ON/OFF once so a number shows, then click Send to M350 again (otherwise the M350 would store its front-knob settings), and repeat step 2."));
            step2Result.Children.Add(Bullet("Hold LOAD a little longer: about 2.5 seconds, until the digits are steady."));
            step2Result.IsVisible = true;
        };

        step2 = new StackPanel { Spacing = 8, IsVisible = false, Children = { Card("2.  Store it on the M350",
            step2Text, Para("Did the number stop blinking?"), new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { yesBtn, noBtn } }, step2Result) } };
        // Fills in the text for the starting value, because the handler is attached after Value
        // was set and only runs on later changes.
        UpdateStep2Text();

        recallBtn = new Button { Content = "Run Recall Test", MinWidth = 140 };
        recallBtn.Classes.Add("accent");
        step3Result = new StackPanel { Spacing = 6 }; step3Result.IsVisible = false;
        recallBtn.Click += async (_, _) => await RecallTest();
        step3 = new StackPanel { Spacing = 8, IsVisible = false, Children = { Card("3.  Check the recall (recommended the first time)",
            Para("The app turns both effects off, then asks the M350 to recall the location you just stored. Play a held chord: the effects should drop out, then come back."),
            recallBtn, step3Result) } };

        var closeBtn = new Button { Content = "Close", MinWidth = 90, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        closeBtn.Click += (_, _) => Close();
        // The send handler above refers to statusText, which is assigned here before any click can
        // run.
        statusText = Para(""); statusText.Foreground = new SolidColorBrush(Color.Parse("#D97706")); statusText.IsVisible = false;

        // Step panels start hidden; card 1 is the only step visible until a send succeeds.
        Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { card1, statusText, step2, step3, closeBtn } };
    }

    void Status(string t) { statusText.Text = t; statusText.IsVisible = true; }

    void UpdateStep2Text()
    {
        // Guards against a call made before step2Text is assigned in the constructor.
        if (step2Text is null) return;
        step2Text.Text =
            $"On the M350 (don't press PRESET ON/OFF; the display should already be blinking a number):\n" +
            $"  a.  Press ▲ or ▼ until the display shows {Slot:00}. The number blinks.\n" +
            $"  b.  Press and hold LOAD for about 2.5 seconds, until the number stops blinking.\n" +
            $"Note: the M350 stores the sound, not the tempo. The app taps the tempo in whenever it recalls the preset.";
    }

    /// <summary>
    /// Builds the step 3 answer buttons only after the program change has been sent, replacing any
    /// earlier set. The location comes from StoredSlot in Settings, not from the box.
    /// </summary>
    async Task RecallTest()
    {
        // Disabling the button stops a second test from starting during the delay below.
        recallBtn.IsEnabled = false; step3Result.IsVisible = false;
        main.EnginesOff();
        // Leaves two seconds with the effects off, so the user can hear them drop out before the
        // recall brings them back.
        await Task.Delay(2000);
        // ProgramFor turns the location into a program number under the numbering held in
        // Settings.
        int pc = main.ProgramFor(StoredSlot);
        main.SendProgram(pc);
        recallBtn.IsEnabled = true;
        step3Result.Children.Clear();
        step3Result.Children.Add(Para("Did the effects come back? What number does the M350 display show now?"));
        var yes = new Button { Content = $"{StoredSlot:00}", MinWidth = 70 }; yes.Classes.Add("accent");
        // Offers the display one lower than expected, clamped at 0; e.g. stored location 1 shows
        // 00.
        var prev = new Button { Content = $"{Math.Max(0, StoredSlot - 1):00}", MinWidth = 70 };
        var none = new Button { Content = "Something else / no change", MinWidth = 200 };
        // Answer codes: 0 means the display matched, -1 means one lower, 99 means anything else.
        yes.Click += (_, _) => Answer(0);
        prev.Click += (_, _) => Answer(-1);
        none.Click += (_, _) => Answer(99);
        step3Result.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { yes, prev, none } });
        step3Result.IsVisible = true;
    }

    /// <summary>
    /// Interprets the recall answer and, for two of the cases, saves a change to Settings.
    /// </summary>
    void Answer(int diff)
    {
        var s = main.Settings;
        step3Result.Children.Clear();
        if (diff == 0)
        {
            // Saves the fact that the numbering has been checked.
            s.ProgramOffsetTested = true; s.Save();
            step3Result.Children.Add(Result("●  Recall works", Color.Parse("#16A34A")));
            step3Result.Children.Add(Para("The M350 recalls this location by program change. To have Set Patch use the stored copy, tick it in Settings."));
        }
        else if (diff == -1 && s.ProgramForPreset1 == 0)
        {
            // Changes the numbering, then resends the recall for the same location under the new
            // numbering. Once the numbering is already shifted, one lower counts as any other result.
            s.ProgramForPreset1 = 1; s.ProgramOffsetTested = true; s.Save();
            main.SendProgram(main.ProgramFor(StoredSlot));
            step3Result.Children.Add(Result("●  Corrected", Color.Parse("#16A34A")));
            step3Result.Children.Add(Para($"The M350 counts program changes one higher than expected. The app has corrected this and sent the recall again: the display should now show {StoredSlot:00}. Run the test again to make sure."));
        }
        else
        {
            step3Result.Children.Add(Result("●  Recall didn't work as expected", Color.Parse("#D97706")));
            step3Result.Children.Add(Bullet("Check the store in step 2 worked (the number stopped blinking)."));
            step3Result.Children.Add(Bullet("Tell Claude what the display showed, so the program change numbering can be corrected."));
        }
        step3Result.IsVisible = true;
    }

    /// <summary>
    /// Puts a heading styled with the "h" class above the given controls, inside a Border with the
    /// "card" class.
    /// </summary>
    static Border Card(string title, params Control[] items)
    {
        var h = new TextBlock { Text = title }; h.Classes.Add("h");
        var s = new StackPanel { Spacing = 8 }; s.Children.Add(h);
        foreach (var c in items) s.Children.Add(c);
        var b = new Border(); b.Child = s; b.Classes.Add("card"); return b;
    }
    static TextBlock Para(string t) => new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    static TextBlock Lbl(string t) => new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center };
    static TextBlock Note(string t) { var b = Para(t); b.Classes.Add("note"); return b; }
    static TextBlock Result(string t, Color c) => new TextBlock { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 14, Foreground = new SolidColorBrush(c) };
    /// <summary>
    /// Lays out a fixed-width dot in the Auto column beside wrapped text in the star column, so
    /// long lines wrap under the text and not under the dot.
    /// </summary>
    static Control Bullet(string t)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var dot = new TextBlock { Text = "•", Width = 16 }; var body = Para(t);
        Grid.SetColumn(body, 1); grid.Children.Add(dot); grid.Children.Add(body);
        return grid;
    }
}
