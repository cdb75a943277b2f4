/*
 * Defines the JSON shape of an e-TTN document record exchanged with the central service, plus two
 * Newtonsoft converters that write decimals and dates as culture-independent strings.
 * ETtnCbdSendDocReq is the root: a status, a payload describing transports, actors, places,
 * driver, internal number and date, and a descriptor of the signed file. The same root type
 * serializes the outgoing request and deserializes the receipt JSON returned by the service.
 * Tonnage passes through EttnJsonDecimalCnv and Date through EttnJsonDateCnv, so both travel as
 * JSON strings rather than numbers or full timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace LibEdi.Service.Models.ETtn
{
    public class ETtnCbdSendDocReq
    {
        /// <summary>
        /// Left out of the JSON when null; CreateSendDocReq clears it for the sender stage, so the
        /// first submission carries no "id" key, while later stages and cancels send the existing
        /// id.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Filled by CreateSendDocReq with "canceled", "originatorSigned", "transporterSigned",
        /// "recipientSigned" or an empty string; unlike Id, a null status is still written as null.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("payload")]
        public ETtnCbdSendDocPayloadReq Payload { get; set; }

        [JsonProperty("document")]
        public ETtnCbdSendDocDocReq Doc { get; set; }
    }

    public class ETtnCbdSendDocPayloadReq
    {
        [JsonProperty("transports")]
        public List<ETtnCbdSendDocTransportsReq> Transports { get; set; }

        [JsonProperty("subtype")]
        public string Subtype { get; set; }

        [JsonProperty("actors")]
        public List<ETtnCbdSendDocActorReq> Actors { get; set; }

        [JsonProperty("places")]
        public List<ETtnCbdSendDocPlaceReq> Places { get; set; }

        [JsonProperty("driver")]
        public string Driver { get; set; }

        [JsonProperty("internalId")]
        public string InternalId { get; set; }

        /// <summary>
        /// Only the date part survives: written as yyyy-MM-dd and read back at midnight.
        /// </summary>
        [JsonConverter(typeof(EttnJsonDateCnv))]
        [JsonProperty("date")]
        public DateTime? Date { get; set; }
    }

    public class ETtnCbdSendDocTransportsReq
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("tn")]
        public string Tn { get; set; }

        /// <summary>
        /// Written as an invariant-culture string, so a tonnage of 12500.0m goes out as "12500.0"
        /// rather than as a JSON number.
        /// </summary>
        [JsonConverter(typeof(EttnJsonDecimalCnv))]
        [JsonProperty("tonnage")]
        public decimal? Tonnage { get; set; }
    }

    public class ETtnCbdSendDocActorReq
    {
        /// <summary>
        /// The property spelling differs from the JSON key; the key "edrpou" is what appears on the
        /// wire.
        /// </summary>
        [JsonProperty("edrpou")]
        public string Erdpou { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
    }

    public class ETtnCbdSendDocPlaceReq
    {
        [JsonProperty("koatuu")]
        public string Koatuu { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
    }

    public class ETtnCbdSendDocDocReq
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("mimeType")]
        public string MimeType { get; set; }

        /// <summary>
        /// Byte length of the signed document; Signature holds the Base64 of its lowercase hex
        /// SHA-256 text, both set by CreateSendDocReq.
        /// </summary>
        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Round-trips decimal and decimal? as invariant-culture strings for the properties it is
    /// attached to.
    /// </summary>
    public class EttnJsonDecimalCnv : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal) || objectType == typeof(decimal?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Goes through text so both string and numeric tokens are accepted;
            // NumberStyles.Number with the invariant culture reads "1,250.5" as 1250.5.
            var s = reader.Value?.ToString();
            // Read in the invariant culture, as written.
            if (!string.IsNullOrEmpty(s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            {
                return d;
            }

            // Empty or unparsable input becomes 0 for a plain decimal and null for a nullable one,
            // so "abc" in tonnage yields null rather than an exception.
            if (objectType == typeof(decimal))
            {
                return 0m;
            }

            return null; // Если тип nullable и строка пустая или некорректная
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value?.GetType() == typeof(decimal))
            {
                decimal d = (decimal)value;
                writer.WriteValue(d.ToString(CultureInfo.InvariantCulture));
            }
            else if (value?.GetType() == typeof(decimal?))
            {
                decimal? d = (decimal?)value;
                if (d.HasValue)
                {
                    writer.WriteValue(d.Value.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteNull();
                }
            }
        }
    }

    /// <summary>
    /// Round-trips DateTime and DateTime? as yyyy-MM-dd strings, discarding any time of day.
    /// </summary>
    public class EttnJsonDateCnv : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Получаем значение из JsonReader
            string s = reader.Value is DateTime dt ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : reader.Value?.ToString();

            // Only the exact yyyy-MM-dd layout parses; a string with a time part or a different
            // separator falls through to the defaults below.
            if (!string.IsNullOrEmpty(s) && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                return d;
            }

            // Если не удалось распарсить, возвращаем null для nullable типа или MinValue для обычного DateTime
            if (objectType == typeof(DateTime))
            {
                return DateTime.MinValue; // Значение по умолчанию для не-nullable DateTime
            }
            return null; // Если nullable
        }

        /// <summary>
        /// A DateTime is written with its time of day dropped, and a DateTime? without a value is
        /// written as JSON null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Проверяем, что значение имеет тип DateTime или DateTime?
            if (value?.GetType() == typeof(DateTime))
            {
                DateTime d = (DateTime)value;
                writer.WriteValue(d.ToString("yyyy-MM-dd"));  // Используем формат "yyyy-MM-dd"
            }
            else if (value?.GetType() == typeof(DateTime?))
            {
                DateTime? d = (DateTime?)value;
                if (d.HasValue)
                {
                    writer.WriteValue(d.Value.ToString("yyyy-MM-dd"));  // Используем формат "yyyy-MM-dd"
                }
                else
                {
                    writer.WriteNull();  // Если DateTime? = null, записываем null в JSON
                }
            }
            else if (value?.GetType() == typeof(decimal))
            {
                DateTime data = (DateTime)value;
                writer.WriteValue(data.ToString("yyyy-MM-dd"));
            }
        }
    }
}
