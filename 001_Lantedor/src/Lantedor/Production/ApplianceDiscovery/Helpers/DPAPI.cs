/*
 * Encrypts data with the Windows Data Protection API through the framework's ProtectedData, under
 * the current user's key or the machine's key.
 */
using System.Security.Cryptography;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public class DPAPI
    {
        public enum KeyType
        {
            UserKey,
            MachineKey
        }

        /// <summary>
        /// The description is not stored: ProtectedData takes none.
        /// </summary>
        public static byte[] Encrypt(KeyType keyType, byte[] plainTextBytes, byte[] entropyBytes, string description)
        {
            var scope = keyType == KeyType.MachineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            return ProtectedData.Protect(plainTextBytes, entropyBytes, scope);
        }
    }
}
