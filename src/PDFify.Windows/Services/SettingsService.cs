/*
 * Saves and loads AppSettings as indented JSON in a settings.json file under the user's
 * ApplicationData PDFify folder.
 */
using System.IO;
using System.Text.Json;
using PDFify.Windows.Models;

namespace PDFify.Windows.Services;

public sealed class SettingsService
{
    private readonly string _settingsPath;

    public SettingsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFify");
        // Creating the folder up front lets Save write without checking for it; an existing folder
        // is left as is.
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        var json = File.ReadAllText(_settingsPath);
        // A missing file or a JSON null gives default settings; malformed JSON throws from
        // Deserialize.
        return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // Replaces the whole file on each save.
        File.WriteAllText(_settingsPath, json);
    }
}
