/*
 * Builds the app's custom Avalonia style sheet in code, keyed on style class names and
 * pseudo-classes, for cards, text captions, buttons and two list box looks. Most brushes are
 * dynamic resource lookups by key, so they follow whatever resource dictionary is in scope. The
 * red and yellow button brushes are fixed brushes built when the sheet is made. The button and
 * list item colour styles reach into the control template's PART_ContentPresenter rather than
 * replacing the template, so the Fluent template's own layout and states still run underneath.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace M350Remote;

/// <summary>
/// Maps the app's style class names onto Avalonia styling selectors. Themed brushes are
/// resolved as dynamic resources; the red accent comes from <see cref="MelvolinTheme"/>. Only the
/// app's own custom styling — Fluent's control templates stay untouched.
/// </summary>
public static class AppStyles
{
    /// <summary>
    /// Wraps a resource key in a DynamicResourceExtension, so the setter resolves the key against
    /// the resources in scope when the style is applied, and again if that resource changes. A new
    /// extension is made on every call, and no brush is shared between setters. Keys such as
    /// PanelBg, Row1 or SelBg are only names here; the brushes they map to live in the theme's
    /// resources.
    /// </summary>
    private static DynamicResourceExtension R(string key) => new(key);

    /// <summary>
    /// Returns a new Styles collection on each call, with new brush instances each time, so two
    /// callers never share setter values. Nothing caches the result, and the theme's red is read
    /// from MelvolinTheme at the moment of the call.
    /// </summary>
    public static Styles Create()
    {
        // Red is a plain SolidColorBrush made once from MelvolinTheme.Red, not a dynamic resource,
        // so it keeps the colour read at creation even if theme resources later change. The same
        // instance fills the background and border of the resting danger style.
        var red     = new SolidColorBrush(MelvolinTheme.Red);
        // The danger hover and pressed brush comes from a fixed hex literal rather than from the
        // theme. One instance serves both the background and border setters of the pointerover
        // style and the background of the pressed style.
        var redHov  = new SolidColorBrush(Color.Parse("#A82416"));

        // Each style matches by element type plus class, with pseudo-classes such as :pointerover,
        // :pressed and :selected added as extra Class terms.
        // Template().OfType<ContentPresenter>().Name(...) selects the named presenter inside each
        // matched control's template. The pressed styles set no border brush, so the border comes
        // from whichever other style applies at the time. For presets rows, NthChild(2, 0) matches
        // positions 2n, so in a five-item list items 2 and 4 take Row2 and items 1, 3 and 5 get no
        // Row2 setter. The selected-and-hovered style repeats SelBg and SelFg so that a row in
        // both states shows the selection colours, not RowHover. The monitor font is a
        // comma-separated fallback list, and the first family found on the machine is used.
        // Monitor rows drop MinHeight to 0 with 1-pixel vertical padding so rows follow the
        // 12-point text, while preset rows keep a 24-pixel minimum.
        return new Styles
        {
            // ---- cards / panels -------------------------------------------
            new Style(x => x.OfType<Border>().Class("card"))
            {
                // Card and header share the same frame of 1-pixel border, 6-pixel radius and
                // BorderBr brush, and differ only in background key and padding. Padding of 12 is
                // uniform, while the header's Thickness(12, 8) means 12 left and right and 8 top
                // and bottom. The text styles that follow set only font or alignment values. The
                // lbl style centres a caption vertically so that it lines up with a taller boxed
                // control in the same row. The Button and ToggleButton styles centre content in
                // both directions for every button, including danger and coffee ones.
                Setters =
                {
                    new Setter(Border.BackgroundProperty,   R("PanelBg")),
                    new Setter(Border.BorderBrushProperty,  R("BorderBr")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty,    new CornerRadius(6)),
                    new Setter(Border.PaddingProperty,         new Thickness(12)),
                }
            },
            // card header — same frame, tighter padding
            new Style(x => x.OfType<Border>().Class("header"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty,   R("HeaderBg")),
                    new Setter(Border.BorderBrushProperty,  R("BorderBr")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty,    new CornerRadius(6)),
                    new Setter(Border.PaddingProperty,         new Thickness(12, 8)),
                }
            },

            // ---- text blocks ----------------------------------------------
            //   h     = 15 / 600   (field labels, card titles)
            //   note  = 11.5, dim, wrapping   (hints, legends)
            //   hdr   = header colour, vertically centred (column headers)
            //   lbl   = vertically centred (standalone left captions)
            new Style(x => x.OfType<TextBlock>().Class("h"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.FontSizeProperty,   15.0),
                }
            },
            new Style(x => x.OfType<TextBlock>().Class("note"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, R("DimFg")),
                    new Setter(TextBlock.FontSizeProperty,   11.5),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                }
            },
            new Style(x => x.OfType<TextBlock>().Class("hdr"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, R("HeaderFg")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            },
            // labels sit next to a boxed control on the same row — centre them
            new Style(x => x.OfType<TextBlock>().Class("lbl"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            },

            // ---- buttons --------------------------------------------------
            // `danger` — red pill. Fluent paints its own template supporting hover/press/disabled,
            // so we only swap the content presenter's brushes.
            new Style(x => x.OfType<Button>().Class("danger").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, red),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
                    new Setter(ContentPresenter.BorderBrushProperty, red),
                }
            },
            new Style(x => x.OfType<Button>().Class("danger")
                             .Class(":pointerover")
                             .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, redHov),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
                    new Setter(ContentPresenter.BorderBrushProperty, redHov),
                }
            },
            new Style(x => x.OfType<Button>().Class("danger")
                             .Class(":pressed")
                             .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, redHov),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
                }
            },

            // `coffee` — yellow pill with black text
            new Style(x => x.OfType<Button>().Class("coffee").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(Color.Parse("#FFDD00"))),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.Black),
                    new Setter(ContentPresenter.BorderBrushProperty, new SolidColorBrush(Color.Parse("#E6C700"))),
                }
            },
            new Style(x => x.OfType<Button>().Class("coffee")
                             .Class(":pointerover")
                             .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(Color.Parse("#F2D200"))),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.Black),
                }
            },
            new Style(x => x.OfType<Button>().Class("coffee")
                             .Class(":pressed")
                             .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(Color.Parse("#E6C700"))),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.Black),
                }
            },

            // coffee labels read at weight 600
            new Style(x => x.OfType<Button>().Class("coffee"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                }
            },

            // Fluent buttons left-align their content by default — centre these labels
            new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty,   VerticalAlignment.Center),
                }
            },
            new Style(x => x.OfType<ToggleButton>())
            {
                Setters =
                {
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty,   VerticalAlignment.Center),
                }
            },

            // ---- list boxes -----------------------------------------------
            // presets list: dark frame instead of Fluent's light grey, zebra rows
            new Style(x => x.OfType<ListBox>().Class("presets"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty,  R("Row1")),
                    new Setter(TemplatedControl.BorderBrushProperty, R("BorderBr")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                }
            },
            new Style(x => x.OfType<ListBox>().Class("presets").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 24.0),
                    new Setter(TemplatedControl.ForegroundProperty, R("Fg")),
                }
            },
            new Style(x => x.OfType<ListBox>().Class("presets").Descendant().OfType<ListBoxItem>().NthChild(2, 0))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, R("Row2")),
                }
            },
            new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, R("RowHover")),
                }
            },
            new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, R("SelBg")),
                    new Setter(ContentPresenter.ForegroundProperty, R("SelFg")),
                }
            },
            new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, R("SelBg")),
                    new Setter(ContentPresenter.ForegroundProperty, R("SelFg")),
                }
            },

            // MIDI monitor — tiny mono rows in a dark frame
            new Style(x => x.OfType<ListBox>().Class("monitor"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty,  R("Row1")),
                    new Setter(TemplatedControl.BorderBrushProperty, R("BorderBr")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Cascadia Mono, Consolas, Menlo, Monaco, DejaVu Sans Mono, monospace")),
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                }
            },
            new Style(x => x.OfType<ListBox>().Class("monitor").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 1)),
                    new Setter(Layoutable.MinHeightProperty, 0.0),
                    new Setter(TemplatedControl.ForegroundProperty, R("Fg")),
                }
            },
        };
    }
}
