using Newtonsoft.Json;
using CalreZo.Models;
using System.IO;

namespace CalreZo.Services
{
    /// <summary>
    /// Point d'accès unique aux réglages de l'application, stockés dans un
    /// fichier JSON du dossier de données locales.
    /// </summary>
    public sealed class AppSettingsService
    {
        private static readonly object _lock = new();
        private static AppSettingsService? _instance;

        /// <summary>Emplacement du fichier de réglages.</summary>
        public string SettingsPath => _settingsPath;

        public static AppSettingsService Instance
        {
            get
            {
                lock (_lock)
                {
                    // The instance is created on first access under the lock, so concurrent first
                    // calls build only one. The constructor's Reload takes the same lock again,
                    // which works because C# locks are reentrant.
                    return _instance ??= new AppSettingsService();
                }
            }
        }

        /// <summary>
        /// Émis après toute lecture ou tout enregistrement : les réglages
        /// (limiteur d'upload, niveau de journal) s'appliquent sans redémarrer.
        /// </summary>
        public event System.EventHandler? SettingsChanged;

        private readonly string _settingsPath;
        private AppSettings _settings = new();

        private AppSettingsService()
        {
            string dossier = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "CalreZo");
            System.IO.Directory.CreateDirectory(dossier);
            _settingsPath = System.IO.Path.Combine(dossier, "settings.json");

            // Loading here applies the upload limit and log level at startup. SettingsChanged has
            // no subscribers yet because the instance is not published.
            Reload();
        }

        /// <summary>Réglages courants (lecture seule : utiliser <see cref="Save"/> pour modifier).</summary>
        public AppSettings Current
        {
            get
            {
                lock (_lock)
                {
                    return _settings;
                }
            }
        }

        /// <summary>Relit le fichier.</summary>
        public void Reload()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    // A missing file, or JSON that yields null, leaves the current settings in
                    // place. That means defaults on first load and the previous values on later
                    // reloads.
                    AppSettings? lu = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(_settingsPath));
                    if (lu != null)
                    {
                        lock (_lock)
                        {
                            _settings = lu;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Fichier illisible : on repart des valeurs par défaut plutôt
                // que de bloquer l'application.
                Logger.Log($"[Parametres] Lecture impossible, valeurs par defaut : {ex.Message}");
            }

            ApplyGlobalSettings();
            // Raised even when reading failed. It comes after the globals are applied, so handlers
            // see the limiter and log level already updated.
            SettingsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Enregistre les réglages de façon atomique.</summary>
        public void Save(AppSettings settings)
        {
            lock (_lock)
            {
                // Memory is updated before writing. A failed write is only logged: the new values
                // stay active for this session, and Save never throws on I/O errors.
                _settings = settings;
            }

            try
            {
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                Helpers.SafeFile.WriteAllTextAtomic(_settingsPath, json);
            }
            catch (System.Exception ex)
            {
                Logger.Log($"[Parametres] Enregistrement impossible : {ex.Message}");
            }

            ApplyGlobalSettings();
            SettingsChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private void ApplyGlobalSettings()
        {
            AppSettings settings;
            lock (_lock)
            {
                settings = _settings;
            }

            // Negative values count as 0. Multiplying by 1024L keeps the product in long; for
            // example 500 becomes 512000 bytes per second.
            Helpers.RateLimiter.Upload.BytesPerSecond =
                System.Math.Max(0, settings.UploadLimitKbPerSecond) * 1024L;

            // Any index above 2, and any negative one, selects Debug.
            Logger.MinimumLevel = settings.LogLevelIndex switch
            {
                0 => LogLevel.Error,
                1 => LogLevel.Warning,
                2 => LogLevel.Info,
                _ => LogLevel.Debug
            };
        }

        // --- Traduction des indices d'onglets en valeurs exploitables ---

        /// <summary>Taille (octets) du tampon de copie, d'après « Taille des tampons ».</summary>
        public int CopyBufferSize => Current.BufferSizeIndex switch
        {
            0 => 64 * 1024,
            1 => 256 * 1024,
            2 => 1024 * 1024,
            3 => 4 * 1024 * 1024,
            4 => 16 * 1024 * 1024,
            _ => 1024 * 1024
        };

        /// <summary>
        /// Nombre d'opérations simultanées, borné entre 1 et 32.
        /// </summary>
        public int CopyParallelism => System.Math.Clamp(Current.ThreadCount, 1, 32);

        /// <summary>
        /// Durée de conservation des journaux en jours, ou 0 pour « Toujours »
        /// (aucun nettoyage automatique).
        /// </summary>
        public int RetentionDays => Current.LogRetentionIndex switch
        {
            0 => 7,
            1 => 30,
            2 => 90,
            3 => 365,
            _ => 0
        };
    }
}
