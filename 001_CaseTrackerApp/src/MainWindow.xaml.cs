/*
 * Sets up the main window with a custom title bar, a DPI-scaled starting size and the main page,
 * and switches appearance at runtime. ApplyAppearance swaps a brand palette dictionary in the
 * application resources and then applies the theme. UpdateTitleBarTheme keeps the title bar in
 * step on every theme change. Closing the window disposes the page's view model.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics;

namespace CaseTracker.App;

public sealed partial class MainWindow : Window
{
    private ResourceDictionary? _brandPalette;
    private int _colorScheme = 0; // 0 = self, 1 = CaseTracker, 2 = LegalCalc

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        if (App.IsTestProfile)
            AppTitleBar.Subtitle = File.Exists(Path.Combine(App.DataDirectory, "court-api-fixture.json"))
                ? "Тестовый профиль · имитация Soltedex без сети"
                : "Отдельный тестовый профиль";
        WindowRoot.ActualThemeChanged += (_, _) => UpdateTitleBarTheme();
        UpdateTitleBarTheme();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        // Window DPI over 96 gives the scale: at 144 DPI the factor is 1.5, so the window opens at
        // 1860 by 1230 physical pixels.
        var scale = GetDpiForWindow(Win32Interop.GetWindowFromWindowId(AppWindow.Id)) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(1240 * scale), (int)(820 * scale)));
        RootFrame.Navigate(typeof(MainPage));
        Closed += (_, _) =>
        {
            // The view model is disposed only if the frame still shows a MainPage.
            if (RootFrame.Content is MainPage page) page.Vm.Dispose();
        };
    }

    public void ApplyAppearance(ElementTheme theme, int colorScheme)
    {
        // Out-of-range schemes fall back to 0, which merges no palette.
        if (colorScheme < 0 || colorScheme > 2) colorScheme = 0;
        if (colorScheme != _colorScheme)
        {
            var source = colorScheme == 1 ? "CaseTracker" : colorScheme == 2 ? "LegalCalc" : null;
            var merged = source == null ? null : new ResourceDictionary
            { Source = new Uri($"ms-appx:///Themes/{source}.xaml") };
            if (merged != null) Application.Current.Resources.MergedDictionaries.Add(merged);
            if (_brandPalette != null) Application.Current.Resources.MergedDictionaries.Remove(_brandPalette);
            _brandPalette = merged;
            _colorScheme = colorScheme;
            // Flipping to the opposite theme makes the assignment below a real change, so
            // resources from the swapped palette are picked up.
            WindowRoot.RequestedTheme = WindowRoot.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
        }
        WindowRoot.RequestedTheme = theme;
        UpdateTitleBarTheme();
    }

    private void UpdateTitleBarTheme()
    {
        // The title bar preference is set only on build 22000 or later, and any brand palette
        // forces a dark title bar.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            AppWindow.TitleBar.PreferredTheme = _colorScheme != 0 || WindowRoot.ActualTheme == ElementTheme.Dark
                ? TitleBarTheme.Dark : TitleBarTheme.Light;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint handle);
}
