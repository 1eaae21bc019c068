/*
 * Checks the MIDI connection paths end to end through the port files. It covers listing ports,
 * opening the output, the channel in each status byte, the MIDI Setup link test and what it saves,
 * and how received bytes reach the monitor. Each test starts from the folders that WindowTest
 * makes, with one out and one in port, both named M350.
 */
namespace M350Remote.Tests;

public class ConnectionTests : WindowTest
{
    [AvaloniaFact]
    public void Refresh_lists_the_port_files_and_drops_a_removed_one()
    {
        var w = Open();
        Click(Button(w, "Refresh"));
        // Combo takes the first combo box holding the item. "M350" picks the output list, and
        // "(none)" picks the input list, whose first entry lets no input be chosen.
        Assert.Equal(["M350"], Combo(w, "M350").Items);
        Assert.Equal(["(none)", "M350"], Combo(w, "(none)").Items);
        Assert.Equal("Found 1 MIDI out and 1 MIDI in ports.", w.TestStatus);

        // Ports are the files found at each Refresh, so deleting the in file removes that port.
        File.Delete(Path.Combine(Ports, "in", "M350"));
        Click(Button(w, "Refresh"));
        Assert.Equal(["(none)"], Combo(w, "(none)").Items);
        Assert.Equal("Found 1 MIDI out and 0 MIDI in ports.", w.TestStatus);
    }

    [Fact]
    public void Ports_send_only_control_and_program_changes_with_7_bit_data_and_only_while_open()
    {
        using var ports = new MidiPorts();
        ports.Send(0xBC, 1, 2);
        // No out file is named Other, so the port lookup finds nothing and the open is expected to
        // return false.
        Assert.False(ports.OpenOutput("Other"));
        Assert.True(ports.OpenOutput("M350"));
        // Data bytes are expected cut to their low 7 bits: 0x8C goes out as 0x0C and 0xFF as 0x7F,
        // and program 130 (0x82) below goes out as 2.
        ports.Send(0xB3, 0x8C, 0xFF);
        ports.Send(0x93, 60, 100);
        ports.Send(0xC1, 130, 0);
        // Three of the five sends are expected in the file: the one made before OpenOutput and the
        // note on leave nothing, and the program change loses its third byte.
        Assert.Equal([0xB3, 0x0C, 0x7F, 0xC1, 0x02], Sent());
    }

    [AvaloniaFact]
    public void Connect_opens_the_port_and_Disconnect_closes_it()
    {
        var w = Open();
        w.Settings.CheckOnConnect = false;
        Click(Button(w, "Connect"));
        Assert.True(w.IsConnected);
        Assert.Equal("Not tested", w.TestLinkText);
        // Channel 13 is the default from the settings, so control changes go out with status 0xBC,
        // that is 0xB0 | 12.
        Assert.Equal("Connected to M350 on MIDI channel 13.", w.TestStatus);

        Click(Button(w, "Disconnect"));
        Assert.False(w.IsConnected);
        Assert.Equal("Not connected", w.TestLinkText);
    }

    [AvaloniaFact]
    public void A_saved_confirmed_port_connects_when_the_window_opens()
    {
        var s = AppSettings.Load();
        (s.MidiOutName, s.LastConfirmedPort, s.LastConfirmedChannel, s.CheckOnConnect) = ("M350", "M350", 13, false);
        s.Save();
        var w = Open();
        Assert.True(w.IsConnected);
        Assert.Equal("M350 connected", w.TestLinkText);

        // Confirmed on another channel: connected, but not assumed to answer.
        Click(Button(w, "Disconnect"));
        // The channel combo is found by its item "16". Choosing 5 makes the channel differ from
        // the confirmed 13.
        Combo(w, "16").SelectedItem = "5";
        Click(Button(w, "Connect"));
        Assert.Equal("Not tested", w.TestLinkText);
    }

    [AvaloniaFact]
    public async Task Midi_setup_test_blinks_bypass_and_keeps_the_answer()
    {
        var w = Open();
        // Connect opens MIDI Setup, which runs the test by itself.
        Click(Button(w, "Connect"));
        // The expected setup test: Bypass (CC 81) switched on and off three times.
        var blinks = Cc((81, 127), (81, 0), (81, 127), (81, 0), (81, 127), (81, 0));
        await Answer(w, "MIDI Setup", "Yes");
        Assert.Equal(blinks, Sent());
        Assert.Equal("M350 confirmed", w.TestLinkText);
        var saved = AppSettings.Load();
        Assert.Equal(("M350", 13), (saved.LastConfirmedPort, saved.LastConfirmedChannel));

        // With Bypass on, the test ends by switching it on again.
        Toggle(w, "Bypass").IsChecked = true;
        // Taken after the Bypass toggle, so that toggle's own CC 81 at 127 is left out of the
        // compared bytes.
        int from = Sent().Length;
        await Answer(w, "MIDI Setup", "Run Test");
        await Answer(w, "MIDI Setup", "No");
        Assert.Equal([.. blinks, .. Cc((81, 127))], Sent(from));
        Assert.Equal("Not responding", w.TestLinkText);
        // A No answer is expected to clear the saved confirmed port.
        Assert.Equal("", AppSettings.Load().LastConfirmedPort);
    }

    [AvaloniaFact]
    public void Channel_5_sends_on_status_B4_and_is_saved()
    {
        var w = OpenConnected();
        Combo(w, "16").SelectedItem = "5";
        Knob(w, "Mix").Value = 70;
        // Channel 5 sits 0-based in the low nibble: 0xB0 | 4 = 0xB4. CC 13 is Mix.
        Assert.Equal([0xB4, 13, 70], Sent());
        Assert.Equal(5, AppSettings.Load().Channel);
    }

    [AvaloniaFact]
    public async Task Midi_in_shows_in_the_monitor_and_clock_only_when_not_hidden()
    {
        var w = Open();
        w.Settings.CheckOnConnect = false;
        Combo(w, "(none)").SelectedItem = "M350";
        Click(Button(w, "Connect"));
        // A stray data byte after the clock has no status and is skipped.
        Receive(0xB3, 12, 64, 0xF8, 0x45, 0xC0, 5, 0xE0, 0, 64, 0x91, 60, 100, 0x81, 60, 0, 0xF0, 1, 2, 0xF7);
        // Six lines, not seven: the 0xF8 clock is hidden by default, and the stray 0x45 makes no
        // line.
        await Until(() => Lines(w, "IN").Length == 6);
        // Channels show 1-based, so 0xB3 is ch 4. The pitch bend is 0 | 64 << 7 = 8192.
        Assert.Equal(["CC 12 = 64  In Level  (ch 4)", "Program change 5  (ch 1)", "Pitch bend 8192  (ch 1)",
                      "Note on 60 vel 100  (ch 2)", "Note off 60  (ch 2)", "SysEx, 4 bytes"], Lines(w, "IN"));

        w.TestOpenMonitor();
        Find<CheckBox>(w.TestMonitorWindow!, c => c.Content as string == "Hide MIDI clock and active sensing").IsChecked = false;
        // With clock no longer hidden, F8 and FA each add a line after the six above.
        Receive(0xF8, 0xFA);
        await Until(() => Lines(w, "IN").Length == 8);
        Assert.Equal(["MIDI clock", "Start"], Lines(w, "IN")[6..]);
    }
}
