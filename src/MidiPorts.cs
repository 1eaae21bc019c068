/*
 * Wraps one MIDI output port and one MIDI input port, using DryWetMidi. Opening a port first
 * closes the previous port of the same kind, and a failed open leaves that field null. Outgoing
 * raw status and data bytes become DryWetMidi events before they are sent. Incoming events are
 * turned back into raw status and data triples and raised through MessageReceived. A shared lock
 * keeps sending and closing the output from running at the same time, and Close or Dispose
 * releases both ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace M350Remote;

public class MidiPorts : IDisposable
{
    OutputDevice? outDev;
    InputDevice? inDev;
    /// <summary>
    /// Held both while sending and while disposing the output, so SendEvent never runs against a
    /// device that is being disposed.
    /// </summary>
    private readonly object sendLock = new();

    public event Action<int, int, int>? MessageReceived;
    public virtual bool IsOpen => outDev != null;

    /// <summary>
    /// Reads each port's name and then disposes every device handle it enumerated. Any exception
    /// gives an empty list instead of a partial one.
    /// </summary>
    public static List<string> OutputNames()
    {
        try
        {
            var devs = OutputDevice.GetAll();
            var names = devs.Select(d => d.Name).ToList();
            foreach (var d in devs) d.Dispose();
            return names;
        }
        catch { return new List<string>(); }
    }

    public static List<string> InputNames()
    {
        try
        {
            var devs = InputDevice.GetAll();
            var names = devs.Select(d => d.Name).ToList();
            foreach (var d in devs) d.Dispose();
            return names;
        }
        catch { return new List<string>(); }
    }

    public virtual bool OpenOutput(string name)
    {
        // Any previously open port is closed first. On failure the device is closed and the field
        // cleared, so IsOpen reports false.
        CloseOutput();
        try
        {
            outDev = OutputDevice.GetByName(name);
            outDev.PrepareForEventsSending();
            return true;
        }
        catch { CloseOutput(); return false; }
    }

    /// <summary>
    /// OnEvent is attached before listening starts so the first incoming message is not missed. On
    /// any failure the device is detached and the field is cleared.
    /// </summary>
    public virtual bool OpenInput(string name)
    {
        CloseInput();
        try
        {
            inDev = InputDevice.GetByName(name);
            inDev.EventReceived += OnEvent;
            inDev.StartEventsListening();
            return true;
        }
        catch { CloseInput(); return false; }
    }

    /// <summary>
    /// The low nibble of status is the channel and the high nibble picks the event type. Only
    /// control change (0xB0) and program change (0xC0) are sent, and other types are dropped
    /// silently. For example, status 0xB3 with data1 200 sends a CC on channel 3 with controller
    /// 72, because 200 &amp; 0x7F = 72.
    /// </summary>
    public virtual void Send(int status, int data1, int data2)
    {
        if (outDev == null) return;
        var ch = (FourBitNumber)(byte)(status & 0x0F);
        MidiEvent? ev = (status & 0xF0) switch
        {
            0xB0 => new ControlChangeEvent((SevenBitNumber)(byte)(data1 & 0x7F),
                                           (SevenBitNumber)(byte)(data2 & 0x7F)) { Channel = ch },
            0xC0 => new ProgramChangeEvent((SevenBitNumber)(byte)(data1 & 0x7F)) { Channel = ch },
            _ => null,
        };
        if (ev == null) return;
        // Send errors are swallowed. The null-conditional call covers an output that was closed
        // after the check above.
        try { lock (sendLock) outDev?.SendEvent(ev); } catch { }
    }

    /// <summary>
    /// Runs on whatever thread DryWetMidi raises events on. The handler is copied to a local first,
    /// so an unsubscribe between the check and the call cannot null it. Event types not listed here
    /// are ignored.
    /// </summary>
    void OnEvent(object? sender, MidiEventReceivedEventArgs e)
    {
        var h = MessageReceived;
        if (h == null) return;
        switch (e.Event)
        {
            case ControlChangeEvent c:
                h(0xB0 | (byte)c.Channel, c.ControlNumber, c.ControlValue);
                break;
            case ProgramChangeEvent p:
                h(0xC0 | (byte)p.Channel, p.ProgramNumber, 0);
                break;
            case NoteOnEvent n:
                h(0x90 | (byte)n.Channel, n.NoteNumber, n.Velocity);
                break;
            case NoteOffEvent n:
                h(0x80 | (byte)n.Channel, n.NoteNumber, n.Velocity);
                break;
            case PitchBendEvent b:
                // The 14-bit bend value is split into LSB and then MSB. For example, the centre
                // value 8192 gives data1 0 and data2 64.
                h(0xE0 | (byte)b.Channel, b.PitchValue & 0x7F, (b.PitchValue >> 7) & 0x7F);
                break;
            case TimingClockEvent:        h(0xF8, 0, 0); break;
            case StartEvent:              h(0xFA, 0, 0); break;
            case ContinueEvent:           h(0xFB, 0, 0); break;
            case StopEvent:               h(0xFC, 0, 0); break;
            case ActiveSensingEvent:      h(0xFE, 0, 0); break;
            // For SysEx, data1 carries the data length plus one rather than a byte of data. Five
            // data bytes give 6, and null data gives 1.
            case SysExEvent sx:           h(0xF0, (sx.Data?.Length ?? 0) + 1, 0); break;
        }
    }

    void CloseOutput()
    {
        // The field is cleared inside the lock so Send sees null rather than a disposed device. It
        // is also cleared if Dispose throws.
        try { lock (sendLock) { outDev?.Dispose(); outDev = null; } } catch { outDev = null; }
    }
    /// <summary>
    /// Detaches the handler before stopping and disposing. Errors are swallowed, and the field ends
    /// null in every case.
    /// </summary>
    void CloseInput()
    {
        try
        {
            if (inDev != null)
            {
                inDev.EventReceived -= OnEvent;
                inDev.StopEventsListening();
                inDev.Dispose();
            }
        }
        catch { }
        inDev = null;
    }

    public virtual void Close() { CloseOutput(); CloseInput(); }
    public void Dispose() => Close();
}
