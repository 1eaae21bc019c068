/*
 * A dialog that walks the user through setting the M350's MIDI channel and then checks the
 * connection. The channel is read from the main window once, at construction, to build the step
 * text, and read again when an answer is given. Run Test asks the main window to blink the M350's
 * bypass light, then shows a Yes/No question. The answer sets the main window's link state and
 * shows either a confirmation or a checklist. The running flag and main.IsConnected together
 * decide whether the button is enabled. When runTestNow is set, the test starts as soon as the
 * window opens.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace M350Remote;

public class MidiSetupWindow : Window
{
    /// <summary>
    /// The owning window supplies Channel, IsConnected, BlinkBypass and SetLink.
    /// </summary>
    readonly MainWindow main;
    readonly Button runBtn;
    readonly TextBlock testInfo;
    readonly StackPanel askPanel, resultPanel;
    /// <summary>
    /// True while BlinkBypass is in progress. It blocks a second test from starting and keeps the
    /// button disabled.
    /// </summary>
    bool running = false;

    public MidiSetupWindow(MainWindow main, bool runTestNow)
    {
        this.main = main;
        // Captured once, so the section 1 text does not follow later channel changes. Answer reads
        // main.Channel again.
        int ch = main.Channel;

        Title = "MIDI Setup";
                Width = 640; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontSize = 13;
        // Dynamic resource bindings let the background and text colours follow changes to the
        // "WinBg" and "Fg" resources.
        Bind(BackgroundProperty, new DynamicResourceExtension("WinBg"));
        Bind(ForegroundProperty, new DynamicResourceExtension("Fg"));

        // ---------------- 1. Set the channel ----------------
        int steps = ch - 1;
        var setCard = Card("1.  Set the M350's MIDI channel",
            Step("1", "On the M350, press and hold the PRESET ON/OFF key for about 2.5 seconds. "
                    + "The display shows the current MIDI channel as a number: \"01\" means "
                    + "channel 1, \"13\" means channel 13. (\"o\" means Omni, all channels; "
                    + "\"OF\" means Off.)"),
            Step("2", "Press the ▲ (up) or ▼ (down) arrow key beside the display, once for each step. "
                    + (steps <= 0 ? "Channel 1 is the starting value."
                                  : $"From 01 it takes {steps} press{(steps == 1 ? "" : "es")} of ▲ "
                                    + $"to reach {ch:00}.")),
            Step("3", "Press LOAD to confirm. If the display still shows the channel number, "
                    + "press PRESET ON/OFF once to leave the menu."),
            Step("4", $"Check that this app's Channel box shows the same number: {ch}."),
            Heading("Good to know"),
            Bullet("Don't use Omni (\"o\"): the M350 would also obey the program "
                    + "changes meant for the Integra-7. Use a channel no other device uses."),
            Bullet("The display \"- -\" means the M350 follows its front knobs. After the app "
                    + "sends a patch, the display blinks a preset number (such as 01): the M350 "
                    + "is using the app's settings. Press PRESET ON/OFF to go back to the front knobs."),
            Bullet("The same menu holds Bulk Dump and the software versions (\"AP\", \"Fr\"). "
                    + "Arrow back to the channel number before pressing LOAD."),
            Bullet("A factory reset (holding TAP while powering on) sets the channel back to 1 "
                    + "and erases all presets stored on the unit."));

        // ---------------- 2. Run test ----------------
        runBtn = new Button { Content = "Run Test", MinWidth = 110 };
        runBtn.Classes.Add("accent");
        // The async lambda lets the click handler await the whole test sequence.
        runBtn.Click += async (_, _) => await RunTest();
        testInfo = Para("");

        var yesBtn = new Button { Content = "Yes", MinWidth = 80 };
        yesBtn.Classes.Add("accent");
        var noBtn = new Button { Content = "No", MinWidth = 80 };

        yesBtn.Click += (_, _) => Answer(true);
        noBtn.Click += (_, _) => Answer(false);

        // Hidden until a test finishes, so the question only appears after the light has blinked.
        askPanel = new StackPanel { IsVisible = false, Spacing = 8 };
        askPanel.Children.Add(new TextBlock { Text = "Did the BYPASS light on the M350 blink 3 times?",
                                              FontWeight = FontWeight.SemiBold });
        askPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                                Spacing = 8, Children = { yesBtn, noBtn } });

        resultPanel = new StackPanel { IsVisible = false, Spacing = 6 };

        var testCard = Card("2.  Test the connection",
            Para("Click Run Test and watch the BYPASS light on the M350's front panel. The app "
                  + "turns bypass on and off 3 times, then asks what you saw. The effects drop out "
                  + "briefly during the test, so run it before you play."),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
                              Children = { runBtn, testInfo } },
            askPanel,
            resultPanel);

        // ---------------- footer ----------------
        var close = new Button { Content = "Close", MinWidth = 90, IsCancel = true,
                                  HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12,
            Children = { setCard, testCard, close },
        };

        // Sets the initial enabled state and hint text from the current connection state.
        UpdateRunButton();
        // Hooked to Opened so the blinking starts only once the dialog is on screen.
        if (runTestNow)
            Opened += async (_, _) => await RunTest();
    }

    void UpdateRunButton()
    {
        runBtn.IsEnabled = main.IsConnected && !running;
        testInfo.Text    = main.IsConnected ? "" : "Connect first (top bar), then run the test.";
    }

    /// <summary>
    /// If a test is already running or there is no connection, it only refreshes the button.
    /// Otherwise it hides any earlier question and result, awaits the blink, then clears running
    /// and shows the question.
    /// </summary>
    async Task RunTest()
    {
        if (running || !main.IsConnected) { UpdateRunButton(); return; }
        running = true;
        askPanel.IsVisible = false;
        resultPanel.IsVisible = false;
        UpdateRunButton();
        testInfo.Text = "Watch the BYPASS light…";

        await main.BlinkBypass();

        testInfo.Text = "";
        running = false;
        UpdateRunButton();
        askPanel.IsVisible = true;
    }

    /// <summary>
    /// Clears earlier results first, so answering again after a rerun replaces them instead of
    /// stacking them. Yes marks the link Confirmed with a green line. No marks it NotResponding
    /// with an amber line and a checklist that names the current channel.
    /// </summary>
    void Answer(bool sawIt)
    {
        askPanel.IsVisible = false;
        resultPanel.Children.Clear();
        int ch = main.Channel;
        if (sawIt)
        {
            main.SetLink(LinkState.Confirmed);
            resultPanel.Children.Add(Result("●  M350 confirmed", Color.Parse("#16A34A")));
            resultPanel.Children.Add(Para($"The M350 is listening on MIDI channel {ch}. "
                                          + "You can close this window."));
        }
        else
        {
            main.SetLink(LinkState.NotResponding);
            resultPanel.Children.Add(Result("●  M350 not responding", Color.Parse("#D97706")));
            resultPanel.Children.Add(Para("Check these, then click Run Test again:"));
            resultPanel.Children.Add(Bullet($"Is the M350 set to channel {ch}? See section 1."));
            resultPanel.Children.Add(Bullet("Is the MIDI interface's OUT plug in the M350's MIDI IN?"));
            resultPanel.Children.Add(Bullet("Is the right MIDI Out port selected in the top bar?"));
            resultPanel.Children.Add(Bullet("Is the M350's MIDI channel set to \"OF\" (Off)? Set it to a number."));
        }
        resultPanel.IsVisible = true;
    }

    // ============================================================
    // Helpers
    // ============================================================
    static Border Card(string title, params Control[] items)
    {
        // "h" and "card" are style class names. The heading is always the first child of the card
        // body.
        var h = new TextBlock { Text = title };
        h.Classes.Add("h");
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(h);
        foreach (var c in items) body.Children.Add(c);
        var b = new Border { Child = body };
        b.Classes.Add("card");
        return b;
    }
    static TextBlock Para(string t) => new()
    {
        Text = t, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };
    static TextBlock Heading(string t) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0),
    };
    static TextBlock Result(string t, Color c) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold, FontSize = 14,
        Foreground = new SolidColorBrush(c),
    };
    /// <summary>
    /// Two-column grid: a fixed 22-wide label that gets a trailing "." in the Auto column, and
    /// wrapping text in the star column.
    /// </summary>
    static Control Step(string n, string t)
    {
        var num = new TextBlock { Text = n + ".", Width = 22, FontWeight = FontWeight.SemiBold };
        var body = Para(t);
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(num, 0); Grid.SetColumn(body, 1);
        g.Children.Add(num); g.Children.Add(body);
        return g;
    }
    /// <summary>
    /// Reuses Step, which would label the row "•.". FixBullet then removes the dot. Step always
    /// returns a Grid, so the null! branch is never taken.
    /// </summary>
    static Control Bullet(string t) => Step("•", t) is Grid g ? FixBullet(g) : null!;
    /// <summary>
    /// Relies on Step adding the label TextBlock as the grid's first child.
    /// </summary>
    static Control FixBullet(Grid g)
    {
        ((TextBlock)g.Children[0]).Text = "•";
        return g;
    }
}
