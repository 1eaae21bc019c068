// Stand-in for the Melanchall.DryWetMidi package, which the registry does not serve: the MIDI
// event types that M350Remote's MidiPorts sends and receives.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

public abstract class MidiEvent { }

/// <summary>An event sent on one channel: the channel is the low nibble of its status byte.</summary>
public abstract class ChannelEvent : MidiEvent
{
    public FourBitNumber Channel { get; set; }
}

public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; } = controlNumber;
    public SevenBitNumber ControlValue { get; } = controlValue;
}

public sealed class ProgramChangeEvent(SevenBitNumber programNumber) : ChannelEvent
{
    public SevenBitNumber ProgramNumber { get; } = programNumber;
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
}

public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
}

/// <summary>A pitch bend, 0-16383 with 8192 as the centre.</summary>
public sealed class PitchBendEvent(ushort pitchValue) : ChannelEvent
{
    public ushort PitchValue { get; } = pitchValue;
}

public sealed class TimingClockEvent : MidiEvent { }
public sealed class StartEvent : MidiEvent { }
public sealed class ContinueEvent : MidiEvent { }
public sealed class StopEvent : MidiEvent { }
public sealed class ActiveSensingEvent : MidiEvent { }

/// <summary>A system exclusive message: Data holds the bytes after F0, the closing F7 included.</summary>
public sealed class SysExEvent(byte[] data) : MidiEvent
{
    public byte[] Data { get; } = data;
}
