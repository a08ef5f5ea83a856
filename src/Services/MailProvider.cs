using System;
using System.Collections.Generic;
using System.Linq;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>
    /// Comment un fournisseur accepte qu'un logiciel se connecte en son nom.
    /// </summary>
    public enum MailAuthKind
    {
        /// <summary>Le mot de passe du compte fonctionne directement. Proximus/Skynet, Telenet,
        /// Orange...</summary>
        Password,

        /// <summary>Il faut fabriquer un mot de passe spécifique, dans le compte du fournisseur.
        /// Gmail, Yahoo, iCloud : le mot de passe habituel est refusé, avec une erreur inexpliquée.</summary>
        AppPassword,

        /// <summary>Le fournisseur a abandonné cette connexion. Microsoft a arrêté l'authentification
        /// simple pour Outlook et Hotmail : le serveur et le bon mot de passe ne suffisent pas.</summary>
        NotSupported,

        /// <summary>Réglages saisis à la main. Le repli de l'application, pas une réponse à une
        /// adresse connue.</summary>
        Manual
    }

    /// <summary>
    /// Fournisseur de messagerie sortante reconnu : domaines d'adresse, serveur SMTP, port,
    /// chiffrement et mode d'authentification.
    /// </summary>
    public sealed record MailProvider(string Key, string Name, string[] Domains,
        string Host, int Port, bool UseSsl, MailAuthKind Auth, string? HelpUrl = null,
        bool IsInternetProvider = false);

    /// <summary>
    /// Table, détection et application des fournisseurs.
    /// </summary>
    public static class MailProviders
    {
        /// <summary>Le seul fournisseur dont les serveurs ne sont pas devinés à partir d'une adresse :
        /// la personne doit les saisir elle-même.</summary>
        public const string ManualKey = "other";

        /// <summary>Les fournisseurs reconnus, dans l'ordre de la liste ; l'entrée manuelle en
        /// dernier.</summary>
        public static IReadOnlyList<MailProvider> All { get; } = new List<MailProvider>
        {
            // Domaines grand public.
            new("gmail", "Gmail",
                new[] { "gmail.com", "googlemail.com" },
                "smtp.gmail.com", 587, true, MailAuthKind.AppPassword,
                HelpUrl: "https://myaccount.google.com/apppasswords"),

            // Microsoft a retiré l'authentification simple pour Outlook, Hotmail et Live.
            // Le serveur SMTP reste smtp-mail.outlook.com, mais le mot de passe seul (même
            // exact) est désormais refusé.
            new("outlook", "Outlook / Hotmail",
                new[] { "outlook.com", "outlook.fr", "outlook.be", "hotmail.com", "hotmail.fr", "hotmail.be", "live.com", "live.fr", "live.be", "msn.com" },
                "smtp-mail.outlook.com", 587, true, MailAuthKind.NotSupported,
                HelpUrl: "https://support.microsoft.com/fr-fr/office/8361e398-8af4-4e97-b147-6c6c4ac95353"),

            new("yahoo", "Yahoo",
                new[] { "yahoo.com", "yahoo.fr", "yahoo.be", "ymail.com", "rocketmail.com" },
                "smtp.mail.yahoo.com", 587, true, MailAuthKind.AppPassword,
                HelpUrl: "https://login.yahoo.com/myaccount/security/app-password"),

            new("icloud", "iCloud",
                new[] { "icloud.com", "me.com", "mac.com" },
                "smtp.mail.me.com", 587, true, MailAuthKind.AppPassword,
                HelpUrl: "https://account.apple.com/account/manage"),

            // Serveurs SMTP sortants des fournisseurs d'accès : l'identifiant et le mot de passe
            // sont les mêmes que pour le webmail. relay.proximus.be sert les adresses Skynet
            // comme Proximus (STARTTLS).
            new("proximus", "Proximus / Skynet",
                new[] { "skynet.be", "proximus.be", "belgacom.net" },
                "relay.proximus.be", 587, true, MailAuthKind.Password, IsInternetProvider: true),
            new("telenet", "Telenet", new[] { "telenet.be" },
                "smtp.telenet.be", 587, true, MailAuthKind.Password, IsInternetProvider: true),
            new("voo", "VOO", new[] { "voo.be" },
                "smtp.voo.be", 25, false, MailAuthKind.Password, IsInternetProvider: true),
            new("orange", "Orange", new[] { "orange.fr", "wanadoo.fr" },
                "smtp.orange.fr", 587, true, MailAuthKind.Password, IsInternetProvider: true),
            new("free", "Free", new[] { "free.fr" },
                "smtp.free.fr", 587, true, MailAuthKind.Password, IsInternetProvider: true),
            new("sfr", "SFR", new[] { "sfr.fr", "neuf.fr" },
                "smtp.sfr.fr", 587, true, MailAuthKind.Password, IsInternetProvider: true),

            // La Poste et GMX ne sont pas des fournisseurs d'accès.
            new("laposte", "La Poste", new[] { "laposte.net" },
                "smtp.laposte.net", 587, true, MailAuthKind.Password),
            new("gmx", "GMX",
                new[] { "gmx.com", "gmx.fr", "gmx.be", "gmx.net", "gmx.de" },
                "mail.gmx.com", 587, true, MailAuthKind.Password),

            // Hébergeurs sans domaine grand public : choisis dans la liste, jamais détectés par
            // l'adresse. L'entrée manuelle reste le repli.
            new("ovh", "OVH", Array.Empty<string>(), "ssl0.ovh.net", 587, true, MailAuthKind.Password),
            new("infomaniak", "Infomaniak", Array.Empty<string>(), "mail.infomaniak.com", 587, true, MailAuthKind.Password),

            // Zoho : serveur européen, STARTTLS 587. Ajouté avant l'entrée « Autre », qui reste
            // la dernière.
            new("zoho", "Zoho", new[] { "zoho.com", "zoho.eu" },
                "smtp.zoho.eu", 587, true, MailAuthKind.Password),

            new(ManualKey, "", Array.Empty<string>(), "", 587, true, MailAuthKind.Manual),
        };

        /// <summary>
        /// Static initializers run in declaration order, so All must stay above this line. First
        /// throws during type initialization if the table loses its "other" entry.
        /// </summary>
        public static MailProvider Manual { get; } = All.First(p => p.Key == ManualKey);

        /// <summary>Le fournisseur d'un identifiant du réglage sauvegardé ; l'entrée manuelle pour
        /// un identifiant inconnu, plutôt qu'aucun choix du tout — le formulaire doit toujours
        /// pouvoir afficher quelque chose.</summary>
        public static MailProvider ByKey(string? key)
            => All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? Manual;

        /// <summary>Le fournisseur du domaine de l'adresse (tout ce qui suit le <c>@</c>), sans la
        /// casse. Renvoie <c>null</c> si l'adresse n'a pas de domaine exploitable ou si ce domaine
        /// n'est pas reconnu.</summary>
        public static MailProvider? Detect(string? emailAddress)
        {
            // The first match in table order wins. Entries with no domains, the hosted ones and
            // the manual one, are never detected.
            var domain = DomainOf(emailAddress);
            return domain == null
                ? null
                : All.FirstOrDefault(p => p.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase));
        }

        public static string? DomainOf(string? emailAddress)
        {
            var at = emailAddress?.Trim().LastIndexOf('@') ?? -1;
            return emailAddress != null && at > 0 && at < emailAddress.Trim().Length - 1
                ? emailAddress.Trim()[(at + 1)..].ToLowerInvariant()
                : null;
        }

        /// <summary>
        /// Remplir les serveurs à la place de l'utilisateur ne doit pas l'empêcher de corriger :
        /// ces serveurs deviennent un défaut modifiable, jamais un verrou. Seul le fournisseur
        /// manuel n'impose rien — il est, par définition, la saisie libre.
        /// </summary>
        public static void Apply(MailProvider provider, AppSettings settings)
        {
            // The key is stored even for the manual entry, whose host, port and SSL flag stay as
            // typed.
            settings.EmailProvider = provider.Key;
            if (provider.Auth == MailAuthKind.Manual)
                return;

            // Each call overwrites the previous server values. The username and password are left
            // untouched.
            settings.SmtpHost = provider.Host;
            settings.SmtpPort = provider.Port;
            settings.SmtpUseSsl = provider.UseSsl;
        }

        /// <summary>
        /// The manual entry has an empty Name, so its label comes from the translations.
        /// </summary>
        public static string DisplayName(MailProvider provider)
            => provider.Auth == MailAuthKind.Manual
                ? Loc.T("Settings_EmailProviderOther")
                : provider.Name;

        /// <summary>La procédure à suivre chez le fournisseur — jamais seulement serveur + mot de
        /// passe : un mot de passe refusé par un Gmail, un Yahoo ou un iCloud ne déclenche aucune
        /// erreur claire.</summary>
        public static string Steps(MailProvider provider) => provider.Auth switch
        {
            MailAuthKind.AppPassword => Loc.F("Settings_EmailStepsAppPassword", provider.Name),
            MailAuthKind.NotSupported => Loc.F("Settings_EmailStepsNotSupported", provider.Name),
            MailAuthKind.Password when provider.IsInternetProvider
                => Loc.F("Settings_EmailStepsProvider", provider.Name),
            MailAuthKind.Password => Loc.F("Settings_EmailStepsPassword", provider.Name),
            _ => Loc.T("Settings_EmailStepsManual"),
        };

        /// <summary>
        /// Only AppPassword changes the label; NotSupported and manual entries show the ordinary
        /// password label.
        /// </summary>
        public static string PasswordLabel(MailProvider provider)
            => Loc.T(provider.Auth == MailAuthKind.AppPassword
                ? "Settings_SmtpAppPassword"
                : "Settings_SmtpPassword");
    }
}
