/*
 * Creates human-typable recovery keys, uses them to encrypt a task's backup password into a JSON
 * recovery file, and copies that file to backup destinations. CreateAsync generates a key and
 * calls Wrap, which derives keys from the normalized recovery key and a random salt, encrypts the
 * password with AES and adds an HMAC. The result is stored as a private copy under local app data,
 * and the task's per-destination deposit markers are cleared. DepositLocalAsync and
 * DepositRemoteAsync later copy that private file and record a marker, so repeat deposits are
 * skipped. Read, FindFile and Unwrap run the reverse path, checking format, fingerprint and MAC
 * before decrypting.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalreZo.Helpers;
using CalreZo.Models;
using Newtonsoft.Json;

namespace CalreZo.Services;

public static class RecoveryKeyService
{
    public const string FormatV1 = "NEXKEY01";
    public const string FileName = "CalreZo-Recuperation.nexkey";

    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int Groups = 6, GroupSize = 4;
    private const int SaltSize = 16, IvSize = 16;

    public static string Generate()
    {
        // Each character is drawn uniformly with the cryptographic generator, then split into six
        // dash-joined groups of the form XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
        var chars = new char[Groups * GroupSize];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return string.Join("-", Enumerable.Range(0, Groups)
            .Select(g => new string(chars, g * GroupSize, GroupSize)));
    }

    public static string Normalize(string typed)
    {
        // Null or blank input gives an empty string, which every later length check rejects.
        if (string.IsNullOrWhiteSpace(typed)) return "";
        var sb = new System.Text.StringBuilder();
        // Characters outside the alphabet are dropped, not mapped, so " abcd-efgh " becomes
        // "ABCDEFGH", and a typed O or 1 simply vanishes.
        foreach (var c in typed.ToUpperInvariant())
            if (Alphabet.Contains(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Only the count of usable characters is checked, so extra separators or stray symbols around
    /// 24 valid characters still pass.
    /// </summary>
    public static bool LooksValid(string typed) => Normalize(typed).Length == Groups * GroupSize;

    // Un "mot de passe de sauvegarde" se saisit aussi ici : on doit savoir le distinguer.
    public static bool LooksLikeKey(string typed)
    {
        // A password can also normalize to 24 characters, so the raw shape decides: "abcd efgh
        // jklm npqr stuv wxyz" has five separators and counts as a key, while a 30-character
        // password with no separators fails both tests.
        if (!LooksValid(typed)) return false;
        var t = typed.Trim();
        // Une cle fait exactement 24 caracteres, ou est separee en groupes par des tirets/espaces.
        return t.Count(c => c == ' ' || c == '-') >= Groups - 1 || t.Length == Groups * GroupSize;
    }

    public static string Format(string typed)
    {
        var clean = Normalize(typed);
        // Groups are rebuilt from the normalized text and the last group may be short: 10
        // characters give three groups, "ABCD-EFGH-JK". Empty input gives zero groups and an empty
        // string.
        return string.Join("-", Enumerable.Range(0, (clean.Length + GroupSize - 1) / GroupSize)
            .Select(g => clean.Substring(g * GroupSize, Math.Min(GroupSize, clean.Length - g * GroupSize))));
    }

    /// <summary>
    /// The hash covers a fixed prefix plus the normalized key, so differently spaced spellings of
    /// one key match. Only the first 16 uppercase hex characters (64 bits) are kept.
    /// </summary>
    public static string Fingerprint(string recoveryKey) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "CalreZo-Recovery\0" + Normalize(recoveryKey)))).Substring(0, 16);

    public static RecoveryKeyFile Wrap(string taskName, string password, string recoveryKey)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException(Loc.T("Recovery_NoPassword"), nameof(password));
        if (!LooksValid(recoveryKey)) throw new ArgumentException(Loc.T("Recovery_InvalidKey"), nameof(recoveryKey));

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        // The derived object supplies separate encryption and MAC keys, both tied to this file's
        // random salt.
        var derived = EncryptionHelper.DeriveKey(Normalize(recoveryKey), salt);

        using var aes = Aes.Create();
        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        aes.Key = derived.EncryptionKey; aes.IV = iv;
        var data = aes.CreateEncryptor().TransformFinalBlock(
            System.Text.Encoding.UTF8.GetBytes(password), 0, System.Text.Encoding.UTF8.GetByteCount(password));

        // Binary fields are stored as Base64. The MAC is computed over the ciphertext, not the
        // plaintext.
        return new RecoveryKeyFile
        {
            TaskName = taskName,
            Created = DateTime.Now,
            Fingerprint = Fingerprint(recoveryKey),
            Salt = Convert.ToBase64String(salt),
            Iv = Convert.ToBase64String(iv),
            Data = Convert.ToBase64String(data),
            Mac = Convert.ToBase64String(ComputeMac(derived.MacKey, salt, iv, data)),
        };
    }

    public static string Unwrap(RecoveryKeyFile file, string recoveryKey)
    {
        // Every failure returns null rather than throwing, so callers only test for null.
        if (file is null || !LooksValid(recoveryKey)) return null;
        if (file.Format != FormatV1) return null;
        // An empty fingerprint skips this check, but a present, mismatching one rejects the key
        // before any key derivation.
        if (!string.IsNullOrEmpty(file.Fingerprint)
            && !string.Equals(file.Fingerprint, Fingerprint(recoveryKey), StringComparison.OrdinalIgnoreCase)) return null;

        // Bad Base64, missing fields and padding errors all land in the catch below and are
        // logged.
        try
        {
            var salt = Convert.FromBase64String(file.Salt);
            var iv = Convert.FromBase64String(file.Iv);
            var data = Convert.FromBase64String(file.Data);
            var mac = Convert.FromBase64String(file.Mac);
            var derived = EncryptionHelper.DeriveKey(Normalize(recoveryKey), salt);

            // The MAC is compared in constant time and checked before decryption, so altered data
            // or a wrong key never reaches the decryptor.
            if (!CryptographicOperations.FixedTimeEquals(mac, ComputeMac(derived.MacKey, salt, iv, data)))
                return null;

            using var aes = Aes.Create();
            aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            aes.Key = derived.EncryptionKey; aes.IV = iv;
            var plain = aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            Logger.Warning("[Recuperation] Fichier illisible : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Wrap and Unwrap both depend on this exact input order: format tag, salt, IV, then
    /// ciphertext. FormatV1.Length equals its byte count because the tag is ASCII.
    /// </summary>
    private static byte[] ComputeMac(byte[] macKey, byte[] salt, byte[] iv, byte[] data)
    {
        using var hmac = new HMACSHA256(macKey);
        hmac.TransformBlock(System.Text.Encoding.ASCII.GetBytes(FormatV1), 0, FormatV1.Length, null, 0);
        hmac.TransformBlock(salt, 0, salt.Length, null, 0);
        hmac.TransformBlock(iv, 0, iv.Length, null, 0);
        hmac.TransformFinalBlock(data, 0, data.Length);
        return hmac.Hash;
    }

    /// <summary>Copie locale privee (appdata) : filet de securite si le dossier de sauvegarde est en panne.</summary>
    public static string StashPath(string taskId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalreZo", "recuperation", taskId + ".nexkey");

    /// <summary>Cree une cle de recuperation pour la tache : fichier + copie privee, hors sauvegarde.</summary>
    public static async Task<string> CreateAsync(BackupTask task, string password)
    {
        var recoveryKey = Generate();
        var json = JsonConvert.SerializeObject(Wrap(task.Name, password, recoveryKey), Formatting.Indented);

        // The private copy is written before the task fields change, so a failed write leaves the
        // task with its previous fingerprint.
        var stash = StashPath(task.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(stash));
        await SafeFile.WriteAllTextAtomicAsync(stash, json);

        task.RecoveryKeyFingerprint = Fingerprint(recoveryKey);
        task.RecoveryKeyCreated = DateTime.Now;
        // Tout renouvellement remplace le fichier : les destinations doivent etre complementees a nouveau.
        task.EnsureDestinations();
        // Clearing every marker makes both deposit methods copy the new file on their next run.
        foreach (var d in task.Destinations) d.RecoveryKeyDeposited = null;

        Logger.Info("[Recuperation] Nouvelle cle de recuperation pour '" + task.Name + "'.");
        return recoveryKey; // affichee UNE fois, jamais stockee en clair
    }

    /// <summary>True si la tache chiffre sans cle de recuperation, ou si la copie privee manque.</summary>
    public static bool NeedsKey(BackupTask task)
        => task.EncryptionEnabled && !string.IsNullOrEmpty(task.EncryptionPassword)
           && (string.IsNullOrEmpty(task.RecoveryKeyFingerprint) || !File.Exists(StashPath(task.Id)));

    /// <summary>Depose le fichier dans un dossier local (disque USB ou de copie). Sans erreur si inaccessible.</summary>
    public static async Task DepositLocalAsync(BackupTask task, BackupDestination destination, string folder)
    {
        // The marker binds the current fingerprint to this folder. The copy is skipped only if the
        // marker matches and the file is still there.
        if (!HasKeyToDeposit(task)) return;
        var marker = Marker(task, folder);
        if (destination.RecoveryKeyDeposited == marker && File.Exists(Path.Combine(folder, FileName)))
            return; // deja depose pour cette cle, ce dossier

        try
        {
            // On any failure the marker stays unchanged, so the next call tries again.
            Directory.CreateDirectory(folder);
            var json = await File.ReadAllTextAsync(StashPath(task.Id));
            await SafeFile.WriteAllTextAtomicAsync(Path.Combine(folder, FileName), json);
            destination.RecoveryKeyDeposited = marker;
            Logger.Info("[Recuperation] Fichier depose dans " + folder + ".");
        }
        catch (Exception ex)
        {
            Logger.Warning("[Recuperation] Fichier non depose dans " + folder + " : " + ex.Message);
        }
    }

    /// <summary>Depose le fichier a cote des archives sur un stockage distant.</summary>
    public static async Task DepositRemoteAsync(BackupTask task, BackupDestination destination,
        IBackupStorage storage, CancellationToken cancellationToken)
    {
        if (!HasKeyToDeposit(task)) return;
        // For remote storage, the storage description plays the role of the folder in the marker.
        var marker = Marker(task, storage.Description);
        try
        {
            // The existence check sits inside the try, so a failing remote query is logged like a
            // failed upload.
            if (destination.RecoveryKeyDeposited == marker && await storage.FileExistsAsync(FileName, cancellationToken))
                return;
            // The private copy is passed as a stream factory and opened by the upload call.
            await storage.UploadAsync(() => File.OpenRead(StashPath(task.Id)), FileName, cancellationToken);
            destination.RecoveryKeyDeposited = marker;
            Logger.Info($"[Recuperation] Fichier envoye sur '{storage.Description}' pour '{task.Name}'.");
        }
        catch (Exception ex)
        {
            Logger.Warning("[Recuperation] Fichier non envoye sur le serveur : " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike NeedsKey, this does not require a stored password, only a fingerprint and the private
    /// copy.
    /// </summary>
    private static bool HasKeyToDeposit(BackupTask task)
        => task.EncryptionEnabled && !string.IsNullOrEmpty(task.RecoveryKeyFingerprint)
           && File.Exists(StashPath(task.Id));

    /// <summary>
    /// For example, "0123456789ABCDEF @ D:\Backups".
    /// </summary>
    private static string Marker(BackupTask task, string where) => task.RecoveryKeyFingerprint + " @ " + where;

    /// <summary>Lit un fichier de recuperation ; null s'il est absent ou illisible.</summary>
    public static RecoveryKeyFile Read(string path)
    {
        try
        {
            // A missing file returns null without logging. Malformed JSON is caught and logged
            // below.
            return File.Exists(path) ? JsonConvert.DeserializeObject<RecoveryKeyFile>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex)
        {
            Logger.Warning("[Recuperation] Fichier " + path + " illisible : " + ex.Message);
            return null;
        }
    }

    /// <summary>Cherche le fichier a cote d'un emplacement donne, dans quatre dossiers au plus en remontant.</summary>
    public static string FindFile(string backupPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(backupPath)) return null;
            // A directory is searched from itself, and a file path from its parent.
            var folder = Directory.Exists(backupPath) ? backupPath : Path.GetDirectoryName(backupPath);
            // At most four folders are tried, for example D:\B\Task\Week, then D:\B\Task, D:\B and
            // D:\. The loop stops early at the root, where the parent is null.
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(folder); i++, folder = Path.GetDirectoryName(folder))
            {
                var candidate = Path.Combine(folder, FileName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch (Exception ex) { Logger.Debug("[Recuperation] Recherche impossible : " + ex.Message); }
        return null;
    }

    /// <summary>Texte imprimable : a ranger hors ligne, pas dans la sauvegarde.</summary>
    public static string Sheet(string taskName, string recoveryKey)
    {
        // The underline matches the title length, and the key is shown through Format, so it is
        // grouped however it was typed.
        var title = Loc.T("Recovery_SheetTitle");
        return string.Join(Environment.NewLine,
            title,
            new string('=', title.Length),
            "",
            Loc.F("Recovery_SheetTask", taskName),
            Loc.F("Recovery_SheetDate", DateTime.Now.ToString("f")),
            "",
            "    " + Format(recoveryKey),
            "",
            Loc.T("Recovery_SheetHow"),
            "",
            Loc.T("Recovery_SheetWarning"));
    }
}
