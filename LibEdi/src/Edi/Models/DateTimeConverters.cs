/*
 * Converts DateTime and DateTime? JSON values to and from fixed text formats. Reading accepts
 * either the full date-time format or the date-only one; writing always uses the full format. The
 * subclass changes only the two format strings, so parsing and writing logic is shared.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Edi.Models
{
	/// <summary>Dates of the service's API as "dd.MM.yyyy HH:mm:ss"; a date alone is read too.</summary>
	public class DateTimeConverter : JsonConverter
	{
		protected virtual string Format => "dd.MM.yyyy HH:mm:ss";
		protected virtual string DateFormat => "dd.MM.yyyy";

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A token the reader already parsed as a date is returned without using the formats.
			if (reader.TokenType == JsonToken.Date)
				return (DateTime)reader.Value;
			var s = reader.Value?.ToString();
			// Empty or whitespace text gives null for DateTime? and throws for DateTime.
			if (string.IsNullOrWhiteSpace(s))
			{
				if (objectType == typeof(DateTime?))
					return null;
				throw new JsonSerializationException("Empty date");
			}
			// Tries the full format, then the date-only one; a date-only string reads as midnight
			// of that day.
			return DateTime.ParseExact(s.Trim(), new[] { Format, DateFormat }, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value == null)
				writer.WriteNull();
			else
				writer.WriteValue(((DateTime)value).ToString(Format, CultureInfo.InvariantCulture));
		}
	}

	/// <summary>Dates of the PHP web APIs (news, updates) as "yyyy-MM-dd HH:mm:ss".</summary>
	public class DateTimePHPApiConverter : DateTimeConverter
	{
		/// <summary>
		/// Overriding both formats is all the subclass needs; ReadJson and WriteJson pick them up
		/// through the virtual properties.
		/// </summary>
		protected override string Format => "yyyy-MM-dd HH:mm:ss";
		protected override string DateFormat => "yyyy-MM-dd";
	}
}
