/*
 * Holds the outcome of the protection check on a mirror: whether it is flagged, file counters
 * comparing the previous and current states, the reasons found and example entries.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalreZo.Services
{
    /// <summary>
    /// Resultat de l'analyse de protection d'un miroir : compteurs de
    /// fichiers, raisons du blocage et exemples.
    /// </summary>
    public sealed class SuspicionReport
    {
        public bool IsSuspicious { get; set; }
        public int PreviousFiles { get; set; }
        public int CurrentFiles { get; set; }
        public int ChangedFiles { get; set; }
        public int DeletedFiles { get; set; }
        public int RenamedFiles { get; set; }
        public int KnownExtensionFiles { get; set; }
        public int RansomNoteFolders { get; set; }
        public int SampledFiles { get; set; }
        public int UnreadableFiles { get; set; }
        public List<string> Reasons { get; set; } = new();
        public List<string> Examples { get; set; } = new();

        /// <summary>
        /// Summary is the first reason, or an empty string when there are none. It is excluded from
        /// JSON so it is always derived from Reasons rather than stored twice.
        /// </summary>
        [JsonIgnore]
        public string Summary => Reasons.FirstOrDefault() ?? string.Empty;
    }
}
