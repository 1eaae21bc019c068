/*
 * Checks recalling, browsing, editing and sending presets from the list. A recall sends the
 * fourteen preset control changes in a fixed order and then four taps of CC 80; offline it only
 * changes the screen and the saved current preset.
 */
namespace M350Remote.Tests;

public class PresetTests : WindowTest
{
    [AvaloniaFact]
    public async Task Set_patch_sends_the_whole_preset_then_the_taps()
    {
        var w = OpenConnected();
        w.TestSelect(Index(w, "Dotted Eighth 120 BPM"));
        Click(Button(w, "Set Patch"));
        await Until(() => Sent().Length == 18 * 3);
        // The order is delay type (50) and engine (82), reverb type (51) and engine (83), the
        // knobs on CC 12–14 and 16–20, Digital In (15), Bypass (81), and then the taps.
        Assert.Equal(Cc((50, 14), (82, 127), (51, 8), (83, 127), (12, 64), (13, 56), (14, 50), (16, 64), (17, 50),
                        (18, 64), (19, 50), (20, 64), (15, 0), (81, 0), (80, 127), (80, 127), (80, 127), (80, 127)), Sent());
        Assert.Equal("Set patch Dotted Eighth 120 BPM. Tempo 120 BPM, Dotted 1/8 = 375 ms.", w.TestStatus);
    }

    [AvaloniaFact]
    public async Task Set_patch_offline_changes_the_screen_and_a_stored_copy_goes_by_program_change()
    {
        var w = Open();
        int i = Index(w, "Dotted Eighth 120 BPM");
        w.TestSelect(i);
        Click(Button(w, "Set Patch"));
        Assert.Equal("Showing Dotted Eighth 120 BPM. Not connected, so nothing was sent.", w.TestStatus);
        Assert.Equal("Tap 375 ms", Find<Button>(w, b => b.Content is string s && s.StartsWith("Tap ")).Content);
        // CurrentPreset is saved counted from 1, so index i is kept as i + 1. The Clear step in
        // another test expects 0 when no preset is current.
        Assert.Equal(i + 1, AppSettings.Load().CurrentPreset);
        Assert.Empty(Sent());

        w.Settings.CheckOnConnect = false;
        w.TestConnect();
        w.Settings.RecallSendsProgramChange = true;
        w.MarkStored(i, 7);
        Click(Button(w, "Set Patch"));
        // With a copy marked on slot 7 and RecallSendsProgramChange on, the recall is expected as
        // one two-byte program change, followed by the taps.
        await Until(() => Sent().Length == 2 + 4 * 3);
        // Slot 7 goes out as program 6 because the program for preset 1 defaults to 0.
        Assert.Equal([0xCC, 6, .. Cc((80, 127), (80, 127), (80, 127), (80, 127))], Sent());
    }

    [AvaloniaFact]
    public void Arrows_skip_empty_slots_and_stop_at_the_ends()
    {
        var w = Open();
        w.Settings.Presets[1] = new PresetData();
        w.TestSelect(0);
        Click(Button(w, "▶"));
        // Slot 1 was emptied, so ▶ from 0 goes to 2.
        Assert.Equal(2, w.TestSelected);
        Assert.Equal("Showing Organ Club. Not connected, so nothing was sent.", w.TestStatus);
        Click(Button(w, "◀"));
        // The first ◀ skips back over the empty 1 to 0, and the second stays at 0.
        Click(Button(w, "◀"));
        Assert.Equal(0, w.TestSelected);

        int last = w.Settings.Presets.FindLastIndex(p => !p.IsEmpty);
        w.TestSelect(last);
        Click(Button(w, "▶"));
        Assert.Equal(last, w.TestSelected);
        w.TestSelect(last + 1);
        Click(Button(w, "Set Patch"));
        // Slots are numbered from 1, so index last + 1 is slot last + 2.
        Assert.Equal($"Slot {last + 2} is empty.", w.TestStatus);
    }

