// Stand-in for the Melanchall.DryWetMidi package, which the registry does not serve: the two small
// number types that M350Remote's MidiPorts uses for channels and data bytes.
using System;

namespace Melanchall.DryWetMidi.Common;

/// <summary>A MIDI channel, 0-15.</summary>
public readonly struct FourBitNumber
{
    private readonly byte value;
    private FourBitNumber(byte value) => this.value = value;

    public static explicit operator FourBitNumber(byte value)
        => value <= 15 ? new(value) : throw new ArgumentOutOfRangeException(nameof(value));
    public static implicit operator byte(FourBitNumber number) => number.value;
}

/// <summary>A MIDI data byte, 0-127.</summary>
public readonly struct SevenBitNumber
{
    private readonly byte value;
    private SevenBitNumber(byte value) => this.value = value;

    public static explicit operator SevenBitNumber(byte value)
        => value <= 127 ? new(value) : throw new ArgumentOutOfRangeException(nameof(value));
    public static implicit operator byte(SevenBitNumber number) => number.value;
}
