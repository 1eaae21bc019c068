/*
 * Checks that each edit on the main window sends its control change on channel 13 as it is made,
 * and that tapping the tempo sends its taps over time.
 */
namespace M350Remote.Tests;

public class EditTests : WindowTest
{
    [AvaloniaFact]
    public void Knobs_switches_and_types_send_their_control_changes()
    {
        var w = OpenConnected();
        (w.Settings.EngineOnValue, w.Settings.EngineOffValue) = (100, 5);
        Knob(w, "In Level").Value = 70;
        Toggle(w, "Digital In").IsChecked = true;
        Toggle(w, "Digital In").IsChecked = false;
        Toggle(w, "Bypass").IsChecked = true;
        var types = Combo(w, "Studio Delay");
        // With the default type mode, index 9 is expected as value 10. After TypeMode is set to 1,
        // index 10 is expected as 91.
        types.SelectedIndex = 9;
        w.Settings.TypeMode = 1;
        types.SelectedIndex = 10;
        // The delay engine's On toggle comes before the reverb's.
        var engines = w.GetLogicalDescendants().OfType<ToggleButton>().Where(t => t.Content is "On" or "Off").ToArray();
        engines[0].IsChecked = false;
        engines[0].IsChecked = true;
        engines[1].IsChecked = false;
        // Engine switches use the values set above, 5 for off and 100 for on, on CC 82 for delay
        // and CC 83 for reverb.
        Assert.Equal(Cc((12, 70), (15, 127), (15, 0), (81, 127), (50, 10), (50, 91), (82, 5), (82, 100), (83, 5)), Sent());
    }

    [AvaloniaFact]
    public async Task Tempo_taps_the_delay_time_in()
    {
        var w = OpenConnected();
        Click(Button(w, "TAP"));
        Assert.Equal(Cc((80, 127)), Sent());

        Knob(w, "Timing").Value = 30;
        Find<NumericUpDown>(w, _ => true).Value = 120;
        // At 120 BPM a beat is 60000 / 120 = 500 ms, and a dotted eighth is 3/4 of it, 375 ms.
        var tempo = Button(w, "Tap 375 ms");
        int from = Sent().Length;
        Click(tempo);
        await Until(() => Sent(from).Length == 5 * 3);
        Assert.Equal(Cc((16, 64), (80, 127), (80, 127), (80, 127), (80, 127)), Sent(from));
        Assert.Equal(64, w.Settings.Current.Timing);

        Combo(w, "Studio Delay").SelectedItem = "Smooth Chorus";
        Assert.False(tempo.IsEnabled);
        Assert.False(Button(w, "TAP").IsEnabled);
    }
}
