/*
 * Checks the MIDI monitor's log of sends and its hand sends, the cap on its lines, and the About
 * entry in the application menu.
 */
using Avalonia;
using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;

namespace M350Remote.Tests;

public class MonitorTests : WindowTest
{
    [AvaloniaFact]
    public void Monitor_logs_every_send_and_sends_by_hand()
    {
        var w = Open();
        Knob(w, "Mix").Value = 70;
        // A send made while not connected is still logged, marked as not connected.
        Assert.Equal("CC 13 = 70  Mix   (not connected)", Lines(w, "OUT")[^1]);

        w.Settings.CheckOnConnect = false;
        w.TestConnect();
        Click(Button(w, "MIDI Monitor"));
        var m = w.TestMonitorWindow!;
        var numbers = m.GetLogicalDescendants().OfType<NumericUpDown>().ToArray();
        var sends = m.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is "Send").ToArray();
        numbers[0].Value = 5;
        Click(sends[0]);
        (numbers[1].Value, numbers[2].Value) = (12, 99);
        Click(sends[1]);
        // Hand sends go out as typed: program 5 stays 5, with the channel 13 status bytes 0xCC and
        // 0xBC.
        Assert.Equal([0xCC, 5, 0xBC, 12, 99], Sent());
        Assert.Equal(["Program change 5", "CC 12 = 99  In Level"], Lines(w, "OUT")[^2..]);

        for (int i = 0; i < 600; i++) w.MonitorSendCC(1, 1);
        // After 600 sends the log is expected to hold 500 lines.
        Assert.Equal(500, w.TestMonitor.Count);
        Click(Button(m, "Clear"));
        Assert.Empty(w.TestMonitor);
    }

    [AvaloniaFact]
    public async Task About_in_the_application_menu_shows_the_about_message()
    {
        // Exactly one native menu item is expected on the application.
        var about = Assert.Single(NativeMenu.GetMenu(Application.Current!)!.Items.OfType<NativeMenuItem>());
        Assert.Equal("About TC M350", about.Header);
        var w = Open();
        // The headless session runs without a lifetime and refuses to be given one once it has
        // started, so the desktop lifetime that the program runs in is put in its field.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = w });
        try
        {
            ((INativeMenuItemExporterEventsImplBridge)about).RaiseClicked();
            await Answer(w, "About TC M350", "OK");
        }
        finally { lifetime.SetValue(Application.Current, null); }
    }
}
