using Newtonsoft.Json;

namespace CalreZo.Models
{
    /// <summary>
    /// Une destination d'une tâche : un dossier local, un disque externe (Disks non vide)
    /// ou un serveur (Type "ftp", le protocole réel dans <see cref="Ftp"/>).
    /// </summary>
    public class BackupDestination
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>"local" ou "ftp" (toute destination distante).</summary>
        public string Type { get; set; } = "local";
        public bool Enabled { get; set; } = true;
        public string Path { get; set; } = "";
        public FtpConfig? Ftp { get; set; }

        // Disque externe : les supports acceptés et le dossier relatif à leur racine
        public List<DestinationDisk> Disks { get; set; } = new();
        public string DiskFolder { get; set; } = "";
        public bool RunOnDiskConnect { get; set; }
        public bool WaitingForDisk { get; set; }

        /// <summary>Dossier de la tâche sur le serveur, sous le chemin distant.</summary>
        public string RemoteFolder { get; set; } = "";

        public DateTime? LastRun { get; set; }
        public DateTime? LastSuccessfulRun { get; set; }
        public string? LastError { get; set; }

        // Vérification des copies
        /// <summary>Chemins relatifs trouvés abîmés ou absents, à recopier à la prochaine sauvegarde.</summary>
        public List<string> PendingRecopy { get; set; } = new();
        public string? VerificationProblem { get; set; }
        public DateTime? LastFullVerification { get; set; }
        public DateTime? LastQuickVerification { get; set; }

        /// <summary>Marque de la clé de récupération déposée ici (empreinte @ emplacement).</summary>
        public string? RecoveryKeyDeposited { get; set; }

        [JsonIgnore]
        public bool IsRemote => Type == "ftp";

        [JsonIgnore]
        public bool IsDisk => !IsRemote && Disks.Count > 0;

        /// <summary>Nom court pour les listes et les journaux : serveur ou compartiment, disque ou dossier.</summary>
        [JsonIgnore]
        public string ShortName
        {
            get
            {
                if (IsRemote)
                    return Ftp == null ? "" : Ftp.IsObjectStorage && !string.IsNullOrEmpty(Ftp.Bucket) ? Ftp.Bucket : Ftp.Host;
                if (IsDisk)
                    return Disks[0].DisplayName;
                var trimmed = System.IO.Path.TrimEndingDirectorySeparator(Path);
                var name = System.IO.Path.GetFileName(trimmed);
                return string.IsNullOrEmpty(name) ? trimmed : name;
            }
        }
    }

    /// <summary>Un support externe reconnu par son identifiant de volume, ou sa série et sa taille.</summary>
    public class DestinationDisk
    {
        public string VolumeGuidPath { get; set; } = "";
        public uint SerialNumber { get; set; }
        public string Label { get; set; } = "";
        public long TotalBytes { get; set; }
        /// <summary>Dernière lettre de lecteur où il a été vu ("E:\").</summary>
        public string LastRoot { get; set; } = "";
        public DateTime? LastSuccessfulRun { get; set; }

        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Label)
            ? LastRoot.TrimEnd('\\')
            : Label;
    }
}
