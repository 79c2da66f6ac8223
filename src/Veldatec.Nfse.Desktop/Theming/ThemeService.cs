/*
 * Keeps the application's colour theme and sidebar state in one shared instance, exposes them as
 * bindable properties, and saves them to a small JSON file under local application data.
 * Initialize reads the saved file, sets the sidebar flag, then applies the theme without writing
 * the file back. Apply swaps the theme colour dictionary into the running application, updates
 * Theme, and normally persists both values. Setting Theme raises change notifications for every
 * property derived from it, so bound labels and the logo follow along.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Veldatec.Nfse.Desktop.Theming;

public sealed class ThemeService : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// A single shared instance, so every window and binding sees the same theme and sidebar state.
    /// </summary>
    public static ThemeService Current { get; } = new();

    private static readonly Uri LightUri = new("pack://application:,,,/Themes/Colors.Light.xaml", UriKind.Absolute);
    private static readonly Uri DarkUri = new("pack://application:,,,/Themes/Colors.Dark.xaml", UriKind.Absolute);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private AppTheme _theme;
    public AppTheme Theme
    {
        get => _theme;
        private set
        {
            if (_theme == value) return;
            _theme = value;
            // IsDark, ToggleLabel and LogoUri are computed from Theme and have no setters, so they
            // are notified here; without this, bound views would keep showing stale values.
            OnPropertyChanged(nameof(Theme));
            OnPropertyChanged(nameof(IsDark));
            OnPropertyChanged(nameof(ToggleLabel));
            OnPropertyChanged(nameof(LogoUri));
        }
    }

    public bool IsDark => Theme == AppTheme.Dark;

    public string ToggleLabel => IsDark ? "Tema claro" : "Tema escuro";

    public Uri LogoUri => new(IsDark ? "pack://application:,,,/Assets/logo-branca.png" : "pack://application:,,,/Assets/logo.png", UriKind.Absolute);

    /// <summary>
    /// Starts expanded until Initialize loads the saved value.
    /// </summary>
    private bool _sidebarExpanded = true;
    public bool SidebarExpanded
    {
        get => _sidebarExpanded;
        private set
        {
            if (_sidebarExpanded == value) return;
            _sidebarExpanded = value;
            OnPropertyChanged(nameof(SidebarExpanded));
        }
    }

    public void Initialize()
    {
        var (theme, expanded) = LoadSaved();
        SidebarExpanded = expanded;
        Apply(theme, persist: false);
    }

    public void SetSidebarExpanded(bool expanded)
    {
        SidebarExpanded = expanded;
        Save(Theme, SidebarExpanded);
    }

    public void Toggle() => Apply(IsDark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>
    /// The theme dictionary is loaded from the selected pack URI and replaces slot 0 of the merged
    /// dictionaries, or is added if there are none.
    /// </summary>
    public void Apply(AppTheme theme, bool persist = true)
    {
        var dict = new ResourceDictionary
        {
            Source = theme == AppTheme.Dark ? DarkUri : LightUri
        };

        var app = System.Windows.Application.Current;
        var merged = app.Resources.MergedDictionaries;
        if (merged.Count == 0) merged.Add(dict);
        else merged[0] = dict;

        // Each key is also copied to the top-level resources, which take precedence over merged
        // dictionaries, so every later Apply must overwrite these entries again.
        foreach (var key in dict.Keys)
            app.Resources[key] = dict[key];

        Theme = theme;

        if (persist) Save(theme, SidebarExpanded);
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Mk3Nfse", "ui-settings.json");

    private static (AppTheme theme, bool expanded) LoadSaved()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return (AppTheme.Light, true);
            var json = File.ReadAllText(SettingsPath);
            var settings = JsonSerializer.Deserialize<UiSettings>(json, JsonOptions);
            // Only a case-insensitive match of the enum name "Dark" gives Dark; for example "dark"
            // gives Dark, while "Blue", null or a missing field gives Light.
            var theme = settings?.Theme?.Equals(nameof(AppTheme.Dark), StringComparison.OrdinalIgnoreCase) == true
                ? AppTheme.Dark : AppTheme.Light;
            // A JSON null deserializes to a null settings object, which falls back to an expanded
            // sidebar.
            return (theme, settings?.SidebarExpanded ?? true);
        }
        catch
        {
            // Any read or parse failure falls back to the defaults: Light and expanded.
            return (AppTheme.Light, true);
        }
    }

    private static void Save(AppTheme theme, bool sidebarExpanded)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The theme is stored by enum name, which matches the name comparison in LoadSaved.
            var json = JsonSerializer.Serialize(new UiSettings { Theme = theme.ToString(), SidebarExpanded = sidebarExpanded });
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // best-effort
        }
    }

    private sealed class UiSettings
    {
        public string? Theme { get; set; }
        /// <summary>
        /// Defaults to true, so a file that lacks this field loads as expanded.
        /// </summary>
        public bool SidebarExpanded { get; set; } = true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
