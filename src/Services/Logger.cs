using System;
using System.IO;

namespace CalreZo.Services
{
    /// <summary>
    /// Service de logging simple et autonome
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Niveau minimum écrit dans le fichier. Par défaut Info : les messages Debug ne sont
        /// pas écrits.
        /// </summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        /// <summary>Concerne les anomalies bloquant une tâche.</summary>
        public static void Error(string message) => Write(LogLevel.Error, message);

        /// <summary>Concerne les anomalies non bloquantes.</summary>
        public static void Warning(string message) => Write(LogLevel.Warning, message);

        /// <summary>Concerne l'historique normal des sauvegardes.</summary>
        public static void Info(string message) => Write(LogLevel.Info, message);

        /// <summary>Détail de diagnostic non écrit en usage normal.</summary>
        public static void Debug(string message) => Write(LogLevel.Debug, message);

        /// <summary>Écrit un message en devinant son niveau à partir de son contenu.</summary>
        public static void Log(string message) => Write(InferLevel(message), message);

        /// <summary>
        /// Error keywords are tested first, so a message containing both "ECHEC" and "[WARNING]" is
        /// an Error. Only the two "Erreur" phrases ignore case.
        /// </summary>
        private static LogLevel InferLevel(string message)
        {
            // Messages produits dans divers contextes (interface, tâches, SFTP...) : ces
            // mots-clés distinguent les erreurs et les avertissements ; le reste est Info.
            if (message.Contains("[ERROR]", StringComparison.Ordinal)
                || message.Contains("Erreur lors", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Erreur fatale", StringComparison.OrdinalIgnoreCase)
                || message.Contains("ECHOUEE", StringComparison.Ordinal)
                || message.Contains("ECHEC", StringComparison.Ordinal))
            {
                return LogLevel.Error;
            }
            if (message.Contains("[WARNING]", StringComparison.Ordinal)
                || message.Contains("RATTRAPAGE", StringComparison.Ordinal)
                || message.Contains("REFUSEE", StringComparison.Ordinal)
                || message.Contains("INTROUVABLE", StringComparison.Ordinal))
            {
                return LogLevel.Warning;
            }
            return LogLevel.Info;
        }

        private static void Write(LogLevel level, string message)
        {
            // Lower enum values are more severe, and a level above MinimumLevel is dropped. Debug
            // must therefore sort after Info.
            if (level > MinimumLevel) return;

            try
            {
                // The lock serializes rotation and appending, but only between threads of this
                // process.
                lock (_lock)
                {
                    var logPath = GetLogPath();
                    var logDir = Path.GetDirectoryName(logPath);

                    if (!Directory.Exists(logDir))
                        Directory.CreateDirectory(logDir!);

                    // Rotation is checked before appending, so a journal can end above the limit
                    // by the last message written into it.
                    RotateLogIfNeeded(logPath);

                    // Uses local time, and "\n" rather than Environment.NewLine.
                    var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level.ToString().ToUpperInvariant()}] {message}\n";
                    File.AppendAllText(logPath, logMessage);
                }
            }
            catch
            {
                // Impossible d'écrire le log, on ignore silencieusement
            }
        }

        /// <summary>
        /// Récupère le chemin du fichier de log
        /// </summary>
        public static string GetLogPath()
        {
            return Path.Combine(GetLogDirectory(), "calrezo.log");
        }

        public static string GetLogDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalreZo", "Logs");
        }

        /// <summary>
        /// Supprime les fichiers de journal dont la date de dernière écriture dépasse la période
        /// indiquée. Seul le journal en cours est toujours conservé.
        /// </summary>
        public static void CleanupOldLogs(int daysToKeep)
        {
            // Zero or a negative period deletes nothing.
            if (daysToKeep <= 0) return;
            try
            {
                var dir = GetLogDirectory();
                if (!Directory.Exists(dir)) return;
                var cutoff = DateTime.Now.AddDays(-daysToKeep);
                // Every file in the directory is considered, rotated journals included. With
                // daysToKeep = 7, anything last written more than seven days ago is deleted.
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // Ne jamais supprimer le journal en cours
                        if (string.Equals(info.FullName, GetLogPath(), StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (info.LastWriteTime < cutoff)
                            info.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Taille maximale du journal avant rotation.</summary>
        private const long MaxLogFileSize = 5 * 1024 * 1024;
        /// <summary>
        /// At most three rotated files (.1 to .3) are kept beside the current journal.
        /// MaxLogFileSize is 5 × 1024 × 1024 = 5,242,880 bytes.
        /// </summary>
        private const int MaxLogFiles = 3;

        /// <summary>
        /// Fait tourner le journal (.1, .2, .3) quand il dépasse la taille maximale.
        /// </summary>
        private static void RotateLogIfNeeded(string logPath)
        {
            // If rotation fails, files stay as they are and Write still appends to the current
            // journal.
            try
            {
                if (!File.Exists(logPath))
                    return;
                var info = new FileInfo(logPath);
                if (info.Length < MaxLogFileSize)
                    return;

                // Counting down keeps each move from overwriting a file not yet moved. The order
                // is: .3 deleted, .2 becomes .3, .1 becomes .2, then the journal becomes .1.
                for (int i = MaxLogFiles; i >= 1; i--)
                {
                    var older = $"{logPath}.{i}";
                    // The oldest file is deleted rather than moved, so a .4 never appears.
                    if (i == MaxLogFiles && File.Exists(older))
                    {
                        File.Delete(older);
                        continue;
                    }

                    if (File.Exists(older))
                        File.Move(older, $"{logPath}.{i + 1}", overwrite: true);
                }

                File.Move(logPath, $"{logPath}.1", overwrite: true);
            }
            catch
            {
                // Un journal ne doit jamais empêcher la sauvegarde de continuer.
            }
        }
    }
}
