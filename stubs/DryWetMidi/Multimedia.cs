// Stand-in for the Melanchall.DryWetMidi package, which the registry does not serve. These machines
// have no MIDI driver, so a port is a file: the folder that the environment variable MIDI_PORTS_DIR
// names holds out/ (output ports) and in/ (input ports), one file a port, named by the file's name.
// Sending appends the message's bytes to an output port's file; bytes appended to an input port's
// file are read back as received events. With no folder there are no ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

/// <summary>The port files of one direction, "out" or "in", under MIDI_PORTS_DIR.</summary>
internal static class PortFiles
{
    public static string[] All(string direction)
    {
        var root = Environment.GetEnvironmentVariable("MIDI_PORTS_DIR");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(Path.Combine(root, direction))) return [];
        return Directory.GetFiles(Path.Combine(root, direction)).Order(StringComparer.Ordinal).ToArray();
    }

    public static string Find(string direction, string name)
        => All(direction).FirstOrDefault(p => Path.GetFileName(p) == name)
           ?? throw new ArgumentException($"There is no MIDI {direction} port named '{name}'.", nameof(name));
}

public sealed class OutputDevice : IDisposable
{
    private readonly string path;
    private FileStream? stream;

    private OutputDevice(string path) => this.path = path;

    public string Name => Path.GetFileName(path);

    public static ICollection<OutputDevice> GetAll() => PortFiles.All("out").Select(p => new OutputDevice(p)).ToList();

    public static OutputDevice GetByName(string name) => new(PortFiles.Find("out", name));

    /// <summary>Opens the port's file, so the first event sent does not wait for it.</summary>
    public void PrepareForEventsSending()
        => stream ??= new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

    /// <summary>Appends the event's MIDI bytes to the port's file and flushes them.</summary>
    public void SendEvent(MidiEvent midiEvent)
    {
        byte[] bytes = midiEvent switch
        {
            ControlChangeEvent c => [(byte)(0xB0 | c.Channel), c.ControlNumber, c.ControlValue],
            ProgramChangeEvent p => [(byte)(0xC0 | p.Channel), p.ProgramNumber],
            _ => throw new NotSupportedException($"Sending a {midiEvent.GetType().Name} is not supported."),
        };
        PrepareForEventsSending();
        // At the file's end as it is now, even when another program has cut the file meanwhile.
        stream!.Seek(0, SeekOrigin.End);
        stream.Write(bytes);
        stream.Flush();
    }

    public void Dispose()
    {
        stream?.Dispose();
        stream = null;
    }
}

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class InputDevice : IDisposable
{
    private readonly string path;
    private Thread? listener;
    private volatile bool listening;

    private InputDevice(string path) => this.path = path;

    public string Name => Path.GetFileName(path);

    /// <summary>Raised on the listening thread for each message read.</summary>
    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

    public static ICollection<InputDevice> GetAll() => PortFiles.All("in").Select(p => new InputDevice(p)).ToList();

    public static InputDevice GetByName(string name) => new(PortFiles.Find("in", name));

    /// <summary>Reads, on a background thread, the bytes added to the port's file from now on.</summary>
    public void StartEventsListening()
    {
        if (listener != null) return;
        // No buffering, so each read asks the file again for what was added since the last one.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0);
        file.Seek(0, SeekOrigin.End);
        listening = true;
        listener = new Thread(() => Listen(file)) { IsBackground = true, Name = "MIDI in " + Name };
        listener.Start();
    }

    private void Listen(FileStream file)
    {
        var parser = new MessageParser(e => EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(e)));
        var buffer = new byte[1024];
        using (file)
            while (listening)
            {
                int count = file.Read(buffer);
                if (count == 0) { Thread.Sleep(10); continue; }
                for (int i = 0; i < count; i++) parser.Add(buffer[i]);
            }
    }

    public void StopEventsListening()
    {
        listening = false;
        listener?.Join();
        listener = null;
    }

    public void Dispose() => StopEventsListening();
}

/// <summary>
/// Splits a byte stream into MIDI messages. There is no running status: data bytes with no status
/// byte before them are skipped, and so are messages that have no event type here.
/// </summary>
internal sealed class MessageParser(Action<MidiEvent> received)
{
    private int status = -1;
    private readonly List<byte> data = new();

    public void Add(byte b)
    {
        // Real-time messages are one byte and may fall between the bytes of any other message.
        if (b >= 0xF8)
        {
            MidiEvent? realTime = b switch
            {
                0xF8 => new TimingClockEvent(),
                0xFA => new StartEvent(),
                0xFB => new ContinueEvent(),
                0xFC => new StopEvent(),
                0xFE => new ActiveSensingEvent(),
                _ => null,
            };
            if (realTime != null) received(realTime);
            return;
        }
        if (b == 0xF7 && status == 0xF0)
        {
            data.Add(b);
            received(new SysExEvent(data.ToArray()));
            status = -1;
            return;
        }
        if (b >= 0x80)
        {
            // A new status byte ends any unfinished message; system common messages other than
            // SysEx are not read.
            status = b is > 0xF0 and < 0xF8 ? -1 : b;
            data.Clear();
            return;
        }
        if (status < 0) return;
        data.Add(b);
        if (status == 0xF0 || data.Count < ((status & 0xF0) is 0xC0 or 0xD0 ? 1 : 2)) return;
        var channelEvent = ChannelMessage(status & 0xF0);
        if (channelEvent != null)
        {
            channelEvent.Channel = (FourBitNumber)(byte)(status & 0x0F);
            received(channelEvent);
        }
        status = -1;
        data.Clear();
    }

    private ChannelEvent? ChannelMessage(int type) => type switch
    {
        0x80 => new NoteOffEvent((SevenBitNumber)data[0], (SevenBitNumber)data[1]),
        0x90 => new NoteOnEvent((SevenBitNumber)data[0], (SevenBitNumber)data[1]),
        0xB0 => new ControlChangeEvent((SevenBitNumber)data[0], (SevenBitNumber)data[1]),
        0xC0 => new ProgramChangeEvent((SevenBitNumber)data[0]),
        // The 14-bit value comes least significant 7 bits first.
        0xE0 => new PitchBendEvent((ushort)(data[0] | data[1] << 7)),
        _ => null,
    };
}
