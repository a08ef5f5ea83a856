namespace CalreZo.Services
{
    /// <summary>
    /// Garde anti-rançongiciel : avant une sauvegarde, compare les sources au
    /// dernier catalogue et remplit un SuspicionReport ; sert aussi au
    /// vérificateur pour savoir si l'en-tête d'un fichier correspond à son type.
    /// </summary>
    public static class RansomwareGuard
    {
        // Signatures connues par extension : (décalage, octets) ; une seule suffit.
        private static readonly (int Offset, byte[] Magic)[] Zip = { (0, "PK\x03\x04"u8.ToArray()), (0, "PK\x05\x06"u8.ToArray()) };
        private static readonly (int Offset, byte[] Magic)[] Ole = { (0, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }) };
        private static readonly (int Offset, byte[] Magic)[] Jpeg = { (0, new byte[] { 0xFF, 0xD8, 0xFF }) };
        private static readonly (int Offset, byte[] Magic)[] Tiff = { (0, "II*\0"u8.ToArray()), (0, "MM\0*"u8.ToArray()) };
        private static readonly (int Offset, byte[] Magic)[] Riff = { (0, "RIFF"u8.ToArray()) };
        private static readonly (int Offset, byte[] Magic)[] Mp4 = { (4, "ftyp"u8.ToArray()) };

        private static readonly Dictionary<string, (int Offset, byte[] Magic)[]> Signatures =
            new(StringComparer.OrdinalIgnoreCase)
            {
                [".pdf"] = new[] { (0, "%PDF"u8.ToArray()) },
                [".png"] = new[] { (0, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) },
                [".gif"] = new[] { (0, "GIF8"u8.ToArray()) },
                [".bmp"] = new[] { (0, "BM"u8.ToArray()) },
                [".jpg"] = Jpeg, [".jpeg"] = Jpeg,
                [".tif"] = Tiff, [".tiff"] = Tiff,
                [".webp"] = Riff, [".wav"] = Riff, [".avi"] = Riff,
                [".mp4"] = Mp4, [".m4a"] = Mp4, [".mov"] = Mp4, [".heic"] = Mp4,
                [".zip"] = Zip, [".docx"] = Zip, [".xlsx"] = Zip, [".pptx"] = Zip,
                [".odt"] = Zip, [".ods"] = Zip, [".odp"] = Zip, [".epub"] = Zip, [".jar"] = Zip,
                [".doc"] = Ole, [".xls"] = Ole, [".ppt"] = Ole, [".msg"] = Ole,
                [".7z"] = new[] { (0, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }) },
                [".rar"] = new[] { (0, "Rar!\x1A\x07"u8.ToArray()) },
                [".gz"] = new[] { (0, new byte[] { 0x1F, 0x8B }) },
                [".rtf"] = new[] { (0, "{\\rtf"u8.ToArray()) },
                [".mp3"] = new[] { (0, "ID3"u8.ToArray()), (0, new byte[] { 0xFF, 0xFB }), (0, new byte[] { 0xFF, 0xF3 }) },
                [".flac"] = new[] { (0, "fLaC"u8.ToArray()) },
                [".exe"] = new[] { (0, "MZ"u8.ToArray()) }, [".dll"] = new[] { (0, "MZ"u8.ToArray()) },
            };

        // Extensions ajoutées par les rançongiciels connus (sans « .enc », celle des copies chiffrées de CalreZo).
        private static readonly HashSet<string> RansomExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".locked", ".lock", ".encrypted", ".encrypt", ".crypt", ".crypted", ".crypto", ".cry", ".cryp1", ".crinf",
            ".wncry", ".wnry", ".wcry", ".locky", ".zepto", ".odin", ".thor", ".aesir", ".cerber", ".cerber3",
            ".lockbit", ".ryk", ".ryuk", ".conti", ".phobos", ".dharma", ".wallet", ".arena", ".djvu", ".makop",
            ".hive", ".akira", ".blackcat", ".babyk", ".clop", ".petya", ".sage", ".globe", ".purge", ".xtbl",
            ".ecc", ".ezz", ".exx", ".vvv", ".micro", ".ttt", ".zzz", ".xyz", ".aaa", ".abc", ".kraken", ".pays"
        };

        // Morceaux de noms des messages de rançon déposés dans chaque dossier chiffré.
        private static readonly string[] RansomNoteNames =
        {
            "decrypt", "decipher", "ransom", "how_to_recover", "how_to_restore", "how_to_back_files",
            "recover_files", "restore_files", "restore_my_files", "please_read_me", "_readme"
        };
        private static readonly string[] NoteExtensions = { ".txt", ".html", ".htm", ".hta", ".rtf", ".url" };

        // Seuils : en dessous, une série d'éditions ordinaires ; au-dessus, la marque d'un chiffrement.
        private const int MinFiles = 5;            // fichiers touchés avant qu'un signe compte
        private const int MaxSamples = 40;         // fichiers modifiés dont on lit le début
        private const int SampleBytes = 64 * 1024;
        private const int MinSampleBytes = 1024;   // en dessous, l'entropie ne veut rien dire
        private const double MaxEntropy = 7.5;     // bits par octet : au-delà, contenu chiffré (ou compressé)

        /// <summary>
        /// Contrôle d'avant sauvegarde, commun aux moteurs : compare les sources au dernier catalogue.
        /// Suspect, l'utilisateur est consulté ; s'il accepte, le rapport est joint au résultat et la
        /// sauvegarde continue ; sinon (ou sans question possible) rien n'est copié : l'exception
        /// levée fait échouer la sauvegarde, rapport joint.
        /// </summary>
        internal static async Task CheckBeforeBackupAsync(List<BackupService.SourceFile> files, List<string> unreadableFolders,
            BackupCatalog? previous, Func<SuspicionReport, Task<bool>>? confirm, BackupResult result, CancellationToken ct)
        {
            // Première sauvegarde (ou catalogue illisible) : aucune bonne copie à protéger.
            if (previous == null) return;
            // Racines encore présentes, vérifiées une fois : une racine absente ne fait pas de ses fichiers des suppressions.
            var present = previous.Roots.Where(r => Directory.Exists(r.Value)).Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var before = previous.Files
                .Where(e => !e.Failed && present.Contains(e.Path.Split(Path.DirectorySeparatorChar)[0])
                            && !unreadableFolders.Any(u => e.Path.StartsWith(u + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                .Select(e => new GuardFile(e.Path, previous.OriginalPath(e.Path) ?? "", e.Size, e.Modified)).ToList();
            var now = files.Select(f => new GuardFile(f.Relative, f.Info.FullName, f.Info.Length, f.Info.LastWriteTime)).ToList();

            var report = await Task.Run(() => Analyze(before, now, ct), ct);
            if (!report.IsSuspicious) return;

            Logger.Warning($"[Protection] {result.TaskName} : {string.Join(" ; ", report.Reasons)}");
            result.Suspicion = report;
            if (confirm == null || !await confirm(report))
                throw new InvalidOperationException(Loc.F("Guard_Stopped", report.Summary));
            Logger.Info($"[Protection] {result.TaskName} : activite confirmee comme normale, la sauvegarde continue.");
        }

        /// <summary>Compare deux états des sources et dit si le second ressemble à l'œuvre d'un rançongiciel.</summary>
        private static SuspicionReport Analyze(List<GuardFile> previous, List<GuardFile> current, CancellationToken ct)
        {
            var report = new SuspicionReport { PreviousFiles = previous.Count, CurrentFiles = current.Count };
            var old = previous.GroupBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(current.Select(f => f.RelativePath), StringComparer.OrdinalIgnoreCase);
            var deleted = new HashSet<string>(old.Keys.Where(p => !seen.Contains(p)), StringComparer.OrdinalIgnoreCase);
            var touched = new List<GuardFile>();   // modifiés ou renommés : leur contenu est à examiner
            var extensions = new List<string>();
            var renamed = new List<string>();
            var notes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in current)
            {
                if (old.TryGetValue(file.RelativePath, out var was))
                {
                    if (was.Size == file.Size && BackupTimeline.SameTime(was.Modified, file.Modified)) continue;
                    report.ChangedFiles++;
                    touched.Add(file);
                }
                else
                {
                    // Nouveau : un fichier supprimé dont le nom reçoit une extension de plus (« a.docx.xyz ») a été renommé.
                    var name = Path.GetFileName(file.RelativePath).ToLowerInvariant();
                    if (RansomNoteNames.Any(name.Contains) && NoteExtensions.Contains(Path.GetExtension(name)))
                        notes.Add(Path.GetDirectoryName(file.RelativePath) ?? "");
                    for (var dot = file.RelativePath.LastIndexOf('.'); dot > file.RelativePath.Length - name.Length; dot = file.RelativePath.LastIndexOf('.', dot - 1))
                    {
                        if (!deleted.Remove(file.RelativePath[..dot])) continue;
                        renamed.Add(file.RelativePath);
                        touched.Add(file);
                        break;
                    }
                }
                if (RansomExtensions.Contains(Path.GetExtension(file.RelativePath))) extensions.Add(file.RelativePath);
            }
            report.DeletedFiles = deleted.Count;
            report.RenamedFiles = renamed.Count;
            report.KnownExtensionFiles = extensions.Count;
            report.RansomNoteFolders = notes.Count;

            // Échantillon réparti sur les fichiers touchés : en-tête qui ne correspond plus au type, ou contenu au hasard.
            var unreadable = new List<string>();
            var step = Math.Max(1, touched.Count / MaxSamples);
            for (var i = 0; i < touched.Count && report.SampledFiles < MaxSamples; i += step)
            {
                ct.ThrowIfCancellationRequested();
                if (LooksEncrypted(touched[i].SourcePath) is not bool encrypted) continue;
                report.SampledFiles++;
                if (encrypted) unreadable.Add(touched[i].RelativePath);
            }
            report.UnreadableFiles = unreadable.Count;

            if (unreadable.Count >= MinFiles && unreadable.Count * 2 >= report.SampledFiles)
                report.Reasons.Add(Loc.F("Guard_ReasonUnreadable", unreadable.Count, report.SampledFiles));
            if (extensions.Count >= MinFiles)
                report.Reasons.Add(Loc.F("Guard_ReasonExtensions", extensions.Count, string.Join(", ",
                    extensions.Select(Path.GetExtension).Distinct(StringComparer.OrdinalIgnoreCase).Take(3))));
            if (notes.Count > 0)
                report.Reasons.Add(Loc.F("Guard_ReasonRansomNotes", notes.Count));
            if (renamed.Count >= MinFiles && renamed.Count * 4 >= previous.Count)
                report.Reasons.Add(Loc.F("Guard_ReasonRenamed", renamed.Count));
            report.IsSuspicious = report.Reasons.Count > 0;
            if (!report.IsSuspicious) return report;

            report.Reasons.Add(Loc.F("Guard_ReasonChanges", report.ChangedFiles, report.DeletedFiles, report.PreviousFiles));
            report.Examples.AddRange(unreadable.Concat(extensions).Concat(renamed).Distinct(StringComparer.OrdinalIgnoreCase).Take(10));
            return report;
        }

        /// <summary>
        /// Contenu chiffré ? D'après l'en-tête pour les types connus, sinon d'après l'entropie du début
        /// du fichier ; null si on ne peut pas le dire (fichier trop court ou illisible).
        /// </summary>
        private static bool? LooksEncrypted(string path)
        {
            if (CheckHeader(path) is bool matches) return !matches;
            var buffer = new byte[SampleBytes];
            int read;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            if (read < MinSampleBytes) return null;

            var counts = new int[256];
            foreach (var b in buffer.AsSpan(0, read)) counts[b]++;
            var entropy = counts.Where(c => c > 0).Sum(c => -(double)c / read * Math.Log2((double)c / read));
            return entropy >= MaxEntropy;
        }

        /// <summary>
        /// VRAI si l'en-tête du fichier correspond à son extension, FAUX s'il ne
        /// correspond plus (fichier chiffré ou abîmé), null si on ne peut pas le
        /// dire (type inconnu, fichier vide ou illisible).
        /// </summary>
        public static bool? CheckHeader(string path)
        {
            if (!Signatures.TryGetValue(Path.GetExtension(path), out var signatures)) return null;
            var head = new byte[16];
            int read;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            if (read == 0) return null;
            return signatures.Any(s => read >= s.Offset + s.Magic.Length
                                       && head.AsSpan(s.Offset, s.Magic.Length).SequenceEqual(s.Magic));
        }
    }
}
