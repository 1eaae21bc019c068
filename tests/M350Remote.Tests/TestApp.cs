using Avalonia;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(M350Remote.Tests.TestApp))]
// The settings folder and the ports folder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M350Remote.Tests;

/// <summary>
/// The program's own App, on the headless platform. Skia measures text as the desktop does; with
/// the headless drawing stub the monitor's list cannot scroll to its end once it is full.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// Each test gets a fresh settings folder and a ports folder holding out/M350 and in/M350, and
/// reads what the program sent back from out/M350.
/// </summary>
public abstract class WindowTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("m350-").FullName;
    protected string Ports => Path.Combine(Root, "ports");

    protected WindowTest()
    {
        AppSettings.FolderOverride = Path.Combine(Root, "settings");
        Directory.CreateDirectory(Path.Combine(Ports, "out"));
        Directory.CreateDirectory(Path.Combine(Ports, "in"));
        File.WriteAllBytes(Path.Combine(Ports, "out", "M350"), []);
        File.WriteAllBytes(Path.Combine(Ports, "in", "M350"), []);
        Environment.SetEnvironmentVariable("MIDI_PORTS_DIR", Ports);
    }

    public void Dispose()
    {
        foreach (var w in opened) w.Close();
        Environment.SetEnvironmentVariable("MIDI_PORTS_DIR", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    readonly List<Window> opened = new();

    /// <summary>A main window as App builds it, shown.</summary>
    protected MainWindow Open()
    {
        var w = new MainWindow();
        opened.Add(w);
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    /// <summary>The bytes in out/M350 from the given offset on.</summary>
    protected byte[] Sent(int from = 0)
    {
        using var f = new FileStream(Path.Combine(Ports, "out", "M350"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var all = new byte[f.Length];
        f.ReadExactly(all);
        return all[from..];
    }

    /// <summary>A main window, connected to M350 without the MIDI Setup test.</summary>
    protected MainWindow OpenConnected()
    {
        var w = Open();
        w.Settings.CheckOnConnect = false;
        w.TestConnect();
        return w;
    }

    /// <summary>Appends bytes to in/M350, as the unit would send them.</summary>
    protected void Receive(params byte[] bytes)
    {
        using var f = new FileStream(Path.Combine(Ports, "in", "M350"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        f.Write(bytes);
    }

    /// <summary>Control changes on channel 13, as (CC, value) pairs.</summary>
    protected static byte[] Cc(params (int Cc, int Value)[] messages)
        => messages.SelectMany(m => new[] { (byte)0xBC, (byte)m.Cc, (byte)m.Value }).ToArray();

    /// <summary>The monitor's lines of one direction ("IN" or "OUT"), without their time.</summary>
    protected static string[] Lines(MainWindow w, string direction)
        => w.TestMonitor.Select(l => l[14..]).Where(l => l.StartsWith(direction + " ")).Select(l => l[5..]).ToArray();

    protected static int Index(MainWindow w, string preset) => w.Settings.Presets.FindIndex(p => p.Name == preset);

    protected static PresetRow[] Rows(MainWindow w)
        => Find<ListBox>(w, l => l.Classes.Contains("presets")).Items.Cast<PresetRow>().ToArray();

    protected static ComboBox Combo(Control root, string item) => Find<ComboBox>(root, c => c.Items.Contains(item));

    protected static Knob Knob(Control root, string caption) => Find<Knob>(root, k => k.Caption == caption);

    protected static ToggleButton Toggle(Control root, string text) => Find<ToggleButton>(root, t => t.Content as string == text);

    /// <summary>Waits for a window that the owner opened, by its title.</summary>
    protected static async Task<Window> Dialog(Window owner, string title)
    {
        Window? found = null;
        await Until(() => (found = owner.OwnedWindows.FirstOrDefault(d => d.Title == title)) != null);
        return found!;
    }

    /// <summary>Clicks a button in a window that the owner opened, once it shows and is enabled.</summary>
    protected static async Task Answer(Window owner, string title, string button)
    {
        Button? found = null;
        await Until(() => (found = owner.OwnedWindows.Where(d => d.Title == title)
            .SelectMany(d => d.GetLogicalDescendants().OfType<Button>())
            .FirstOrDefault(b => b.Content as string == button && b.IsEffectivelyVisible && b.IsEffectivelyEnabled)) != null);
        Click(found!);
    }

    protected static T Find<T>(Control root, Func<T, bool> match) where T : class
        => root.GetLogicalDescendants().OfType<T>().First(match);

    protected static Button Button(Control root, string text) => Find<Button>(root, b => b.Content as string == text);

    protected static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Runs the dispatcher until the condition holds, for at most ten seconds.</summary>
    protected static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 1000 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }
}
