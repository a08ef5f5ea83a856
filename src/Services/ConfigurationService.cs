/*
 * Saves and loads the backup task list as indented JSON in tasks.json, inside a CalreZo folder
 * under the user's local application data. The constructor creates that folder. A missing file or
 * a JSON null loads as an empty list. Each save replaces the whole file.
 */
using Newtonsoft.Json;
using CalreZo.Models;

namespace CalreZo.Services;

public class ConfigurationService
{
    private readonly string _configPath;

    public ConfigurationService()
    {
        var configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalreZo"
        );
        Directory.CreateDirectory(configDir);
        _configPath = Path.Combine(configDir, "tasks.json");
    }

    public async Task<List<BackupTask>> LoadTasksAsync()
    {
        try
        {
            if (!File.Exists(_configPath))
                return new List<BackupTask>();

            var json = await File.ReadAllTextAsync(_configPath);
            // A file holding only "null" deserializes to null, so it falls back to an empty list.
            return JsonConvert.DeserializeObject<List<BackupTask>>(json) ?? new List<BackupTask>();
        }
        catch
        {
            // Fichier illisible : pas de liste vide que le prochain enregistrement écrirait par-dessus.
            throw;
        }
    }

    public async Task SaveTasksAsync(List<BackupTask> tasks)
    {
        var json = JsonConvert.SerializeObject(tasks, Formatting.Indented);
        await File.WriteAllTextAsync(_configPath, json);
    }
}
