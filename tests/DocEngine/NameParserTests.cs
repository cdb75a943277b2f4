/*
 * Checks two parsers. GNAUFileNameParser splits a tax-office file name made of fixed-width fields
 * into a GNAUFileNameInfo and can write it back. NameFieldParser splits a person's name into
 * tokens and picks the certificates whose holder name fits it. The certificate tests use CertInfo
 * values built by Cert, which hold only a serial and a name.
 */
using System;
using System.Collections.Generic;
using Edi.Models;
using MELVILIA.Document;
using Xunit;

namespace Tests.DocEngine
{
    public class NameParserTests
    {
        // DPA 2650, EDRPOU 0012345678, J01 201 02, state 1, type 00, count 0000001, quarter (5), 03.2024, orig DPA 2650.
        const string Name = "26500012345678J0120102100000000150320242650";

        [Fact]
        public void GnauFileNameSplitsIntoItsFixedFieldsAndBack()
        {
            // The .xml extension is accepted, and ToString rebuilds the name without it.
            GNAUFileNameInfo info = GNAUFileNameParser.Parse(Name + ".xml");
            Assert.NotNull(info);
            Assert.Equal("2650", info.DPACD);
            Assert.Equal("0012345678", info.EDRPOU);
            Assert.Equal("J0120102", info.CharCode);
            Assert.Equal(ZPeriodType.Quarter, info.PerType);
            // The name holds only the month and year of the period, so PerDate falls on day 1.
            Assert.Equal(new DateTime(2024, 3, 1), info.PerDate);
            Assert.Equal(Name, info.ToString());
        }

        [Fact]
        public void GnauFileNameOfAnotherLengthIsRejected()
        {
            // The full name is 43 characters (4+10+8+1+2+7+1+6+4), so one character fewer fails,
            // and so does one more.
            Assert.Null(GNAUFileNameParser.Parse(Name.Substring(0, 42)));
            // Too short for the last two fields, which are then left out.
            Assert.Null(GNAUFileNameParser.Parse(Name.Substring(0, 35)));
            Assert.Null(GNAUFileNameParser.Parse(Name + "X"));
            // Both null and a bare extension give null rather than an exception.
            Assert.Null(GNAUFileNameParser.Parse(null));
            Assert.Null(GNAUFileNameParser.Parse(".xml"));
        }

        [Fact]
        public void GnauCharCodeAndPeriodSettersFillTheParts()
        {
            // CharCode is split into C_DOC and C_DOC_SUB of three characters each. With six
            // characters, C_DOC_VER is left empty.
            var info = new GNAUFileNameInfo { CharCode = "J01201" };
            Assert.Equal("J01", info.C_DOC);
            Assert.Equal("201", info.C_DOC_SUB);
            Assert.Equal("", info.C_DOC_VER);
            // Unknown is stored as Month.
            info.PerType = ZPeriodType.Unknown;
            Assert.Equal(ZPeriodType.Month, info.PerType);
            info.PerDate = new DateTime(2023, 7, 15);
            // The month is zero-padded to two digits, and the day of the date is dropped.
            Assert.Equal("07", info.PERIOD_MONTH);
            Assert.Equal("2023", info.PERIOD_YEAR);
        }

        [Fact]
        public void NameComponentsFindTheFirstInitial()
        {
            var p = new NameFieldParser();
            // Tokens are upper-cased with dots and blanks removed, so "І .П." still gives two
            // one-letter tokens. NameIdx is the index of the first one-letter token.
            NameFieldParser.SplittedNameComponets c = p.CheckComponents("Іваненко І .П.");
            Assert.Equal(new[] { "ІВАНЕНКО", "І", "П" }, c.Tokens);
            Assert.Equal(1, c.NameIdx);
            Assert.Equal(-1, p.CheckComponents("Іваненко Іван Петрович").NameIdx);
        }

        static CertInfo Cert(string serial, string name) { return new CertInfo { Serial = serial, Name = name }; }

        [Fact]
        public void CertificatesMatchByFullNameInitialsOrLatinLookalikes()
        {
            var certs = new List<CertInfo>
            {
                Cert("1", "ІВАНЕНКО ІВАН ПЕТРОВИЧ"),
                Cert("2", "ІВАНЕНКО ІГОР ПЕТРОВИЧ"),
                Cert("3", "ПЕТРЕНКО ІВАН ПЕТРОВИЧ"),
            };
            var p = new NameFieldParser();
            Assert.Equal(new[] { "1" }, p.FindCertifMatches("Іваненко Іван Петрович", certs).ConvertAll(c => c.Serial));
            // An initial matches any name that starts with that letter, so both Іван and Ігор fit.
            // The different surname rules out serial 3.
            Assert.Equal(new[] { "1", "2" }, p.FindCertifMatches("Іваненко І. П.", certs).ConvertAll(c => c.Serial));
            // Latin "I" and "o" read as their Cyrillic lookalikes.
            Assert.Equal(new[] { "1" }, p.FindCertifMatches("IBAHEHKO IBAH ПЕТРОВИЧ", certs).ConvertAll(c => c.Serial));
        }

        [Fact]
        public void TwoWordSearchGivesOnlyAnUnambiguousMatch()
        {
            var certs = new List<CertInfo> { Cert("1", "ІВАНЕНКО ІВАН ПЕТРОВИЧ"), Cert("2", "ІВАНЕНКО ІГОР ПЕТРОВИЧ") };
            var p = new NameFieldParser();
            // Two words that fit more than one certificate give an empty list rather than both.
            // Empty input gives null, not an empty list.
            Assert.Empty(p.FindCertifMatches("Іваненко І.", certs));
            Assert.Equal(new[] { "1" }, p.FindCertifMatches("Іваненко Іван", certs).ConvertAll(c => c.Serial));
            Assert.Null(p.FindCertifMatches("", certs));
        }
    }
}
