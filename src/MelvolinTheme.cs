/*
 * Defines colour palettes and applies one across the whole app by writing brushes and colours into
 * the application's resource dictionary. Palette holds the raw colours. MelvolinTheme.All lists
 * the choices and Find looks one up by its Id. Apply makes a palette Current, sets the light or
 * dark theme variant, derives hover, pressed and accent shades with Mix, overwrites the shared
 * resource keys and then raises Changed. Controls that bind these keys as dynamic resources pick
 * up the new brushes, and Changed lets other code react once every key is in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Linq;

namespace M350Remote;

/// <summary>
/// Plain set of colours for one palette. Id is the number that Find and Apply match on, separate
/// from the palette's position in All, and Dark selects the theme variant and which way hover and
/// pressed shades are shifted.
/// </summary>
public sealed class Palette
{
    public int Id;
    public string Name;
    public bool Dark;
    public Color Window, Panel, Header, HeaderText, Button, Text;
    public Color Accent, AccentText;
    public Color Row1, Row2, Selected, SelectedText, Border, Dim;
}

public static class MelvolinTheme
{
    /// <summary>
    /// Fixed colours that Apply never touches, so they stay the same under every palette.
    /// </summary>
    public static readonly Color Orange = Color.Parse("#F7630C");
    public static readonly Color Red = Color.Parse("#C42B1C");

    /// <summary>
    /// The listing order here is not Id order (0, 1, 3, 4, 2, 6), so look palettes up with Find
    /// rather than indexing by Id; All[0] is both the starting Current and the fallback in Apply.
    /// </summary>
    public static readonly Palette[] All = {
        new() { Id = 0, Name = "Light Gray",
            Window = C("#F3F3F3"), Panel = C("#FBFBFB"), Header = C("#FBFBFB"), HeaderText = C("#1B1B1B"),
            Button = C("#FFFFFF"), Text = C("#1B1B1B"),
            Accent = C("#0067C0"), AccentText = Colors.White,
            Row1 = C("#FFFFFF"), Row2 = C("#F5F5F5"), Selected = C("#CCE4F7"), SelectedText = C("#1B1B1B"),
            Border = C("#D0D0D0"), Dim = C("#6B6B6B") },
        new() { Id = 1, Name = "Medium Gray",
            Window = C("#E6E6E6"), Panel = C("#CCCCCC"), Header = C("#CCCCCC"), HeaderText = C("#111111"),
            Button = C("#F4F4F4"), Text = C("#111111"),
            Accent = C("#0067C0"), AccentText = Colors.White,
            Row1 = C("#BBBBBB"), Row2 = C("#C3C3C3"), Selected = C("#0067C0"), SelectedText = Colors.White,
            Border = C("#A8A8A8"), Dim = C("#444444") },
        new() { Id = 3, Name = "Steel Blue",
            Window = C("#DDE3EA"), Panel = C("#C9D3DE"), Header = C("#C9D3DE"), HeaderText = C("#18222E"),
            Button = C("#F3F6F9"), Text = C("#18222E"),
            Accent = C("#24476E"), AccentText = Colors.White,
            Row1 = C("#BCC8D5"), Row2 = C("#C4CFDB"), Selected = C("#24476E"), SelectedText = Colors.White,
            Border = C("#A7B4C2"), Dim = C("#4A5868") },
        new() { Id = 4, Name = "Windows Blue",
            Window = C("#F3F3F3"), Panel = C("#E8E8E8"), Header = C("#0067C0"), HeaderText = Colors.White,
            Button = C("#FFFFFF"), Text = C("#1B1B1B"),
            Accent = C("#0067C0"), AccentText = Colors.White,
            Row1 = C("#FFFFFF"), Row2 = C("#F5F5F5"), Selected = C("#CCE4F7"), SelectedText = C("#1B1B1B"),
            Border = C("#D0D0D0"), Dim = C("#6B6B6B") },
        new() { Id = 2, Name = "Windows Dark", Dark = true,
            Window = C("#202020"), Panel = C("#2B2B2B"), Header = C("#2B2B2B"), HeaderText = Colors.White,
            Button = C("#373737"), Text = Colors.White,
            Accent = C("#4CC2FF"), AccentText = Colors.Black,
            Row1 = C("#272727"), Row2 = C("#2D2D2D"), Selected = C("#3D4A57"), SelectedText = Colors.White,
            Border = C("#454545"), Dim = C("#B0B0B0") },
        new() { Id = 6, Name = "Dark Blue", Dark = true,
            Window = C("#0F2436"), Panel = C("#444444"), Header = C("#0366A3"), HeaderText = Colors.White,
            Button = C("#525252"), Text = Colors.White,
            Accent = C("#0366A3"), AccentText = Colors.White,
            Row1 = C("#404040"), Row2 = C("#474747"), Selected = C("#0366A3"), SelectedText = Colors.White,
            Border = C("#5E5E5E"), Dim = C("#C0C0C0") },
    };

    /// <summary>
    /// Holds the last palette passed to Apply, and is set even when no Application exists yet.
    /// </summary>
    public static Palette Current { get; private set; } = All[0];
    /// <summary>
    /// Raised at the end of Apply, after every resource has been replaced; it is not raised when
    /// Application.Current is null.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Returns null for an unknown Id, which Apply turns into All[0].
    /// </summary>
    public static Palette Find(int id) => All.FirstOrDefault(p => p.Id == id);

    static Color C(string hex) => Color.Parse(hex);
    /// <summary>
    /// Blends each channel linearly from a toward b by t, rounds it and forces alpha opaque. For
    /// example, Mix(#0067C0, White, 0.15) gives R 0+255*0.15=38.25→38, G 103+152*0.15=125.8→126 and
    /// B 192+63*0.15=201.45→201, which is #267EC9.
    /// </summary>
    static Color Mix(Color a, Color b, double t)
        => Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t),
                         (byte)Math.Round(a.G + (b.G - a.G) * t),
                         (byte)Math.Round(a.B + (b.B - a.B) * t));

    public static void Apply(int id)
    {
        // An unknown id falls back to the first palette instead of failing.
        var p = Find(id) ?? All[0];
        Current = p;
        var app = Application.Current;
        // Without a running Application there is no resource dictionary, so only Current changes
        // and Changed is not raised.
        if (app == null) return;
        // Switching the variant lets the built-in controls pick their light or dark resources for
        // every key not overridden below.
        app.RequestedThemeVariant = p.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        var r = app.Resources;
        // Replaces the entry under key with a new brush, adding the entry if it is absent.
        void B(string key, Color c) => r[key] = new SolidColorBrush(c);

        // Every value is stored as a new brush so the palette applies without a restart.
        var hi = p.Dark ? Colors.White : Colors.Black;
        // hi is black on light palettes and white on dark ones, so hover and pressed shades move
        // toward it. On Light Gray, the white button becomes #F0F0F0 at 6% (255-15.3=239.7→240)
        // and #E0E0E0 at 12%.
        Color bh = Mix(p.Button, hi, 0.06), bp = Mix(p.Button, hi, 0.12);
        // Accent hover and pressed shades shift further than plain buttons (10% and 20%). They are
        // reused for accent button borders and for checked toggles.
        Color ah = Mix(p.Accent, hi, 0.10);
        Color ap = Mix(p.Accent, hi, 0.20);

        B("WinBg", p.Window); B("PanelBg", p.Panel); B("HeaderBg", p.Header); B("HeaderFg", p.HeaderText);
        B("Fg", p.Text); B("DimFg", p.Dim); B("BorderBr", p.Border);
        // RowHover is derived from Row1 only, so a hovered row gets the same shade whichever of
        // the two row colours it alternates with.
        B("Row1", p.Row1); B("Row2", p.Row2); B("RowHover", Mix(p.Row1, hi, 0.06));
        B("SelBg", p.Selected); B("SelFg", p.SelectedText);
        B("AccentBr", p.Accent); B("AccentFg", p.AccentText);
        // The theme's accent colours follow the palette rather than the OS accent colour.
        r["SystemAccentColor"] = p.Accent;
        // Stored as Color values rather than brushes; each step mixes 15% more black or white into
        // the accent.
        r["SystemAccentColorDark1"] = Mix(p.Accent, Colors.Black, 0.15);
        r["SystemAccentColorDark2"] = Mix(p.Accent, Colors.Black, 0.30);
        r["SystemAccentColorDark3"] = Mix(p.Accent, Colors.Black, 0.45);
        r["SystemAccentColorLight1"] = Mix(p.Accent, Colors.White, 0.15);
        r["SystemAccentColorLight2"] = Mix(p.Accent, Colors.White, 0.30);
        r["SystemAccentColorLight3"] = Mix(p.Accent, Colors.White, 0.45);

        // Overwrites the keys read by the built-in button themes; a disabled button keeps the
        // normal background and only dims its text.
        B("ButtonBackground", p.Button); B("ButtonBackgroundPointerOver", bh); B("ButtonBackgroundPressed", bp);
        B("ButtonForeground", p.Text); B("ButtonForegroundPointerOver", p.Text); B("ButtonForegroundPressed", p.Text);
        B("ButtonBorderBrush", p.Border); B("ButtonBorderBrushPointerOver", p.Border); B("ButtonBorderBrushPressed", p.Border);
        B("ButtonBackgroundDisabled", p.Button); B("ButtonForegroundDisabled", p.Dim); B("ButtonBorderBrushDisabled", p.Border);

        B("AccentButtonBackground", p.Accent); B("AccentButtonBackgroundPointerOver", ah); B("AccentButtonBackgroundPressed", ap);
        B("AccentButtonForeground", p.AccentText); B("AccentButtonForegroundPointerOver", p.AccentText); B("AccentButtonForegroundPressed", p.AccentText);
        B("AccentButtonBorderBrush", p.Accent); B("AccentButtonBorderBrushPointerOver", ah); B("AccentButtonBorderBrushPressed", ap);

        B("ToggleButtonBackground", p.Button); B("ToggleButtonBackgroundPointerOver", bh); B("ToggleButtonBackgroundPressed", bp);
        B("ToggleButtonForeground", p.Text); B("ToggleButtonForegroundPointerOver", p.Text); B("ToggleButtonForegroundPressed", p.Text);
        B("ToggleButtonBorderBrush", p.Border); B("ToggleButtonBorderBrushPointerOver", p.Border); B("ToggleButtonBorderBrushPressed", p.Border);
        // Checked toggles use the accent colours in every state, so they match accent buttons.
        B("ToggleButtonBackgroundChecked", p.Accent); B("ToggleButtonBackgroundCheckedPointerOver", ah); B("ToggleButtonBackgroundCheckedPressed", ap);
        B("ToggleButtonForegroundChecked", p.AccentText); B("ToggleButtonForegroundCheckedPointerOver", p.AccentText); B("ToggleButtonForegroundCheckedPressed", p.AccentText);
        B("ToggleButtonBorderBrushChecked", p.Accent); B("ToggleButtonBorderBrushCheckedPointerOver", ah); B("ToggleButtonBorderBrushCheckedPressed", ap);

        B("ComboBoxBackground", p.Button); B("ComboBoxBackgroundPointerOver", bh); B("ComboBoxBackgroundPressed", bp);
        B("ComboBoxForeground", p.Text); B("ComboBoxBorderBrush", p.Border); B("ComboBoxBorderBrushPointerOver", p.Border);
        B("ComboBoxDropDownBackground", p.Button); B("ComboBoxDropDownBorderBrush", p.Border); B("ComboBoxDropDownGlyphForeground", p.Text);
        // A disabled combo box takes the panel colour instead of the button colour.
        B("ComboBoxBackgroundDisabled", p.Panel); B("ComboBoxForegroundDisabled", p.Dim);

        // Text boxes keep the same background when hovered or focused.
        B("TextControlBackground", p.Button); B("TextControlBackgroundPointerOver", p.Button); B("TextControlBackgroundFocused", p.Button);
        B("TextControlForeground", p.Text); B("TextControlForegroundPointerOver", p.Text); B("TextControlForegroundFocused", p.Text);
        B("TextControlBorderBrush", p.Border); B("TextControlBorderBrushPointerOver", p.Border);
        Changed?.Invoke();
    }
}
