using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalreZo.Services
{
    /// <summary>
    /// Traductions utilisées côté C# : dialogues, journaux, tâches en arrière-plan.
    /// L'interface XAML passe par le gestionnaire d'indexeur des langues (Binding [Key]).
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Never null: a key missing in both the current language and French comes back as "[Key]",
        /// so a typo shows on screen instead of throwing.
        /// </summary>
        public static string T(string key) => LocalizationManager.Instance[key];
        /// <summary>
        /// Arguments are formatted with the current culture. A translation with malformed braces,
        /// or with a placeholder beyond the arguments given, is returned unformatted and logged.
        /// </summary>
        public static string F(string key, params object[] args) => LocalizationManager.Instance.GetFormatted(key, args);

        /// <summary>
        /// Quantité avec forme accordée : "1 élément" / "3 éléments", forme de la langue
        /// courante, chiffres au format local. Remplace les formulations du type
        /// "élément(s)", qui ne se lisent ni ne s'accordent.
        /// </summary>
        public static string Count(long count, string noun)
        {
            // The number is formatted here and passed on as text, so the translation's {0}
            // receives the grouped digits unchanged. For 12345 under fr-FR this gives "12 345",
            // with U+00A0 between the groups.
            LocalizationManager loc = LocalizationManager.Instance;
            // Chiffres comme l'ensemble de l'interface (voir Number) : l'espace fine insécable
            // des milliers est remplacée par l'espace insécable.
            string number = count.ToString("N0", CultureInfo.CurrentCulture)
                                 .Replace('\u202F', '\u00A0');
            // The key is built from the noun: Count(3, "File") looks up "Count_File_Other". In
            // French 0 takes _One, while in English and Dutch it takes _Other, so both keys must
            // exist.
            return loc.GetFormatted(
                (loc.IsSingular(count) ? "Count_" + noun + "_One" : "Count_" + noun + "_Other"),
                number);
        }

        /// <summary>Nombre avec séparateurs de milliers de la culture courante, sans décimales.</summary>
        public static string Number(long value)
            // Espace insécable comme séparateur de milliers à la place de l'espace fine insécable.
            => value.ToString("N0", CultureInfo.CurrentCulture).Replace('\u202F', '\u00A0');

        /// <summary>Mettre un chemin ou un libellé entre guillemets, selon la typographie de la
        /// langue courante. Le texte cité, lui, n'est jamais retraduit : mot-clé, nom de fichier
        /// ou chemin.</summary>
        public static string Quote(string text) => F("Common_Quoted", text);

        /// <summary>Une ou plusieurs valeurs, citées une à une puis jointes par le séparateur
        /// « ou » de la langue courante, dans l'ordre de <paramref name="texts"/>.</summary>
        public static string QuotedOr(IEnumerable<string> texts)
            => string.Join(T("Common_Or"), texts.Select(Quote));

        /// <summary>
        /// Libellés des fréquences de planification : affichés dans les listes et cités dans
        /// les journaux. Le type reste stocké sous forme de code technique ("daily", "weekly",
        /// "manual"...) dans les tâches, mais il ne doit pas s'afficher tel quel.
        /// Un type absent (valeur null) ou inconnu est une tâche manuelle.
        /// </summary>
        public static string ScheduleType(string? type) => (type?.ToLowerInvariant()) switch
        {
            "daily"    => T("Schedule_Daily"),
            "weekly"   => T("Schedule_Weekly"),
            "monthly"  => T("Schedule_Monthly"),
            "interval" => T("Schedule_Interval"),
            _          => T("Schedule_Manual"),
        };

        /// <summary>
        /// Libellés des types de sauvegarde : affichés dans l'interface, cités dans les journaux
        /// et les emails. La valeur stockée reste le code technique ("full", "mirror"...), qui
        /// ne se lit pas tel quel dans l'interface.
        /// </summary>
        public static string BackupType(string? type) => (type?.ToLowerInvariant()) switch
        {
            "incremental"  => T("BackupType_Incremental"),
            "differential" => T("BackupType_Differential"),
            "mirror"       => T("BackupType_Mirror"),
            _              => T("BackupType_Full"),
        };
    }
}
