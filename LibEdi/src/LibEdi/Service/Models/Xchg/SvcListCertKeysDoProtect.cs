/*
 * Converts a certificate-key list to DPAPI-protected bytes in machine scope and back again, using
 * BinaryFormatter for serialization.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public static class SvcListCertKeysDoProtect
    {
        public static byte[] StoreToByteArray(SvcStoreCertKeysListReq req)
        {
            if (req == null) return null;
            // Sort runs on the caller's object in place, before serialization, so the stored bytes
            // follow its sorted order.
            req.Sort();
            var bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, req);
                // LocalMachine scope ties the bytes to this machine: another machine cannot
                // unprotect them.
                return ProtectedData.Protect(ms.ToArray(), null, DataProtectionScope.LocalMachine);
            }
        }

        public static SvcStoreCertKeysListReq RestoreFromByteArray(byte[] data)
        {
            if (data == null) return null;
            // Null input returns null; data protected on another machine, or corrupted, makes
            // Unprotect throw a CryptographicException.
            var dec = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
            var bf = new BinaryFormatter();
            using (var ms = new MemoryStream(dec))
            {
                return (SvcStoreCertKeysListReq) bf.Deserialize(ms);
            }
        }
    }
}
