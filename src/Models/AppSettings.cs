namespace CalreZo.Models
{
    /// <summary>
    /// Réglages de l'application (settings.json du dossier de données). Les champs « ...Index »
    /// sont les choix des listes de l'écran Paramètres (0 = premier choix).
    /// </summary>
    public class AppSettings
    {
        // Interface
        public string? Language { get; set; }
        /// <summary>Ancien index de langue (0 = français), remplacé par <see cref="Language"/>.</summary>
        public int? LanguageIndex { get; set; }
        public bool WelcomeShown { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool StartWithWindows { get; set; }
        /// <summary>Adresse du document JSON de la dernière version ({"version": "x.y.z"}) ; vide : pas de vérification.</summary>
        public string UpdateCheckUrl { get; set; } = "";

        // Conditions d'utilisation
        public string? AcceptedTermsVersion { get; set; }
        public DateTime? AcceptedTermsDate { get; set; }

        // Notifications
        public bool ShowNotifications { get; set; } = true;
        public bool NotifySuccess { get; set; } = true;
        public bool NotifyErrors { get; set; } = true;
        public bool SoundEnabled { get; set; } = true;

        // Performances et journal
        /// <summary>Limite d'envoi vers les serveurs, en Ko/s (0 = aucune).</summary>
        public int UploadLimitKbPerSecond { get; set; }
        /// <summary>0 Erreurs, 1 Avertissements, 2 Informations, 3 Débogage.</summary>
        public int LogLevelIndex { get; set; } = 2;
        /// <summary>0 64 Ko, 1 256 Ko, 2 1 Mo, 3 4 Mo, 4 16 Mo.</summary>
        public int BufferSizeIndex { get; set; } = 2;
        public int ThreadCount { get; set; } = 4;
        /// <summary>0 7 jours, 1 30 jours, 2 90 jours, 3 1 an, 4 toujours.</summary>
        public int LogRetentionIndex { get; set; } = 1;

        // Rapports par e-mail
        public bool EmailReportsEnabled { get; set; }
        public string EmailProvider { get; set; } = "";
        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 587;
        public bool SmtpUseSsl { get; set; } = true;
        public string SmtpUser { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public string EmailFrom { get; set; } = "";
        /// <summary>Destinataires séparés par des virgules ou des points-virgules.</summary>
        public string EmailTo { get; set; } = "";
        public bool EmailOnFailure { get; set; } = true;
        public bool EmailOnWarning { get; set; }
        public bool EmailWeeklySummary { get; set; }
        public DateTime? LastWeeklySummary { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool HasSmtpPassword => !string.IsNullOrEmpty(SmtpPassword);

        // Vérification des copies
        public bool VerifyQuickEnabled { get; set; } = true;
        public int VerifyQuickDays { get; set; } = 7;
        public bool VerifyFullEnabled { get; set; }
        public int VerifyFullDays { get; set; } = 30;

        // Sauvegardes en retard
        public bool StaleBackupAlert { get; set; } = true;
        public int StaleBackupDays { get; set; } = 7;
    }
}
