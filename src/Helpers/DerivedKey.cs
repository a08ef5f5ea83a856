/*
 * Holds a password-derived key set: a public salt with encryption and MAC keys visible only inside
 * the assembly, plus a wrong-backup-password exception that any catch of CryptographicException
 * also receives.
 */
using System.Security.Cryptography;

namespace CalreZo.Helpers
{
    public class InvalidBackupPasswordException : CryptographicException
    {
        public InvalidBackupPasswordException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Passphrase-based key derived from a user password.
    /// </summary>
    public sealed class DerivedKey
    {
        public byte[] Salt { get; }
        internal byte[] EncryptionKey { get; }
        internal byte[] MacKey { get; }

        internal DerivedKey(byte[] salt, byte[] encryptionKey, byte[] macKey)
        {
            Salt = salt;
            EncryptionKey = encryptionKey;
            MacKey = macKey;
        }
    }
}
