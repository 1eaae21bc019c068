using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(M350Remote.Tests.TestApp))]
// The settings folder and the ports folder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M350Remote.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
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
