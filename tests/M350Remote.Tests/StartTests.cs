using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace M350Remote.Tests;

public class StartTests : WindowTest
{
    [AvaloniaFact]
    public void Window_shows_the_factory_presets_and_the_ports_found()
    {
        var w = Open();
        var list = Find<ListBox>(w, l => l.Classes.Contains("presets"));
        var rows = list.Items.Cast<PresetRow>().ToList();
        Assert.Equal(99, rows.Count);
        Assert.Equal(("01", "Piano Hall"), (rows[0].Number, rows[0].Name));
        Assert.Equal(("29", "Dry"), (rows[28].Number, rows[28].Name));
        Assert.StartsWith("Not connected. ", w.TestStatus);
        Assert.Equal("Not connected", w.TestLinkText);
        var midiOut = Find<ComboBox>(w, c => c.Items.Contains("M350") && !c.Items.Contains("(none)"));
        Assert.Equal("M350", midiOut.SelectedItem);
    }
}
