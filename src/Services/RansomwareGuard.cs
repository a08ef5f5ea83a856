using System.Text;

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
