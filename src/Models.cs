namespace M350Remote;

using System;
using System.Text.Json.Serialization;

/// <summary>Note values and their length relative to a quarter note.</summary>
public static class NoteValues
{
    public static readonly string[] Names = { "1/4", "Dotted 1/8", "1/8", "1/8 triplet", "1/16", "1/2" };
    /// <summary>
    /// These line up with Names by position, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly double[] Factors = { 1, 0.75, 0.5, 1.0 / 3, 0.25, 2 };

    /// <summary>
    /// For example, 120 bpm with note 1 (dotted 1/8) gives 60000 / 120 * 0.75 = 375 ms. A bpm of 0
    /// or below gives 0, and an out-of-range note is clamped to the nearest end.
    /// </summary>
    public static int Ms(int bpm, int note)
        => bpm <= 0 ? 0 : (int)Math.Round(60000.0 / bpm * Factors[Math.Clamp(note, 0, Factors.Length - 1)]);
}

/// <summary>A stored preset.</summary>
public class PresetData
{
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public int DelayType { get; set; } = 13;
    public bool DelayOn { get; set; }
    public bool ReverbOn { get; set; }
    public int ReverbType { get; set; }
    /// <summary>
    /// The ALL parameters, each commented with the CC number that sets it.
    /// </summary>
    public int InLevel { get; set; } = 64;   // CC 12
    public int Mix { get; set; } = 64;       // CC 13
    public int Balance { get; set; } = 64;   // CC 14
    public int Timing { get; set; } = 64;    // CC 16
    public int Feedback { get; set; } = 64;  // CC 17
    public int PreDelay { get; set; } = 64;  // CC 18
    public int Decay { get; set; } = 64;     // CC 19
    public int Color { get; set; } = 64;     // CC 20
    public int Bpm { get; set; }
    public int Note { get; set; } = 1;
    public int M350Slot { get; set; }

    /// <summary>A preset without a name counts as an empty slot.</summary>
    [JsonIgnore] public bool IsEmpty => string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// The copy is shallow, but every member is a value type or an immutable string, so the clone
    /// can be changed on its own.
    /// </summary>
    public PresetData Clone() => (PresetData)MemberwiseClone();

    /// <summary>Value of an ALL parameter by CC number.</summary>
    public int Get(int cc) => cc switch
    {
        12 => InLevel, 13 => Mix, 14 => Balance,
        16 => Timing, 17 => Feedback, 18 => PreDelay, 19 => Decay, 20 => Color,
        _ => 64
    };

    /// <summary>
    /// Unknown CC numbers, 15 among them, are ignored. Values are stored unchecked until Clamp
    /// runs.
    /// </summary>
    public void Set(int cc, int v)
    {
        switch (cc)
        {
            case 12: InLevel = v; break;
            case 13: Mix = v; break;
            case 14: Balance = v; break;
            case 16: Timing = v; break;
            case 17: Feedback = v; break;
            case 18: PreDelay = v; break;
            case 19: Decay = v; break;
            case 20: Color = v; break;
        }
    }

    /// <summary>
    /// Fixes up a preset that came off disk: missing text becomes empty
    /// and every number is brought back into range.
    /// </summary>
    public void Clamp()
    {
        // JSON can set these to null when the file holds null.
        Name ??= "";
        Notes ??= "";
        DelayType = Math.Clamp(DelayType, 0, 14);
        ReverbType = Math.Clamp(ReverbType, 0, 14);
        InLevel = Math.Clamp(InLevel, 0, 127);
        Mix = Math.Clamp(Mix, 0, 127);
        Balance = Math.Clamp(Balance, 0, 127);
        Timing = Math.Clamp(Timing, 0, 127);
        Feedback = Math.Clamp(Feedback, 0, 127);
        PreDelay = Math.Clamp(PreDelay, 0, 127);
        Decay = Math.Clamp(Decay, 0, 127);
        Color = Math.Clamp(Color, 0, 127);
        // Zero is kept, and Ms turns it into 0 ms.
        Bpm = Math.Clamp(Bpm, 0, 300);
        // The upper bound follows NoteValues, so adding a note value widens it automatically.
        Note = Math.Clamp(Note, 0, NoteValues.Names.Length - 1);
        M350Slot = Math.Clamp(M350Slot, 0, 99);
    }
}
