using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace M350Remote;

public class App : Application
{
    public override void Initialize()
    {
        // The app/process name (not just the window title) — so macOS menu bar, Dock, etc. show "TC M350".
        Name = "TC M350";
        // Fluent base (controls), then our MELVOLIN theme styles, starting from the first preset's colors.
        Styles.Add(new FluentTheme());
        // Added after FluentTheme, so where both set the same property these styles win.
        Styles.Add(AppStyles.Create());
        MelvolinTheme.Apply(0);
        // A native (macOS) application menu with About — so the app's menus show "TC M350"
        // instead of "Avalonia".
        var menu = new NativeMenu();
        var about = new NativeMenuItem("About TC M350");
        about.Click += (_, _) =>
        {
            // The dialog needs an owner window, so a click before the main window exists, or
            // outside a desktop lifetime, does nothing.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d && d.MainWindow != null)
                Dialogs.Message(d.MainWindow, "About TC M350", "TC M350 V" + MainWindow.VersionText + "\nNorthwind Sound Works\n\nA control panel for the TC Electronic M350.");
        };
        menu.Add(about);
        NativeMenu.SetMenu(this, menu);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
