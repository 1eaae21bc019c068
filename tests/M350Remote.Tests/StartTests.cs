/*
 * Checks the window's first state: 99 factory presets numbered from 01, no connection yet, and the
 * M350 output chosen.
 */
namespace M350Remote.Tests;

public class StartTests : WindowTest
{
    [AvaloniaFact]
    public void Window_shows_the_factory_presets_and_the_ports_found()
    {
        var w = Open();
        var rows = Rows(w);
        Assert.Equal(99, rows.Length);
        Assert.Equal(("01", "Piano Hall"), (rows[0].Number, rows[0].Name));
        Assert.Equal(("29", "Dry"), (rows[28].Number, rows[28].Name));
        Assert.StartsWith("Not connected. ", w.TestStatus);
        Assert.Equal("Not connected", w.TestLinkText);
        Assert.Equal("M350", Combo(w, "M350").SelectedItem);
    }
}
