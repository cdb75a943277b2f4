/*
 * Checks how property values move between typed objects and their stored text. GetValueStore
 * writes a value as invariant text, GetValue reads that text back as the property's type, and
 * ConvertToPropertyType parses user-entered text under a given culture. Each test builds a
 * throwaway PropertyInfo through P, so only the type, the length limit and the dictionary item
 * type vary between cases. MapType and MapTypeProperty translate between CLR types and property
 * types.
 */
using System;
using System.Globalization;
using MELVILIA.Document;
using MELVILIA.Document.MetaInfo;
using Xunit;

namespace Tests.DocEngine
{
    public class ConvertorPropertyValueTests
    {
        /// <summary>
        /// Builds a property named "X". A maxLength of 0 means no cut, as
        /// TextIsCutToMaxLengthButDictionaryNumbersAreNot expects.
        /// </summary>
        static PropertyInfo P(TypeProperty t, int maxLength = 0, TypeProperty dic = TypeProperty.None)
        {
            return new PropertyInfo("X", t) { MaxLength = maxLength, DicType = dic };
        }

        [Fact]
        public void StoredTextIsInvariantAndReadsBackTyped()
        {
            var date = new DateTime(2021, 3, 5, 14, 30, 0);
            string stored = ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeDateTime), date);
            // 5 March 2021 is stored month first with a 24-hour clock, so the stored text does not
            // depend on the machine's culture.
            Assert.Equal("03/05/2021 14:30:00", stored);
            Assert.Equal(date, ConvertorPropertyValue.GetValue(P(TypeProperty.typeDateTime), stored));
            // Reading the same stored text as typeDate drops the time of day, which leaves
            // midnight of 5 March.
            Assert.Equal(date.Date, ConvertorPropertyValue.GetValue(P(TypeProperty.typeDate), stored));
            Assert.Equal("1.5", ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeFloat), 1.5));
            Assert.Equal(1.5, ConvertorPropertyValue.GetValue(P(TypeProperty.typeFloat), "1.5"));
            Assert.Null(ConvertorPropertyValue.GetValue(P(TypeProperty.typeText), DBNull.Value));
        }

        [Fact]
        public void TextIsCutToMaxLengthButDictionaryNumbersAreNot()
        {
            Assert.Equal("abc", ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeText, 3), "abcdef"));
            Assert.Equal("abcdef", ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeText, 0), "abcdef"));
            // A dictionary property is cut according to its item type. With DicType text the limit
            // of 2 applies, but with DicType float the value 1234.5 stays whole despite the same
            // limit.
            Assert.Equal("ab", ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeVBDictionary, 2, TypeProperty.typeText), "abcd"));
            Assert.Equal("1234.5", ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeVBDictionary, 2, TypeProperty.typeFloat), 1234.5));
            // typeLong is expected to reject a boxed int, so callers must pass a long.
            Assert.Throws<InvalidCastException>(() => ConvertorPropertyValue.GetValueStore(P(TypeProperty.typeLong), 5));
        }

        [Fact]
        public void ConvertToPropertyTypeUsesTheCultureAndEmptiesText()
        {
            var ua = new CultureInfo("uk-UA");
            // Under uk-UA the comma is the decimal separator, so "1,5" reads as 1.5. Empty text
            // comes back as null, not as an empty string.
            Assert.Equal(1.5, ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeFloat), "1,5", ua));
            Assert.Null(ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeText), "", ua));
            Assert.Equal("ab", ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeText, 2), "abc", ua));
            // A dictionary of floats given unparsable text yields null instead of throwing. A
            // dictionary of longs yields a long (7L), not an int.
            Assert.Null(ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeVBDictionary, 0, TypeProperty.typeFloat), "x", ua));
            Assert.Equal(7L, ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeVBDictionary, 0, TypeProperty.typeLong), "7", ua));
        }

        [Fact]
        public void TimeKeepsTheTwoDigitsBeforeTheColonOnToday()
        {
            // The date part of the input is discarded. Only the hour and minute are kept, and they
            // are placed on today's date.
            var t = (DateTime)ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeTime), "1900-01-01 09:15", CultureInfo.InvariantCulture);
            Assert.Equal(DateTime.Today.AddHours(9).AddMinutes(15), t);
        }

        [Fact]
        public void TimeWithAOneDigitHourIsReadWhole()
        {
            var t = (DateTime)ConvertorPropertyValue.ConvertToPropertyType(P(TypeProperty.typeTime), "9:15", CultureInfo.InvariantCulture);
            Assert.Equal(DateTime.Today.AddHours(9).AddMinutes(15), t);
        }

        [Fact]
        public void TypesMapBothWays()
        {
            // int maps to typeFloat, not to an integer type. A null type falls back to typeText,
            // and typeTable maps back to string.
            Assert.Equal(TypeProperty.typeFloat, ConvertorPropertyValue.MapType(typeof(int)));
            Assert.Equal(TypeProperty.typeBool, ConvertorPropertyValue.MapType(typeof(bool)));
            Assert.Equal(TypeProperty.typeText, ConvertorPropertyValue.MapType(null));
            Assert.Equal(typeof(DateTime), ConvertorPropertyValue.MapTypeProperty(TypeProperty.typeTime));
            Assert.Equal(typeof(string), ConvertorPropertyValue.MapTypeProperty(TypeProperty.typeTable));
        }
    }
}
