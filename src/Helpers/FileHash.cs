/*
 * Produces SHA-256 fingerprints as uppercase hex in two ways that yield the same string for the
 * same bytes: ComputeAsync reads a whole stream, while HashSinkStream is a write-only stream that
 * hashes whatever is written into it and discards the data. EncryptionHelper.DecryptToHashAsync
 * relies on the sink to fingerprint decrypted content without storing it.
 */
using System.Security.Cryptography;

namespace CalreZo.Helpers
{
    /// <summary>Empreinte SHA-256 (hexadécimal) du contenu d'un fichier, celle des catalogues.</summary>
    public static class FileHash
    {
        public static async Task<string> ComputeAsync(Stream stream, CancellationToken ct) =>
            Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>Flux qui ne garde rien : il calcule l'empreinte de ce qu'on y écrit.</summary>
    public sealed class HashSinkStream : Stream
    {
        /// <summary>
        /// One hash for the instance's lifetime; Finish resets it, so a second Finish covers only
        /// bytes written after the first.
        /// </summary>
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        /// <summary>L'empreinte de tout ce qui a été écrit (même forme que <see cref="FileHash"/>).</summary>
        public string Finish() => Convert.ToHexString(_hash.GetHashAndReset());

        public override void Write(byte[] buffer, int offset, int count) => _hash.AppendData(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => _hash.AppendData(buffer);
        /// <summary>
        /// Hashing completes synchronously, so an already-completed task is returned.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            _hash.AppendData(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Releases the hash only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
