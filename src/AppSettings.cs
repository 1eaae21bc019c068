using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace M350Remote;

/// <summary>
/// Everything we persist: the MIDI ports, the channel, the style id, and the full current EF350 voice
/// (so it's there to send as soon as the device connects).
/// </summary>
public class AppSettings
{
    public string MidiOutName { get; set; } = "";
    public string MidiInName { get; set; } = "";
    public int Channel { get; set; } = 13;
    public int StyleId { get; set; } = 2;         // built-in theme to apply at startup
    public int ProgramForPreset1 { get; set; } = 0;        // 0 when this adapter accepted Program 0 for Recall 1
    public int EngineOnValue { get; set; } = 127;          // EF350 engine on-off MIDI value (learned)
    public int EngineOffValue { get; set; } = 0;           // EF350 engine on-off MIDI value (learned)
    public bool CheckOnConnect { get; set; } = true;           // send a handshake each time we connect
    public string LastConfirmedPort { get; set; } = "";
    public int TypeMode { get; set; } = 0;          // 0 = Classics, 1 = HotRod
    public bool RecallSendsProgramChange { get; set; } = false;
    public bool ProgramOffsetTested { get; set; } = false;
    public int SettingsVersion { get; set; } = 0;
    public int LastConfirmedChannel { get; set; }
    public PresetData Current { get; set; } = new() { DelayOn = true, ReverbOn = true };
    public bool DigiIn { get; set; } = false;
    public bool Bypass { get; set; } = false;
    public bool HideClock { get; set; } = true;   // the MIDI monitor hides incoming clock and active sensing
    public int CurrentPreset { get; set; } = 0;
    /// <summary>The 99 preset slots; null entries mean "unknown" (not yet loaded from the device).</summary>
    public List<PresetData> Presets { get; set; } = new();

    public static string? FolderOverride;   // tests point this at a scratch dir
    public static string Folder => FolderOverride ?? (OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Northwind Sound Works", "M350Remote")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Sound Works", "M350Remote"));
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        AppSettings? s = null;
        // A missing, unreadable or malformed file, or one holding JSON null, leaves s null, so the
        // app starts from defaults instead of failing.
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); } catch { }
        if (s == null) s = new AppSettings();
        // Defaults also pass through Normalize, so a fresh instance is upgraded and gets factory
        // presets.
        s.Normalize();
        return s;
    }

    private void Normalize()
    {
        if (SettingsVersion < 1)
        {
            // Pre-version-1 files storing on=0, off=127 are swapped to on=127, off=0; other
            // learned pairs stay.
            if (EngineOffValue == 127 && EngineOnValue == 0) { EngineOffValue = 0; EngineOnValue = 127; }
            SettingsVersion = 1;
        }
        if (SettingsVersion < 2)
        {
            // Files older than version 2 always restart in Classics mode, whatever they stored.
            TypeMode = 0;
            SettingsVersion = 2;
        }
        TypeMode = Math.Clamp(TypeMode, 0, 1);
        if (Presets == null || Presets.Count == 0) Presets = FactoryPresets.Create();
        // Null slots become blank presets first, so padding, trimming and Clamp below never see
        // null.
        for (int i = 0; i < Presets.Count; i++) Presets[i] ??= new PresetData();
        while (Presets.Count < 99) Presets.Add(new PresetData());
        // Exactly 99 slots after this: 50 loaded become 50 plus 49 blanks, 120 drop the last 21.
        if (Presets.Count > 99) Presets.RemoveRange(99, Presets.Count - 99);
        foreach (var p in Presets) p.Clamp();
        Current ??= new PresetData();
        Current.Clamp();
        MidiOutName ??= ""; LastConfirmedPort ??= ""; MidiInName ??= "";
        // Out-of-range values go to the nearest bound: channel 0 becomes 1, 20 becomes 16.
        Channel = Math.Clamp(Channel, 1, 16);
        ProgramForPreset1 = Math.Clamp(ProgramForPreset1, 0, 1);
        EngineOffValue = Math.Clamp(EngineOffValue, 0, 127);
        EngineOnValue = Math.Clamp(EngineOnValue, 0, 127);
        CurrentPreset = Math.Clamp(CurrentPreset, 0, 99);
        if (MelvolinTheme.Find(StyleId) == null) StyleId = 2;
    }

    public void Save()
    {
        try
        {
            // Errors creating the folder or writing are swallowed, so Save never throws.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