    [AvaloniaFact]
    public async Task Rename_save_here_and_clear_are_kept_in_the_settings()
    {
        var w = Open();
        var name = Find<TextBox>(w, t => t.Watermark == "Preset name");
        w.TestSelect(60);
        name.Text = "New";
        Click(Button(w, "Rename"));
        // Index 60 is empty in the factory list, so Rename is refused there.
        Assert.Equal("That slot is empty. Use Save Here to store the screen in it.", w.TestStatus);
        w.TestSelect(0);
        name.Text = " ";
        Click(Button(w, "Rename"));
        Assert.Equal("Type a name first.", w.TestStatus);
        name.Text = "Grand Hall";
        Click(Button(w, "Rename"));
        Assert.Equal("Grand Hall", Rows(w)[0].Name);

        w.MarkStored(1, 4);
        w.TestSelect(1);
        Knob(w, "Mix").Value = 99;
        name.Text = "Ballad 2";
        Click(Button(w, "Save Here"));
        await Answer(w, "Save Here", "Replace");
        // Save Here over the preset marked on slot 4 is expected to clear its M350 tag, and its
        // saved slot becomes 0.
        Assert.Equal(("Ballad 2", ""), (Rows(w)[1].Name, Rows(w)[1].M350Tag));

        w.TestSelect(2);
        Click(Button(w, "Set Patch"));
        Click(Button(w, "Clear"));
        await Answer(w, "Clear", "Clear");
        // Clearing the current preset leaves none current, saved as 0.
        Assert.False(Rows(w)[2].IsCurrent);

        var s = AppSettings.Load();
        Assert.Equal("Grand Hall", s.Presets[0].Name);
        Assert.Equal(("Ballad 2", 99, "Soft repeats under a long acoustic hall.", 0),
                     (s.Presets[1].Name, s.Presets[1].Mix, s.Presets[1].Notes, s.Presets[1].M350Slot));
        Assert.True(s.Presets[2].IsEmpty);
        Assert.Equal(0, s.CurrentPreset);
    }

    [AvaloniaFact]
    public void Send_all_needs_a_connection_then_sends_the_screen_in_order()
    {
        var w = Open();
        Click(Button(w, "Send All to M350"));
        Assert.Equal("Not connected: the screen changed but nothing was sent.", w.TestStatus);
        Assert.Empty(Sent());

        w.Settings.CheckOnConnect = false;
        w.TestConnect();
        Click(Button(w, "Send All to M350"));
        // A fresh screen sends its defaults, most knobs at 64, in the same order as a recall.
        Assert.Equal(Cc((50, 14), (82, 127), (51, 1), (83, 127), (12, 64), (13, 64), (14, 64), (16, 64), (17, 64),
                        (18, 64), (19, 64), (20, 64), (15, 0), (81, 0)), Sent());
    }

    [AvaloniaFact]
    public void All_effects_off_recalls_dry_or_switches_both_engines_off()
    {
        var w = OpenConnected();
        Click(Button(w, "All Effects Off"));
        // While a preset named Dry exists, All Effects Off recalls it.
        Assert.Equal(Index(w, "Dry"), w.TestSelected);
        Assert.Equal("Set patch Dry.", w.TestStatus);

        w.Settings.Presets[Index(w, "Dry")].Name = "Clean";
        w.Settings.EngineOffValue = 5;
        w.TestSelect(Index(w, "Ballad Piano"));
        Click(Button(w, "Set Patch"));
        int from = Sent().Length;
        Click(Button(w, "All Effects Off"));
        // With none named Dry after the rename, it sends both engine switches at EngineOffValue,
        // and both buttons read Off.
        Assert.Equal(Cc((82, 5), (83, 5)), Sent(from));
        Assert.Equal(("Off", "Off"), (w.TestDelayButton, w.TestReverbButton));
    }
}
