/*
 * Turns a double into words: Str picks the language table, moves the sign in front, rounds or
 * truncates to a decimal, and splits it into whole and fractional parts. Words cuts the whole part
 * into groups of three digits, lowest first, writes each with Triad and appends the group noun.
 * Form picks one of three noun forms for each count. The only shared state is the two read-only
 * language tables.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MELVILIA.Report.Control
{
    /// <summary>
    /// Amounts in words, Ukrainian ("ua") or Russian ("ru"): "Одна тисяча двісті гривень 50
    /// копійок". Without the currency only the whole part is written, as a plain number.
    /// </summary>
    public static class UkrCurrency
    {
        /// <summary>
        /// One language's word tables. Each single-digit array is indexed by the digit, so index 0
        /// holds an empty word, and Tens also leaves index 1 empty because 10-19 come from Teens.
        /// </summary>
        class Lang
        {
            public string[] OnesM, OnesF, Teens, Tens, Hundreds;
            public string[][] Groups;      // thousand, million, billion: forms for 1, 2-4, 5+
            public bool[] GroupFemale;
            public string[] Hrn, Kop;      // forms for 1, 2-4, 5+
            public string HrnShort, KopShort, Zero;
        }

        static readonly Lang Ua = new Lang
        {
            OnesM = new[] { "", "один", "два", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" },
            OnesF = new[] { "", "одна", "дві", "три", "чотири", "п'ять", "шість", "сім", "вісім", "дев'ять" },
            Teens = new[] { "десять", "одинадцять", "дванадцять", "тринадцять", "чотирнадцять", "п'ятнадцять", "шістнадцять", "сімнадцять", "вісімнадцять", "дев'ятнадцять" },
            Tens = new[] { "", "", "двадцять", "тридцять", "сорок", "п'ятдесят", "шістдесят", "сімдесят", "вісімдесят", "дев'яносто" },
            Hundreds = new[] { "", "сто", "двісті", "триста", "чотириста", "п'ятсот", "шістсот", "сімсот", "вісімсот", "дев'ятсот" },
            Groups = new[] { new[] { "тисяча", "тисячі", "тисяч" }, new[] { "мільйон", "мільйони", "мільйонів" }, new[] { "мільярд", "мільярди", "мільярдів" } },
            GroupFemale = new[] { true, false, false },
            Hrn = new[] { "гривня", "гривні", "гривень" },
            Kop = new[] { "копійка", "копійки", "копійок" },
            HrnShort = "грн.", KopShort = "коп.", Zero = "нуль",
        };

        static readonly Lang Ru = new Lang
        {
            OnesM = new[] { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" },
            OnesF = new[] { "", "одна", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" },
            Teens = new[] { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" },
            Tens = new[] { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" },
            Hundreds = new[] { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" },
            Groups = new[] { new[] { "тысяча", "тысячи", "тысяч" }, new[] { "миллион", "миллиона", "миллионов" }, new[] { "миллиард", "миллиарда", "миллиардов" } },
            GroupFemale = new[] { true, false, false },
            Hrn = new[] { "гривна", "гривны", "гривен" },
            Kop = new[] { "копейка", "копейки", "копеек" },
            HrnShort = "грн.", KopShort = "коп.", Zero = "ноль",
        };

        /// <summary>
        /// Same as the overload below, always with the full currency words, never the short forms.
        /// </summary>
        public static string Str(double value, bool withCurrency, int digits, string lang)
        {
            return Str(value, withCurrency, digits, false, lang);
        }

        /// <summary>
        /// The amount in words with a capital first letter. With the currency the fraction is
        /// written as a number of kopecks (digits places, rounded half away from zero); shortCurrency writes
        /// "грн."/"коп." instead of the words.
        /// </summary>
        public static string Str(double value, bool withCurrency, int digits, bool shortCurrency, string lang)
        {
            // Any lang other than "ru", including null, gives Ukrainian.
            Lang l = lang == "ru" ? Ru : Ua;
            var sb = new StringBuilder();
            // The sign goes before the words, and the rest of the method works on the absolute
            // value.
            if (value < 0)
            {
                sb.Append(lang == "ru" ? "минус " : "мінус ");
                value = -value;
            }
            // A negative count of places is treated as zero, so no kopecks are written.
            if (digits < 0)
                digits = 0;
            // Without the currency the fraction is dropped, so 12.5 is written as twelve.
            decimal amount = withCurrency ? Math.Round((decimal)value, digits, MidpointRounding.AwayFromZero) : Math.Truncate((decimal)value);
            long whole = (long)Math.Truncate(amount);
            // For 1234.567 with 2 digits, amount is 1234.57, whole is 1234 and frac is 0.57 × 100
            // = 57.
            long frac = (long)((amount - whole) * (decimal)Math.Pow(10, digits));

            // The female flag is withCurrency, so with the currency the units take OnesF (one is
            // "одна") and without it they take OnesM.
            string words = Words(whole, withCurrency, l);
            // Words returns an empty string only for zero, which is written as the zero word:
            // "Нуль гривень", since Form(0) is 2.
            sb.Append(words.Length == 0 ? l.Zero : words);
            if (withCurrency)
            {
                sb.Append(' ').Append(shortCurrency ? l.HrnShort : l.Hrn[Form(whole)]);
                // Kopecks are printed as digits, zero-padded to digits places, so 5 with 2 places
                // gives "05".
                if (digits > 0)
                    sb.Append(' ').Append(frac.ToString(new string('0', digits))).Append(' ').Append(shortCurrency ? l.KopShort : l.Kop[Form(frac)]);
            }
            string res = sb.ToString();
            // res is never empty, because the zero word stands in for an empty number. Only the
            // first character is capitalised, so "мінус" becomes "Мінус".
            return char.ToUpper(res[0]) + res.Substring(1);
        }

        /// <summary>0 for numbers ending in 1 (not 11), 1 for 2-4 (not 12-14), 2 otherwise.</summary>
        static int Form(long n)
        {
            // Forms go by the last two digits. 1234 ends in 34, which is not 11-14, and its last
            // digit 4 gives 1 (гривні). 111 ends in 11 and gives 2. 21 gives 0.
            long d = n % 100;
            if (d >= 11 && d <= 14)
                return 2;
            switch (n % 10)
            {
                case 1: return 0;
                case 2: case 3: case 4: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Writes n from its lowest three digits upward, inserting each triad at the front. The
        /// female flag applies only to the units triad; higher triads take GroupFemale.
        /// </summary>
        static string Words(long n, bool female, Lang l)
        {
            var parts = new List<string>();
            int group = 0;
            while (n > 0)
            {
                int tri = (int)(n % 1000);
                n /= 1000;
                // A zero triad writes nothing, not even its group noun, but group still advances:
                // 1000005 gives "один мільйон п'ять" with no thousands.
                if (tri > 0)
                {
                    // Thousands are female in both languages, so 2000 gives "дві тисячі"; millions
                    // and billions are male.
                    bool fem = group == 0 ? female : l.GroupFemale[group - 1];
                    string s = Triad(tri, fem, l);
                    // The noun's form follows the whole triad: 21000 gives "двадцять одна тисяча".
                    if (group > 0)
                        s += " " + l.Groups[group - 1][Form(tri)];
                    parts.Insert(0, s);
                }
                group++;
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Writes 1-999 as hundreds, then either a teen word for 10-19 or tens and units: 105 gives
        /// "сто п'ять" and 12 gives "дванадцять".
        /// </summary>
        static string Triad(int n, bool female, Lang l)
        {
            var w = new List<string>();
            if (n / 100 > 0)
                w.Add(l.Hundreds[n / 100]);
            int t = n % 100;
            if (t >= 10 && t < 20)
                w.Add(l.Teens[t - 10]);
            else
            {
                // Tens start at 20; for 1-9 only the units word is added.
                if (t / 10 > 1)
                    w.Add(l.Tens[t / 10]);
                if (t % 10 > 0)
                    w.Add((female ? l.OnesF : l.OnesM)[t % 10]);
            }
            return string.Join(" ", w);
        }
    }
}
