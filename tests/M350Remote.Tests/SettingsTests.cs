/*
 * Checks the settings dialog, the style choice and the settings file. It covers what OK, Cancel
 * and restoring factory presets keep, and how missing, malformed or old files load with values
 * brought into range. Each test has its own settings folder, so a Load reads only what that test
 * saved.
 */
using Avalonia;
using Avalonia.Media;

namespace M350Remote.Tests;

public class SettingsTests : WindowTest
{
    [AvaloniaFact]
    public async Task Settings_ok_saves_cancel_keeps_and_restore_brings_back_the_factory_presets()
    {
        var w = Open();
        Click(Button(w, "Settings…"));
        var d = await Dialog(w, "Settings");
        var numbers = d.GetLogicalDescendants().OfType<NumericUpDown>().ToArray();
        (numbers[0].Value, numbers[1].Value, numbers[2].Value) = (1, 5, 100);
        Find<RadioButton>(d, r => r.Content as string == "Spread over 0–127").IsChecked = true;
        var boxes = d.GetLogicalDescendants().OfType<CheckBox>().ToArray();
        (boxes[0].IsChecked, boxes[1].IsChecked) = (true, false);
        Click(Button(d, "OK"));
        await Until(() => w.TestStatus == "Settings saved.");
        var s = AppSettings.Load();
        Assert.Equal((1, 5, 100, 1, true, false),
            (s.ProgramForPreset1, s.EngineOffValue, s.EngineOnValue, s.TypeMode, s.RecallSendsProgramChange, s.CheckOnConnect));

        Click(Button(w, "Settings…"));
        d = await Dialog(w, "Settings");
        d.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = 0;
        Click(Button(d, "Cancel"));
        // The 0 typed before Cancel is expected to be discarded.
        await Until(() => w.OwnedWindows.Count == 0);
        Assert.Equal(1, w.Settings.ProgramForPreset1);

        w.TestSelect(0);
        Find<TextBox>(w, t => t.Watermark == "Preset name").Text = "Mine";
        Click(Button(w, "Rename"));
        Click(Button(w, "Set Patch"));
        Click(Button(w, "Settings…"));
        d = await Dialog(w, "Settings");
        Click(Button(d, "Restore factory presets…"));
        await Answer(d, "Restore factory presets", "Restore");
        await Answer(d, "Restore factory presets", "OK");
        Click(Button(d, "Cancel"));
        // Restoring applies at once, even though the dialog then closes with Cancel. The renamed
        // slot is back to Piano Hall, and no preset is current.
        await Until(() => Rows(w)[0].Name == "Piano Hall");
        Assert.False(Rows(w)[0].IsCurrent);
        Assert.Equal(0, AppSettings.Load().CurrentPreset);
    }

    [AvaloniaFact]
    public void A_chosen_style_is_applied_and_kept_after_a_restart()
    {
        var w = Open();
        Combo(w, "Dark Blue").SelectedItem = "Dark Blue";
        Assert.Equal(6, MelvolinTheme.Current.Id);
        Assert.Equal(Color.Parse("#0F2436"), ((ISolidColorBrush)Application.Current!.Resources["WinBg"]!).Color);
        w.Close();

        // The theme is process-wide, so it is reset to 0 here; the next window has to apply the
        // saved Dark Blue itself.
        MelvolinTheme.Apply(0);
        var again = Open();
        Assert.Equal("Dark Blue", Combo(again, "Dark Blue").SelectedItem);
        Assert.Equal(6, MelvolinTheme.Current.Id);
    }

    [Fact]
    public void A_missing_or_malformed_file_gives_defaults_and_a_save_loads_back()
    {
        var s = AppSettings.Load();
        Assert.Equal((13, 2, 99, "Piano Hall"), (s.Channel, s.StyleId, s.Presets.Count, s.Presets[0].Name));
        // Both unparsable text and a JSON null are expected to load as defaults.
        foreach (var text in new[] { "{ not json", "null" })
        {
            WriteSettings(text);
            s = AppSettings.Load();
            Assert.Equal((13, 99, "Piano Hall"), (s.Channel, s.Presets.Count, s.Presets[0].Name));
        }
        s.Channel = 7;
        s.Presets[3].Name = "Mine";
        s.Save();
        s = AppSettings.Load();
        Assert.Equal((7, "Mine"), (s.Channel, s.Presets[3].Name));
    }

    [Fact]
    public void Loading_upgrades_old_files_and_brings_values_into_range()
    {
        // A version 0 file with out-of-range values and 121 presets, the first of them null.
        WriteSettings(System.Text.Json.JsonSerializer.Serialize(new
        {
            SettingsVersion = 0, EngineOnValue = 0, EngineOffValue = 127, TypeMode = 1, Channel = 20, StyleId = 5,
            ProgramForPreset1 = 3, CurrentPreset = 120,
            Presets = Enumerable.Repeat<object?>(new { Name = "P", Mix = 300 }, 120).Prepend(null),
        }));
        var s = AppSettings.Load();
        // Expected: the engine values come back as 127 and 0, TypeMode as 0, StyleId as 2 and
        // ProgramForPreset1 as 1. Channel 20 and CurrentPreset 120 are cut to 16 and 99.
        Assert.Equal((127, 0, 0, 16, 2, 1, 99),
            (s.EngineOnValue, s.EngineOffValue, s.TypeMode, s.Channel, s.StyleId, s.ProgramForPreset1, s.CurrentPreset));
        Assert.Equal(99, s.Presets.Count);
        Assert.True(s.Presets[0].IsEmpty);
        // The list is cut to 99, the null entry becomes empty, and Mix 300 is cut to 127.
        Assert.Equal(127, s.Presets[1].Mix);

        WriteSettings("""{ "SettingsVersion": 2, "EngineOnValue": 0, "EngineOffValue": 127, "TypeMode": 1, "Presets": [ { "Name": "Only" } ] }""");
        s = AppSettings.Load();
        // At version 2 the same engine values and TypeMode are kept, so the replacements above
        // depend on the version. A one-preset list is filled out to 99.
        Assert.Equal((0, 127, 1), (s.EngineOnValue, s.EngineOffValue, s.TypeMode));
        Assert.Equal(99, s.Presets.Count);
        Assert.True(s.Presets[1].IsEmpty);
    }

    [Fact]
    public void Note_lengths_and_preset_values_stay_in_range()
    {
        Assert.Equal(0, NoteValues.Ms(0, 1));
        Assert.Equal(1000, NoteValues.Ms(120, 99));
        // Note indexes past either end give 1000 and 500 ms at 120 BPM, and 0 BPM gives 0.
        Assert.Equal(500, NoteValues.Ms(120, -1));
        var p = new PresetData { Name = null!, Notes = null!, DelayType = 20, Mix = -5, Bpm = 400, Note = 9, M350Slot = 120 };
        p.Clamp();
        // Nulls become empty strings, and each number is held within its range.
        Assert.Equal(("", "", 14, 0, 300, 5, 99), (p.Name, p.Notes, p.DelayType, p.Mix, p.Bpm, p.Note, p.M350Slot));
    }

    static void WriteSettings(string text)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(Path.Combine(AppSettings.Folder, "settings.json"), text);
    }
}
