/*
 * Checks how DocValueFormatter turns a field's stored text into printed text. The output depends
 * on the field's type, the keys in its ExtendedProperties and a few PropertyXInfo settings. Each
 * case uses Formatter() and a field built by Field, which copies its trailing arguments into
 * ExtendedProperties as key/value pairs. By default floats print with a comma as the decimal point
 * and are rounded half away from zero. Other keys switch on digit grouping, amounts in words,
 * parentheses for negatives, and printing only the integer or fractional part.
 */
using Edi.Models.PdfCnv;
using MELVILIA.Document.MetaInfo;
using Xunit;

namespace Tests.DocEngine
{
    public class DocValueFormatterTests
    {
        /// <summary>
        /// The last argument is the document's digit count as text; "2" gives two decimals. The
        /// first argument turns on blanking of fields marked hidden, which CheckBoxAndHiddenFields
        /// shows by passing false.
        /// </summary>
        static DocValueFormatter Formatter() { return new DocValueFormatter(true, "-", "-", "2"); }

        static PropertyXInfo Field(TypeProperty type, params string[] ext)
        {
            var p = new PropertyXInfo("F", type);
            // Arguments are read in pairs. An odd last argument has no value and is ignored.
            for (int i = 0; i + 1 < ext.Length; i += 2)
                p.ExtendedProperties[ext[i]] = ext[i + 1];
            return p;
        }

        [Theory]
        [InlineData("1234.5", "1234,50")]
        [InlineData("1234,567", "1234,57")]
        [InlineData("2.345", "2,35")]
        public void FloatIsRoundedHalfAwayFromZeroToTheDocumentDigitsWithACommaPoint(string stored, string printed)
        {
            Assert.Equal(printed, Formatter().GetFormattedValue(Field(TypeProperty.Float), stored));
        }

        [Fact]
        public void FloatWithTriadsGroupsDigitsByTheSeparatorGivenOrTheQuote()
        {
            // Without a digitseparator key the thousands are grouped with an apostrophe instead.
            Assert.Equal("1 234 567,00", Formatter().GetFormattedValue(Field(TypeProperty.Float, "triads", "true", "digitseparator", " "), "1234567"));
            Assert.Equal("1'234,50", Formatter().GetFormattedValue(Field(TypeProperty.Float, "triads", "true"), "1234.5"));
        }

        [Fact]
        public void FloatWithTriadsGroupsTheDigitsOfANegativeNumberAfterItsSign()
        {
            // The minus stays in front and only the digits are grouped, so -123456 becomes -123
            // 456,00.
            Assert.Equal("-123 456,00", Formatter().GetFormattedValue(Field(TypeProperty.Float, "triads", "true", "digitseparator", " "), "-123456"));
            Assert.Equal("-1'234,50", Formatter().GetFormattedValue(Field(TypeProperty.Float, "triads", "true"), "-1234.5"));
        }

        [Fact]
        public void FloatWithNoDigitsShownGetsExactlyItsMinimumDigits()
        {
            var noDigits = new DocValueFormatter(true, "-", "-", "0");
            // With no document digits, minDigit alone sets the decimals: 2 gives 5,00 and 0 gives
            // a bare 5.
            Assert.Equal("5,00", noDigits.GetFormattedValue(Field(TypeProperty.Float, "minDigit", "2"), "5"));
            Assert.Equal("5", noDigits.GetFormattedValue(Field(TypeProperty.Float, "minDigit", "0"), "5"));
        }

        [Fact]
        public void FloatOptionsNegativeInParenthesesPointSeparatorAndIntegerPart()
        {
            Assert.Equal("(5,00)", Formatter().GetFormattedValue(Field(TypeProperty.Float, "negfrmt", "true"), "-5"));
            // The extended property whose key is a single apostrophe sets the decimal separator,
            // here a point.
            Assert.Equal("5.25", Formatter().GetFormattedValue(Field(TypeProperty.Float, "'", "."), "5.25"));
            // floatfrmt Integer cuts the fraction off, so 12.5 prints as 12 and not the rounded
            // 13. Fraction prints only the cents, so 0.5 prints as 50.
            Assert.Equal("12", Formatter().GetFormattedValue(Field(TypeProperty.Float, "floatfrmt", "Integer"), "12.5"));
            Assert.Equal("50", Formatter().GetFormattedValue(Field(TypeProperty.Float, "floatfrmt", "Fraction"), "12.5"));
        }

        [Fact]
        public void ZeroOrEmptyFloatPrintsTheNullPlaceholderUnlessZerosAreKept()
        {
            Assert.Equal("-", Formatter().GetFormattedValue(Field(TypeProperty.Float), "0"));
            Assert.Equal("-", Formatter().GetFormattedValue(Field(TypeProperty.Float), ""));
            // With IgnoreZeroValues set to "1", a zero is printed with the document's two digits
            // instead of the placeholder.
            Assert.Equal("0,00", Formatter().GetFormattedValue(Field(TypeProperty.Float, "IgnoreZeroValues", "1"), "0"));
            var p = Field(TypeProperty.Float);
            // An empty NullFormatVal replaces the placeholder, so a zero prints as nothing.
            p.NullFormatVal = "";
            Assert.Equal("", Formatter().GetFormattedValue(p, "0"));
        }

