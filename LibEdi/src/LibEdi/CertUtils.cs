/*
 * Holds one string helper: a key identifier of exactly 64 characters is cut to its first 63, and
 * null or any other length comes back unchanged.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using MELVILIA.Document.Script;
using MELVILIA.DocEngine;
using MELVILIA.Document.Data;

namespace LibEdi {
    internal static class CertUtils {
        public static String TrimPublicKeyId(String key) {
            if (key == null) {
                return null;
            }
            // Only length 64 is cut, so an id of 63 or 65 characters is returned as it is.
            if (key.Length == 64) {
                return key.Substring(0, 63);
            }
            return key;
        }
    }
}
