namespace CalreZo.Models
{
    /// <summary>
    /// Blocage posé sur une tâche quand la garde anti-rançongiciel a jugé ses sources suspectes :
    /// aucune sauvegarde planifiée ne repart avant que l'utilisateur l'ait examiné et levé.
    /// </summary>
    public class ProtectionHold
    {
        public DateTime Date { get; set; }
        public string DestinationName { get; set; } = "";
        public List<string> Reasons { get; set; } = new();
        public List<string> Examples { get; set; } = new();
    }

    /// <summary>Fichier de clé de récupération (.nexkey) : le mot de passe chiffré par la clé.</summary>
    public class RecoveryKeyFile
    {
        public string Format { get; set; } = "NEXKEY01";
        public string TaskName { get; set; } = "";
        public DateTime Created { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Iv { get; set; } = "";
        public string Data { get; set; } = "";
        public string Mac { get; set; } = "";
    }
}
