/*
 * Turns backup files into a self-describing encrypted format and back. EncryptAsync writes magic,
 * salt, key check and IV, then streams AES-CBC ciphertext through MacStream so the HMAC sees
 * exactly the bytes written to disk, and appends the 32-byte tag. On the way back, ReadHeaderAsync
 * checks the magic and key check, then DecryptAsync verifies the tag in a first pass and decrypts
 * in a second. Derived keys are shared across calls and threads through the static _keys cache, so
 * PBKDF2 runs once per password and salt.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using CalreZo.Services;

namespace CalreZo.Helpers
{
    /// <summary>
    /// Chiffrement des fichiers de sauvegarde : AES-256-CBC puis HMAC-SHA256 (chiffrer puis signer),
    /// clés tirées du mot de passe par PBKDF2 avec un sel gardé dans l'en-tête du fichier.
    /// <code>NEXENC01 | sel (16) | contrôle de clé (16) | IV (16) | données chiffrées | HMAC (32)</code>
    /// Le contrôle de clé distingue un mauvais mot de passe d'un fichier abîmé.
    /// </summary>
    public static class EncryptionHelper
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("NEXENC01");
        private const int SaltSize = 16, CheckSize = 16, IvSize = 16, MacSize = 32;
        /// <summary>
        /// 8 is the length of Magic, so the header is 56 bytes; with the tag, ReadHeaderAsync
        /// refuses any file shorter than 88 bytes.
        /// </summary>
        private const int HeaderSize = 8 + SaltSize + CheckSize + IvSize;
        /// <summary>
        /// The count is not stored in the header, so changing it derives different keys for
        /// existing files, which would then fail the key check as a wrong password.
        /// </summary>
        private const int Iterations = 200_000;

        // Une sauvegarde chiffre tous ses fichiers avec le même sel : la dérivation (lente) n'est faite qu'une fois.
        private static readonly ConcurrentDictionary<string, DerivedKey> _keys = new();

        /// <summary>
        /// The same password and salt return the same cached DerivedKey; the cache key joins base64
        /// SHA-256 of the password with base64 of the salt. Under a race GetOrAdd may run the
        /// derivation twice but keeps one result.
        /// </summary>
        public static DerivedKey DeriveKey(string password, byte[] salt)
        {
            var cacheKey = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password))) + Convert.ToBase64String(salt);
            return _keys.GetOrAdd(cacheKey, _ =>
            {
                // 64 bytes from PBKDF2-SHA256 are split into two independent 32-byte halves handed
                // to DerivedKey.
                var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 64);
                return new DerivedKey(salt, bytes[..32], bytes[32..]);
            });
        }

        public static async Task EncryptFileAsync(string source, string destination, DerivedKey key, CancellationToken ct)
        {
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            await EncryptAsync(input, output, key, ct);
        }

        /// <summary>Chiffre un flux vers un fichier ; rend l'empreinte (celle de <see cref="FileHash"/>) du contenu en clair, lu une seule fois.</summary>
        public static async Task<string> EncryptAndHashAsync(Stream input, string destination, DerivedKey key, CancellationToken ct)
        {
            // The input is read through a CryptoStream carrying the SHA-256 transform, so each
            // plaintext byte is hashed as EncryptAsync pulls it; the hash is final only after that
            // stream is disposed, hence the scoped using before sha.Hash is read.
            using var sha = SHA256.Create();
            await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            await using (var hashing = new CryptoStream(input, sha, CryptoStreamMode.Read, leaveOpen: true))
                await EncryptAsync(hashing, output, key, ct);
            return Convert.ToHexString(sha.Hash!);
        }

        private static async Task EncryptAsync(Stream input, Stream output, DerivedKey key, CancellationToken ct)
        {
            // Files of one backup share salt and keys, so the fresh random IV is what keeps
            // identical plaintexts from giving identical ciphertexts.
            var iv = RandomNumberGenerator.GetBytes(IvSize);
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key.MacKey);
            // The header goes into the HMAC as well as the file, so altering the salt, key check
            // or IV also breaks the tag.
            var header = Magic.Concat(key.Salt).Concat(KeyCheck(key)).Concat(iv).ToArray();
            hmac.AppendData(header);
            await output.WriteAsync(header, ct);

            using var aes = NewAes(key, iv);
            using var encryptor = aes.CreateEncryptor();
            // CryptoStream encrypts into MacStream, which hashes and forwards to output; leaveOpen
            // keeps output open for the tag.
            var signing = new MacStream(output, hmac);
            await using (var crypto = new CryptoStream(signing, encryptor, CryptoStreamMode.Write, leaveOpen: true))
            {
                await input.CopyToAsync(crypto, 81920, ct);
            }
            // Disposing the CryptoStream above writes the final padded block; only then does the
            // HMAC cover all ciphertext, so the tag must be taken after that block closes.
            await output.WriteAsync(hmac.GetHashAndReset(), ct);
        }

        /// <summary>Déchiffre vers un fichier, écrit d'abord à côté : un fichier abîmé ne remplace rien.</summary>
        /// <exception cref="CryptographicException">Mot de passe faux (InvalidBackupPasswordException) ou fichier abîmé.</exception>
        public static async Task DecryptFileAsync(string source, string destination, string password, CancellationToken ct)
        {
            // Plaintext goes beside the destination; the stream is closed before the overwriting
            // move, and finally removes the temporary file after any failure or cancellation.
            var temp = destination + ".dechiffrement";
            try
            {
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    await DecryptAsync(source, password, output, ct);
                File.Move(temp, destination, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static async Task<byte[]> DecryptToBytesAsync(string source, string password, CancellationToken ct)
        {
            using var output = new MemoryStream();
            await DecryptAsync(source, password, output, ct);
            return output.ToArray();
        }

        /// <summary>Empreinte (celle de <see cref="FileHash"/>) du contenu en clair, sans rien écrire.</summary>
        public static async Task<string> DecryptToHashAsync(string source, string password, CancellationToken ct)
        {
            // The sink only hashes the plaintext, giving the same uppercase hex as FileHash for
            // comparison with catalog entries.
            await using var sink = new HashSinkStream();
            await DecryptAsync(source, password, sink, ct);
            return sink.Finish();
        }

        /// <summary>Le mot de passe ouvre-t-il ce fichier ? Seul l'en-tête est lu.</summary>
        public static async Task<bool> VerifyPasswordAsync(string file, string password)
        {
            // A wrong password gives false, but a truncated file or wrong magic still throws
            // CryptographicException from ReadHeaderAsync.
            await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var (key, _) = await ReadHeaderAsync(input, password, CancellationToken.None, throwOnWrongKey: false);
            return key != null;
        }

        /// <summary>
        /// Nothing reaches output unless the tag matches: the first pass only hashes, the second
        /// seeks back and decrypts.
        /// </summary>
        private static async Task DecryptAsync(string source, string password, Stream output, CancellationToken ct)
        {
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var (key, header) = await ReadHeaderAsync(input, password, ct, throwOnWrongKey: true);
            // Ciphertext is what lies between header and tag: a 1,000-byte file gives 1000 - 56 -
            // 32 = 912 bytes.
            var cipherLength = input.Length - HeaderSize - MacSize;
            if (cipherLength < 0) throw Damaged();

            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key!.MacKey);
            hmac.AppendData(header);
            using var aes = NewAes(key, header[^IvSize..]);
            using var decryptor = aes.CreateDecryptor();
            var buffer = new byte[81920];
            for (long left = cipherLength; left > 0;)
            {
                // Reads are capped at the bytes left so the tag is never hashed; a zero read means
                // the file ended early.
                var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
                if (read == 0) throw Damaged();
                left -= read;
                hmac.AppendData(buffer, 0, read);
            }
            var expected = new byte[MacSize];
            await input.ReadExactlyAsync(expected, ct);
            // Constant-time comparison of stored and computed tags; any mismatch is reported as a
            // damaged file.
            if (!CryptographicOperations.FixedTimeEquals(expected, hmac.GetHashAndReset()))
                throw Damaged();

            // Signature bonne : seconde lecture pour déchiffrer.
            input.Position = HeaderSize;
            // SubStream stops the decryptor at the tag; a bad final padding surfaces as
            // CryptographicException from CryptoStream.
            await using var crypto = new CryptoStream(new SubStream(input, cipherLength), decryptor, CryptoStreamMode.Read);
            await crypto.CopyToAsync(output, 81920, ct);
        }

        /// <summary>
        /// Length, then magic, then key derivation, so a truncated or foreign file fails before the
        /// slow PBKDF2. Salt sits at bytes 8-23, key check at 24-39.
        /// </summary>
        private static async Task<(DerivedKey? Key, byte[] Header)> ReadHeaderAsync(Stream input, string password, CancellationToken ct, bool throwOnWrongKey)
        {
            var header = new byte[HeaderSize];
            if (input.Length < HeaderSize + MacSize) throw Damaged();
            await input.ReadExactlyAsync(header, ct);
            if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw Damaged();

            var key = DeriveKey(password ?? "", header[8..(8 + SaltSize)]);
            if (!CryptographicOperations.FixedTimeEquals(KeyCheck(key), header.AsSpan(8 + SaltSize, CheckSize)))
            {
                if (throwOnWrongKey) throw new InvalidBackupPasswordException(Loc.T("Restore_PasswordInvalid"));
                return (null, header);
            }
            return (key, header);
        }

        /// <summary>
        /// First 16 bytes of HMAC-SHA256 under the MAC key over a fixed label; stored in the
        /// header, it flags a wrong password before any ciphertext is read, while a matching check
        /// with a bad tag means damage.
        /// </summary>
        private static byte[] KeyCheck(DerivedKey key) =>
            HMACSHA256.HashData(key.MacKey, Encoding.ASCII.GetBytes("NEXENC01-controle"))[..CheckSize];

        /// <summary>
        /// CBC with PKCS7 padding; the caller owns and disposes the returned Aes.
        /// </summary>
        private static Aes NewAes(DerivedKey key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key.EncryptionKey;
            aes.IV = iv;
            return aes;
        }

        private static CryptographicException Damaged() => new(Loc.T("Crypto_FileDamaged"));

        /// <summary>Passe les octets chiffrés au HMAC en les écrivant.</summary>
        private sealed class MacStream(Stream inner, IncrementalHash hmac) : Stream
        {
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            /// <summary>
            /// The HMAC is fed before forwarding, in write order, so it covers exactly the bytes
            /// that reach the file.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                hmac.AppendData(buffer, offset, count);
                inner.Write(buffer, offset, count);
            }
            public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
            {
                hmac.AppendData(buffer.Span);
                await inner.WriteAsync(buffer, ct);
            }
        }

        /// <summary>Les <paramref name="length"/> octets suivants d'un flux (sans la signature finale).</summary>
        private sealed class SubStream(Stream inner, long length) : Stream
        {
            /// <summary>
            /// Bytes still allowed; reads are clamped to it and return 0 once it hits zero, ending
            /// the decryptor's input before the tag.
            /// </summary>
            private long _left = length;
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => length;
            public override long Position { get => length - _left; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = inner.Read(buffer, offset, (int)Math.Min(count, _left));
                _left -= read;
                return read;
            }
            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            {
                var read = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _left)], ct);
                _left -= read;
                return read;
            }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
