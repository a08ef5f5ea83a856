using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace CalreZo.Services
{
    /// <summary>
    /// Gestion des langues d'interface : dictionnaires chargés depuis les ressources embarquées
    /// (Localization/*.json). Exposé en indexeur sur le gestionnaire, de sorte que
    /// {Binding [Key], Source={x:Static services:LocalizationManager.Instance}} se met à jour
    /// à chaque changement de langue (raise sur l'indexeur).
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        /// <summary>Langue de référence et langue de repli unique : le français. L'anglais et
        /// le néerlandais sont des traductions facultatives.</summary>
        public const string ReferenceLanguage = "fr";

        /// <summary>Langues prises en charge. Une langue s'identifie par un code à deux lettres
        /// (ISO 639-1), et "fr" reste le repli garanti. Le code détermine le fichier embarqué
        /// (Localization/xx.json) et l'étiquette dans Paramètres.</summary>
        public static IReadOnlyList<LanguageOption> Languages { get; } = new[]
        {
            new LanguageOption(ReferenceLanguage, "Français", "fr-FR"),
            new LanguageOption("en", "English", "en-US"),
            new LanguageOption("nl", "Nederlands", "nl-NL"),
        };

        /// <summary>Culture du profil utilisateur, photographiée au démarrage (avant toute
        /// initialisation du gestionnaire). La langue d'interface est indépendante des réglages
        /// régionaux : les tailles, durées et délais doivent, eux, rester dans le format
        /// habituel du poste, quelle que soit la langue affichée.</summary>
        private static readonly CultureInfo UserCulture = CultureInfo.CurrentCulture;
        /// <summary>
        /// Both are read when the type is initialized, which happens before any SetLanguage call
        /// replaces CurrentCulture and CurrentUICulture. Read later, they would return the
        /// interface language instead of the profile's.
        /// </summary>
        private static readonly CultureInfo UserUICulture = CultureInfo.CurrentUICulture;

        private static LocalizationManager? _instance;
        /// <summary>
        /// Created on first access, which loads every embedded dictionary.
        /// </summary>
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>
        /// Language code → key → text. This is the inverse of the files, which are keyed by text
        /// key first, then by language.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _translations = new();
        /// <summary>
        /// French until SetLanguage is called; this initial value raises no notification.
        /// </summary>
        private string _currentLanguage = ReferenceLanguage;

        private LocalizationManager() => LoadTranslations();

        private void LoadTranslations()
        {
            var assembly = typeof(LocalizationManager).Assembly;
            // Ne charge que les ressources de langue. L'assembly pourrait contenir d'autres
            // ressources JSON plus tard : elles ne doivent pas être prises pour des traductions.
            var resources = assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("CalreZo.Localization.", StringComparison.Ordinal)
                         && n.EndsWith(".json", StringComparison.Ordinal))
                .OrderBy(n => n, StringComparer.Ordinal); // ordre déterministe

            // Files are merged in ordinal name order. When two files give the same key and
            // language, the later file wins.
            foreach (var resource in resources)
            {
                // A file that fails to read or parse is logged and skipped, and the others still
                // load. A parse failure adds nothing, because deserialization completes before any
                // merging.
                try
                {
                    using var stream = assembly.GetManifestResourceStream(resource);
                    if (stream == null) continue;
                    using var reader = new StreamReader(stream);
                    // Expected shape: { "Key": { "fr": "…", "en": "…" } }. A file containing JSON
                    // null yields null and is skipped.
                    var entries = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
                    if (entries == null) continue;
                    foreach (var (key, values) in entries)
                    {
                        foreach (var (lang, text) in values)
                        {
                            if (!_translations.TryGetValue(lang, out var dict))
                                _translations[lang] = dict = new Dictionary<string, string>();
                            dict[key] = text;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logger.Log picks the level from keywords. This text carries none of them, so
                    // it is written at Info.
                    Logger.Log($"[Langue] Fichier de traduction illisible {resource} : {ex.Message}");
                }
            }
        }

        public string CurrentLanguage
        {
            get => _currentLanguage;
            private set
            {
                // Setting the same language raises no notification and refreshes no binding.
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    // "Item[]" is the property name bindings use for the indexer, and raising it
                    // refreshes every [Key] binding at once. Only the indexer is announced;
                    // anything tracking the language itself must use LanguageChanged.
                    OnPropertyChanged("Item[]");
                    LanguageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler? LanguageChanged;

        /// <summary>Traduction d'une clé. Repli : langue courante → français → la clé entre
        /// crochets (visible mais non cassant).</summary>
        public string this[string key]
        {
            get
            {
                // Lookup order is current language, then French, then "[Key]". The French retry is
                // skipped when French is already current.
                if (_translations.TryGetValue(_currentLanguage, out var dict) && dict.TryGetValue(key, out var value))
                    return value;
                if (_currentLanguage != ReferenceLanguage
                    && _translations.TryGetValue(ReferenceLanguage, out var fr) && fr.TryGetValue(key, out var fallback))
                    return fallback;
                return "[" + key + "]";
            }
        }

        /// <summary>Tous les dictionnaires chargés, par langue. Lecture seule : sert aux
        /// contrôles de cohérence (tests) pour vérifier que chaque langue couvre toutes les clés
        /// de référence.</summary>
        public IReadOnlyDictionary<string, Dictionary<string, string>> Translations
            => _translations;

        /// <summary>
        /// Choisit la langue d'affichage : la langue enregistrée, sinon la migration de
        /// l'ancien index de langue, sinon la langue du système, avec repli anglais.
        /// </summary>
        public static string ResolveLanguage(string? savedLanguage, int? legacyIndex)
        {
            if (IsSupported(savedLanguage))
                return savedLanguage!;
            // Any legacy index other than 0, including a negative one, maps to English.
            if (legacyIndex != null)
                return legacyIndex == 0 ? ReferenceLanguage : "en";

            // Uses the UI culture captured at startup. nl-BE gives "nl"; de-DE gives "de", which
            // is unsupported, so English.
            var system = UserUICulture.TwoLetterISOLanguageName;
            return IsSupported(system) ? system : "en";
        }

        /// <summary>Vrai si <paramref name="code"/> désigne une langue proposée dans Paramètres.
        /// Une langue à un code inconnu est ignorée, elle ne peut pas s'imposer toute seule dans
        /// les réglages enregistrés.</summary>
        public static bool IsSupported(string? code)
            => code != null && Languages.Any(l => l.Code == code);

        public void SetLanguage(string languageCode)
        {
            // Unknown codes fall back to French here, whereas ResolveLanguage falls back to
            // English.
            if (!IsSupported(languageCode))
                languageCode = ReferenceLanguage;

            // On fixe aussi DefaultThreadCurrentCulture : les threads créés plus tard
            // (sauvegardes, FTP, tâches...) hériteront de la bonne culture.
            var culture = FormattingCulture(languageCode);
            // Cultures are set before CurrentLanguage, so LanguageChanged handlers already format
            // with the new culture. The Default values cover threads started later; the Current
            // values cover the calling thread.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CurrentLanguage = languageCode;  // déclenche LanguageChanged
        }

        /// <summary>
        /// Culture de FORMATAGE associée à une langue d'interface. Une même langue peut
        /// s'écrire dans plusieurs pays (français de France ou de Belgique, par exemple) :
        /// quand le pays du profil utilisateur est compatible avec la langue, on le respecte
        /// pour le formatage ; sinon, une culture canonique de la langue.
        /// </summary>
        public static CultureInfo FormattingCulture(string languageCode)
        {
            // A profile in fr-BE choosing "fr" keeps fr-BE, while the same profile choosing "nl"
            // gets nl-NL. A neutral profile culture is replaced by the canonical one.
            if (UserCulture.TwoLetterISOLanguageName == languageCode && !UserCulture.IsNeutralCulture)
                return UserCulture;
            // An unknown code gets the first entry's culture, fr-FR.
            return new CultureInfo(
                (Languages.FirstOrDefault(l => l.Code == languageCode) ?? Languages[0]).DefaultCulture);
        }

        /// <summary>Chaîne mise en forme : les arguments ({0}, {1}...) sont formatés avec la
        /// culture courante (séparateurs de milliers, dates...). Format invalide → chaîne brute.</summary>
        public string GetFormatted(string key, params object[] args)
        {
            string value = this[key];
            // FormatException arises from malformed braces or from an index past the arguments,
            // for example "{1}" with a single argument.
            try { return string.Format(CultureInfo.CurrentCulture, value, args); }
            catch (FormatException)
            {
                Logger.Log($"[Langue] Format invalide pour {key} ({_currentLanguage})");
                // The unformatted text is returned with its placeholders visible.
                return value;
            }
        }

        /// <summary>Vrai si <paramref name="count"/> doit recevoir la forme singulière. Le
        /// français groupe 0 et 1 au singulier ; en anglais et en néerlandais, le singulier est
        /// réservé à 1. Les dictionnaires doivent donc toujours fournir les deux formes
        /// (_One et _Other).</summary>
        public bool IsSingular(long count)
            => _currentLanguage == ReferenceLanguage ? count is 0 or 1 : count == 1;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