        [Fact]
        public void MultiplyValueAndFieldDigitsScaleTheStoredNumber()
        {
            var p = Field(TypeProperty.Float);
            p.MultiplyValue = 1000;
            p.Digits = 3;
            // The stored 1234.5 comes out as 1.2345, the number divided by the MultiplyValue of
            // 1000. It then rounds half away from zero to the field's 3 digits, which override the
            // document's 2.
            Assert.Equal("1,235", Formatter().GetFormattedValue(p, "1234.5"));
        }

        [Fact]
        public void AmountInWordsWritesHryvniasAndKopecks()
        {
            // Kopecks are written as two digits after the amount in words. The "21,01" case checks
            // the singular forms of both currency words.
            Assert.Equal("Одна тисяча двісті тридцять чотири гривні 50 копійок",
                Formatter().GetFormattedValue(Field(TypeProperty.Float, "isnumsrt", "true"), "1234,5"));
            Assert.Equal("Двадцять одна гривня 01 копійка",
                Formatter().GetFormattedValue(Field(TypeProperty.Float, "isnumsrt", "true"), "21,01"));
            // With floatfrmt Integer the words carry no currency, and the fraction .7 is dropped,
            // not rounded.
            Assert.Equal("Два мільйони п'ять",
                Formatter().GetFormattedValue(Field(TypeProperty.Float, "isnumsrt", "true", "floatfrmt", "Integer"), "2000005,7"));
            // A zero amount in words prints the placeholder, like any zero float.
            Assert.Equal("-", Formatter().GetFormattedValue(Field(TypeProperty.Float, "isnumsrt", "true"), "0"));
        }

        [Fact]
        public void IntegerInWordsOrWithTriads()
        {
            // An Integer grouped by triads uses a space, not the apostrophe that Float uses by
            // default. In integer text a comma is dropped rather than read as a decimal point.
            Assert.Equal("Сто одинадцять", Formatter().GetFormattedValue(Field(TypeProperty.Integer, "intstr", "true"), "111"));
            Assert.Equal("1 234 567", Formatter().GetFormattedValue(Field(TypeProperty.Integer, "triads", "true"), "1234567"));
            Assert.Equal("1234", Formatter().GetFormattedValue(Field(TypeProperty.Integer), "1,234"));
        }

        [Fact]
        public void DatesPrintDayMonthNameYearOrTheCustomFormat()
        {
            // A Date prints the day, the month's name and the year.
            Assert.Equal("05 березня 2024", Formatter().GetFormattedValue(Field(TypeProperty.Date), "05.03.2024"));
            var p = Field(TypeProperty.DateTime);
            p.CustomDateFormat = "(dd).MM.yyyy HH:mm";
            // Parentheses in CustomDateFormat come out as double quotes around what they enclose.
            Assert.Equal("\"05\".03.2024 14:30", Formatter().GetFormattedValue(p, "05.03.2024 14:30:00"));
            // An unparsable date prints the placeholder, possibly padded, hence the Trim.
            Assert.Equal("-", Formatter().GetFormattedValue(Field(TypeProperty.Date), "not a date").Trim());
        }

        [Fact]
        public void CheckBoxAndHiddenFields()
        {
            var box = Field(TypeProperty.Integer);
            box.IsCheckBoxType = true;
            // A checkbox prints 1 or 0 followed by two spaces. The placeholder "-" and empty text
            // both count as 0.
            Assert.Equal("1  ", Formatter().GetFormattedValue(box, "1"));
            Assert.Equal("0  ", Formatter().GetFormattedValue(box, "-"));
            Assert.Equal("0  ", Formatter().GetFormattedValue(box, ""));
            Assert.Equal("", Formatter().GetFormattedValue(Field(TypeProperty.String, "hidden", "1"), "secret"));
            Assert.Equal("secret", new DocValueFormatter(false, "-", "-", "2").GetFormattedValue(Field(TypeProperty.String, "hidden", "1"), "secret"));
        }

        [Fact]
        public void SignerFieldsStayEmptyWhenNoValueWhileOthersGetThePlaceholder()
        {
            // With no value, a field named IMAGEFIELD1 prints nothing. NAME gets the placeholder,
            // possibly followed by padding, hence StartsWith.
            Assert.Equal("", Formatter().GetFormattedValue(new PropertyXInfo("IMAGEFIELD1", TypeProperty.String), null));
            Assert.StartsWith("-", Formatter().GetFormattedValue(new PropertyXInfo("NAME", TypeProperty.String), null));
        }
    }
}
