/*
 * Turns an object graph into a Base64 string with BinaryFormatter and back; Read casts the result
 * to T, so text holding another type throws InvalidCastException, and text that is not Base64
 * throws FormatException.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MELVILIA.Document.Serialize
{
    /// <summary>Documents written as text: their binary serialization in Base64.</summary>
    public static class BinaryText
    {
        public static string Write(object value)
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, value);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static T Read<T>(string text) where T : class
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(text)))
                return (T)new BinaryFormatter().Deserialize(ms);
        }
    }
}
