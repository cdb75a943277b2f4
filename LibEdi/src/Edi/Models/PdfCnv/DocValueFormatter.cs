/*
 * Turns raw string field values into display text for a document, chosen by each property's type
 * and its ExtendedProperties flags. GetFormattedValue is the entry point. It dispatches on the
 * property type: floats go to GetFloatFormatedValue or to UkrCurrency.Str for amounts in words,
 * dates are parsed and reformatted, integers get grouped digits, and empty results go to
 * GetAllNullFormatedValue. GetFloatFormatedValue runs a fixed chain of rounding, trimming,
 * padding, digit grouping, separator swapping and negative and integer/fraction formatting, using
 * TrimFloatValue, PadFloatValue and GetNumWithSeparator. The constructor's three texts decide what
 * empty or zero values become, and the static OriginalCulture decides the regional decimal
 * separator.
 */
namespace Edi.Models.PdfCnv {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using MELVILIA.Config;
  using MELVILIA.Document;
  using MELVILIA.Document.MetaInfo;
  using MELVILIA.DocEngine;
  using MELVILIA.Report.Control;

  class DocValueFormatter : IDocValueFormatter {
    /// <summary>
    /// IMAGEFIELD, POSNAME and SIGNERINFO are name prefixes that make GetAllNullFormatedValue
    /// return an empty string. FLOAT_SEP is itself used as an ExtendedProperties key. The string
    /// constants below name keys that the formatting methods also spell out as literals.
    /// </summary>
    internal const string IMAGEFIELD = "IMAGEFIELD";
    internal const string POSNAME = "POSNAME";
    internal const string SIGNERINFO = "SIGNERINFO";
    internal const char FLOAT_SEP = '\'';
    public const string IS_NUMSTR = "isnumsrt";
    public const string HIDDEN = "hidden";
    public const string FLOAT_FRMT = "floatfrmt";
    public const string NUMSTR_LANG = "decimalStrLang";
    public const string NUMSTR_TYPE = "decimalStrType";
    public const string INTSTR_DESCRIPTOR = "intstr";
    public const string DIGITS_SEP = "digitseparator";
    public const string ENABLE_TRIADS = "triads";
    public const string HIGHTP_RECISION = "hightprec";
    public const string ENABLE_NEGATIVE_FRMT = "negfrmt";

    /// <summary>
    /// Supplies the decimal separator when a float property asks for the regional separator
    /// ("Reg"); when it is null, the current culture is used instead.
    /// </summary>
    public static System.Globalization.CultureInfo OriginalCulture { get; set; }

    //метод повертає знак розділювача відповідно до оригінальної культури
    public static char OriginalCultureSeparator()
    {
      // Only a ',' or '.' separator is taken from OriginalCulture; any other falls back to the
      // current culture, whose separator char.Parse requires to be exactly one character.
      if (OriginalCulture != null)
      {
          if (OriginalCulture.NumberFormat.NumberDecimalSeparator == "," ||
          OriginalCulture.NumberFormat.NumberDecimalSeparator == ".")
          return char.Parse(OriginalCulture.NumberFormat.NumberDecimalSeparator);
      }
      return char.Parse(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
    }

    private bool    _Export;
    /// <summary>
    /// Read by GetFormattedValue, which blanks hidden properties only while this is true.
    /// </summary>
    public bool Export {
      get { return _Export;  }
      set { _Export = value; }
    }
    /// <summary>
    /// These hold, in constructor order: the text for an empty value with no NullFormatVal, the
    /// text for an empty or zero float, and the default number of fraction digits as a numeric
    /// string.
    /// </summary>
    string _AllNullFormatted, _NullFormatted, _UmDigit;

    public DocValueFormatter( bool export, string allNullFormatted, string nullFormatted, string umDigit ) {
      _Export = export;
      _AllNullFormatted = allNullFormatted;
      _NullFormatted = nullFormatted;
      _UmDigit = umDigit;
    }

    /// <summary>
    /// An empty value, or one starting with a space, '-' or '0', is unchecked; every other value is
    /// checked. Both results carry two trailing spaces, like the checkbox text in
    /// GetAllNullFormatedValue.
    /// </summary>
    public string FormatCheckBox( string val ) {
      if( string.IsNullOrEmpty( val ) || val[0] == ' ' || val[0] == '-' || val[0] == '0' )
        return "0  ";
      return "1  ";
    }

    public string GetFormattedValue( PropertyXInfo pInfo, string val )
    {
      // Hidden properties give no text only when exporting; otherwise they are formatted as usual.
      if (_Export && pInfo.ExtendedProperties.Contains((object) "hidden"))
        return string.Empty;
      
      var propertyType = pInfo.Type;
      // Dictionary properties are formatted by the type of their dictionary values.
      if (propertyType == TypeProperty.Dict)
        propertyType = pInfo.DicType;

      if (pInfo.IsCheckBoxType == true)
      {
				// Checkboxes become marks only for Integer or untyped properties; checkboxes of
				// other types continue to the type switch.
				if (propertyType == TypeProperty.Integer || propertyType == TypeProperty.None)
					return FormatCheckBox(val);
			}

			switch (propertyType)
			{
				case TypeProperty.Float:
					{
						// Default fraction digits, used whenever the property has no positive
						// Digits of its own.
						int global_um_digit = Convert.ToInt32(_UmDigit);
						
						// isnumsrt writes the amount in words through UkrCurrency.Str. Empty or
						// zero input becomes the null text, and input that does not parse in the
						// app culture is returned unchanged.
						if (pInfo.ExtendedProperties.Contains((object) "isnumsrt") &&
						   Convert.ToBoolean(pInfo.ExtendedProperties[(object)"isnumsrt"]))
						{
							if (string.IsNullOrEmpty(val))
							{
								val = GetNullFormatedValue(pInfo.NullFormatVal);
							}
							else
							{
								double db_val;
								if (double.TryParse(val, System.Globalization.NumberStyles.Any, MELVILIAEnvironment.AppCulture, out db_val))
								{
									if (db_val == 0.0)
									{
										val = GetNullFormatedValue(pInfo.NullFormatVal);
									}
									else
									{
										// The language for the words is ua unless decimalStrLang
										// overrides it.
										String lang = "ua";
										if (pInfo.ExtendedProperties.Contains((object) "decimalStrLang"))
										{
											lang = pInfo.ExtendedProperties[(object)"decimalStrLang"].ToString();
										}

										if ( pInfo.ExtendedProperties.Contains((object) "floatfrmt") &&
											string.IsNullOrEmpty(pInfo.ExtendedProperties[(object)"floatfrmt"].ToString()) == false &&
											string.IsNullOrEmpty(val) == false
										   )
										{ //"Integer", "Default"
											// Integer gives only whole units in words. Fraction
											// gives the numeric fraction digits through
											// GetFloatFormatedValue. Any other defined format
											// spells the amount with global_um_digit fraction
											// digits. A floatfrmt value naming no RtfFloatFormat
											// member leaves val as the raw input.
											if (System.Enum.IsDefined(typeof(RtfFloatFormat), (object) pInfo.ExtendedProperties[(object)"floatfrmt"]))
											{
												RtfFloatFormat ft = (RtfFloatFormat)
													System.Enum.Parse(typeof(RtfFloatFormat), pInfo.ExtendedProperties[(object)"floatfrmt"].ToString());
												if (ft == RtfFloatFormat.Integer)
												{
													val = UkrCurrency.Str(db_val, false, 0, lang).Trim();
												}
												else if (ft == RtfFloatFormat.Fraction)
												{
													val = GetFloatFormatedValue(GetNullFormatedValue(pInfo.NullFormatVal),
													   global_um_digit, pInfo, val, true);
												}
												else
												{
													val = UkrCurrency.Str(db_val, true, global_um_digit, lang);
												}
											}
										}
										else
										{
											val = UkrCurrency.Str(db_val, true, global_um_digit, lang);
										}

										// The New style turns the first hryvnia word form found
										// into a comma and deletes the first kopeck word form
										// found.
										if (pInfo.ExtendedProperties.Contains((object) "decimalStrType") &&
											pInfo.ExtendedProperties[(object)"decimalStrType"].ToString() == "New")
										{
											foreach (string str in upperCurr)
											{
												if (val.Contains(str))
												{
													val = val.Replace(str, ",");
													break;
												}
											}
											foreach (string str in lowerCurr)
											{
												if (val.Contains(str))
												{
													val = val.Replace(str, "");
													break;
												}
											}
										}
									}
								}
							}
							return val;
						}
						else
						{
							// Without isnumsrt the value goes through the numeric chain, with
							// NullFormatVal or the constructor's null text used for empty and zero
							// values.
							return GetFloatFormatedValue(GetNullFormatedValue(pInfo.NullFormatVal),
							   global_um_digit, pInfo, val, true);
						}
					}
				case TypeProperty.Date:
				case TypeProperty.DateTime:
				case TypeProperty.Time:
					{
						if (string.IsNullOrEmpty(val) == false)
						{
							DateTime d_val;
							// The culture parse is tried first, then two fixed day.month.year
							// patterns; the empty block only ends the chain once one of them
							// succeeds.
							if (DateTime.TryParse(val, MELVILIAEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out d_val) ||
							DateTime.TryParseExact(val, "dd.MM.yyyy", MELVILIAEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out d_val) ||
							DateTime.TryParseExact(val, "dd.MM.yyyy HH:mm:ss", MELVILIAEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out d_val))
							{ ;}

							// When every parse fails, d_val keeps DateTime.MinValue, so
							// unparseable dates and the minimum date both show the null text.
							if (d_val == DateTime.MinValue)
							{
								return GetAllNullFormatedValue(pInfo);
							}

							// The property's own CustomDateFormat wins over the default; after
							// formatting, any parentheses in the output become double quotes.
							String date_fmt = pInfo.CustomDateFormat;
							if (string.IsNullOrEmpty(date_fmt))
							{
								date_fmt = "dd MMMM yyyy";
							}

							val = d_val.ToString(date_fmt, MELVILIAEnvironment.AppCulture);
							val = val.Replace('(', '"').Replace(')', '"');
						}
						else
						{
							return GetAllNullFormatedValue(pInfo);
						}
						return val;
					}
				case TypeProperty.Integer:/*int*/
					{   // Целый
						long int_val;
						// intstr spells the number in words, always in ua, but only when the whole
						// value parses as a long; otherwise normal digit formatting follows.
						if (pInfo.ExtendedProperties.Contains((object) "intstr") &&
							Convert.ToBoolean(pInfo.ExtendedProperties[(object)"intstr"])
							&& long.TryParse(val, out int_val)) {
							return val = UkrCurrency.Str(int_val, false, 0, "ua");
						}

						if (!string.IsNullOrEmpty(val))
						{
							// The grouping separator defaults to a space, or is the first
							// character of digitseparator when that is set.
							char digit_sep = ' ';

							if (pInfo.ExtendedProperties.Contains((object) "digitseparator") &&
								pInfo.ExtendedProperties[(object)"digitseparator"].ToString().Length > 0)
							{
								digit_sep = pInfo.ExtendedProperties[(object)"digitseparator"].ToString()[0];
							}
							// triads groups digits in threes, e.g. "-12345" with a space gives
							// "-12 345"; without it, any commas in the input are removed.
							if (pInfo.ExtendedProperties.Contains((object) "triads") &&
										Convert.ToBoolean(pInfo.ExtendedProperties[(object)"triads"]))
							{
								val = GetNumWithSeparator(val, digit_sep);
							}
							else
							{
								val = val.Replace(",", "");
							}
						}
            else
              break;

						return val;
					}
				case TypeProperty.Bool:
				case TypeProperty.Boolean:
				case TypeProperty.Double:
				case TypeProperty.Long:
				case TypeProperty.String:
				default:
					{
            // Other types pass the text through unchanged; empty text falls to the null-text
            // handling after the switch.
            if( string.IsNullOrEmpty( val ) ) break;
					}
					break;
			}

			// Only paths that break out of the switch reach here, so empty integers and empty
			// pass-through values get the null text.
			if (string.IsNullOrEmpty(val))
			{
				return GetAllNullFormatedValue(pInfo);
			}

			return val;
        }


        #region Secondary Members For Format Cell Value

        /// <summary>
        /// Checkboxes always show an unchecked mark. With no NullFormatVal, image, position and
        /// signer fields stay blank and other fields get the constructor's all-null text. A
        /// whitespace-only NullFormatVal gives eight spaces, and any other NullFormatVal is used as
        /// is.
        /// </summary>
        public string GetAllNullFormatedValue( PropertyInfo pInfo ) {
      if( pInfo.IsCheckBoxType.HasValue && pInfo.IsCheckBoxType.Value ) return "0  "; // У этого символа шрифт 32

      if (pInfo.NullFormatVal == null) {
        // Не проставлять фразу "Немає даних", в строках "Державний підприємець", "Постійне представництво..."
        if (!string.IsNullOrEmpty(pInfo.Name) && (pInfo.Name.StartsWith(IMAGEFIELD) || pInfo.Name.StartsWith(POSNAME) ||
                                                  pInfo.Name.StartsWith(SIGNERINFO)))
          return string.Empty;

        var result = _AllNullFormatted;
        // Pads with spaces when the text is shorter than the name plus two. The loop bound is
        // recomputed as result grows, so a 5-character text and a 6-character name end at 7
        // characters.
        if (result.Length < pInfo.Name.Length + 2)
          for (var k = 0; k <= pInfo.Name.Length + 2 - result.Length; result += " ", k++) { }

        return result;
      }
      else if (string.IsNullOrEmpty(pInfo.NullFormatVal.Trim()))
        return "        "; //8
      else return pInfo.NullFormatVal;
    }

    /// <summary>
    /// Возвращает отформатированное к выводу значение типа double
    /// </summary>
    /// <param name="fieldValue">Значение в виде strin-га</param>
    /// <param name="global_um_digit">размерность по умолчанию</param>
    /// <param name="pXInfo"></param>
    /// <returns>Отформатированное к выводу значение типа double</returns>
    public string GetFloatFormatedValue( string null_formated_value, int global_um_digit, PropertyXInfo pXInfo, string fieldValue, bool enableFloatFrmt ) {
      string strVal = null;
      // Empty input gives the supplied null text, and input that fails to parse returns null.
      if( string.IsNullOrEmpty( fieldValue ) )
        strVal = null_formated_value;
      else {
        // Commas become dots before the invariant parse, so "12,5" and "12.5" both read as 12.5,
        // while "1,234.5" does not parse and null is returned.
        fieldValue = fieldValue.Replace( ',', '.' );
        decimal dbVal;
        if( decimal.TryParse( fieldValue,
          System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, //Нужен для аспово разделителя(точка -- в данном же случае не зависимо от региона всегда точка)
          out dbVal ) ) {
          // Zero gives the null text unless an IgnoreZeroValues key exists; in that case zero is
          // formatted like any other value.
          if( dbVal == 0 && !pXInfo.ExtendedProperties.Contains( "IgnoreZeroValues" ) )
            { strVal = null_formated_value; }
          else {
            // MultiplyValue scales the stored value down for display, e.g. 1500 with MultiplyValue
            // 1000 is shown as 1.5.
            dbVal /= (decimal)pXInfo.MultiplyValue;
            int showingDigits = ( pXInfo.Digits.HasValue && pXInfo.Digits.Value > 0 ) ? pXInfo.Digits.Value : global_um_digit;
            int minimumShowingDigits;
            // minDigit sets the fewest fraction digits to keep, and an unparsable value leaves 0,
            // which cuts the fraction off. Without minDigit, more than two showing digits imply a
            // minimum of 2, and int.MinValue switches the minimum step off.
            if ( pXInfo.ExtendedProperties.Contains("minDigit") && pXInfo.ExtendedProperties["minDigit"] != DBNull.Value )
            {
              int.TryParse(pXInfo.ExtendedProperties["minDigit"].ToString(), out minimumShowingDigits);
            }
            else
            if ( showingDigits > 2 )
            {
              minimumShowingDigits = 2;
            }
            else
            {
              minimumShowingDigits = int.MinValue;
            }

            // hightprec formats to six decimals with invariant grouping commas, e.g.
            // "1,234.500000". Otherwise the value is rounded half away from zero, trimmed of
            // trailing zeros and padded back to showingDigits, so 12.5 with 2 digits gives
            // "12.50".
            if (pXInfo.ExtendedProperties.Contains(HIGHTP_RECISION) &&
                Convert.ToBoolean(pXInfo.ExtendedProperties[HIGHTP_RECISION]))
            {
              strVal = dbVal.ToString(String.Format("N{0}", 6), System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
              strVal = Math.Round(dbVal, showingDigits, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
              strVal = TrimFloatValue(strVal, '.');
              strVal = PadFloatValue(strVal, '.', '0', showingDigits);
            }

            // Brings the fraction to the minimum: a separator is added if missing, then zeros are
            // padded on or only trailing zeros are stripped. With minimum 2, "3.1000" becomes
            // "3.10" and "3.1234" stays as it is.
            if ( minimumShowingDigits != int.MinValue ) {
              var sepIdx = strVal.IndexOf('.');
              if ( sepIdx < 0 ) {
                strVal += ".";
                sepIdx = strVal.Length - 1;
              }

              if (minimumShowingDigits == 0)
                strVal = strVal.Substring(0, sepIdx);
              else {
                var diff = minimumShowingDigits - ( strVal.Length - sepIdx - 1 );
                if ( diff > 0 )
                  strVal += new string('0', diff);
                else
                if ( diff < 0 ) {
                  var zeroesToRemove = 0;
                  for ( int i = strVal.Length - 1; i >= 0 && diff != 0 && strVal[i] == '0'; --i, ++diff )
                    ++zeroesToRemove;
                  strVal = strVal.Substring(0, strVal.Length - zeroesToRemove);
                }
              }
            }

            // Float grouping defaults to an apostrophe, replaced by the first character of
            // digitseparator when that is set.
            char digitSep = FLOAT_SEP;
            string keyValList = string.Empty;
            foreach (object key in pXInfo.ExtendedProperties.Keys) { keyValList = keyValList + key.ToString() + " , "; }

            if (pXInfo.ExtendedProperties.Contains("digitseparator") &&
                pXInfo.ExtendedProperties["digitseparator"].ToString().Length > 0)
            {
              digitSep = pXInfo.ExtendedProperties["digitseparator"].ToString()[0];
            }
            // From here the decimal separator is a comma. With triads the integer part is grouped
            // first; without it, grouping commas from the six-decimal format are dropped.
            if (pXInfo.ExtendedProperties.Contains("triads") &&
                        Convert.ToBoolean(pXInfo.ExtendedProperties["triads"]))
            {
              strVal = GetNumWithSeparator(strVal, digitSep).Replace('.', ',');
            }
            else
            {
              strVal = strVal.Replace(",", "").Replace('.', ',') ;
            }


            // The FLOAT_SEP key can switch the comma back to a dot or to OriginalCultureSeparator;
            // any other value keeps the comma.
            if (pXInfo.ExtendedProperties.Contains(FLOAT_SEP))
            {
              
              switch (pXInfo.ExtendedProperties[FLOAT_SEP].ToString())
              {
                // разделитель дробной части -- точка
                case ".":
                  {
                    strVal = strVal.Replace(',', '.');
                    break;
                  }
                // разделитель дробной части -- запятая (региональный разделитель)
                case "Reg":
                  {
                    strVal = strVal.Replace(',', OriginalCultureSeparator());
                    break;
                  }
              }
            }

            // For hightprec the six decimals are trimmed and padded to showingDigits on the comma,
            // e.g. "1234,500000" with 2 digits gives "1234,50".
            if (pXInfo.ExtendedProperties.Contains(HIGHTP_RECISION) && Convert.ToBoolean(pXInfo.ExtendedProperties[HIGHTP_RECISION]) && !string.IsNullOrEmpty(strVal))
            {
              strVal = TrimFloatValue(strVal, ',');
              strVal = PadFloatValue(strVal, ',', '0', showingDigits);
            }
            

            // negfrmt shows negatives in parentheses, e.g. "-12,50" becomes "(12,50)".
            if (pXInfo.ExtendedProperties.Contains("negfrmt") && Convert.ToBoolean(pXInfo.ExtendedProperties["negfrmt"]) && !String.IsNullOrEmpty(strVal) && strVal.IndexOf('-') != -1)
            {
              strVal = strVal.Replace('-', '(') + ")";
            }

            // Integer keeps the text before the first comma. Fraction keeps the text after it, or
            // an empty string when there is no comma. Only a floatfrmt value naming an
            // RtfFloatFormat member applies, and passing enableFloatFrmt as false skips this step.
            if (enableFloatFrmt && pXInfo.ExtendedProperties.Contains("floatfrmt") &&
                string.IsNullOrEmpty(pXInfo.ExtendedProperties["floatfrmt"].ToString()) == false &&
                string.IsNullOrEmpty(strVal) == false && 
                System.Enum.IsDefined(typeof(RtfFloatFormat), pXInfo.ExtendedProperties["floatfrmt"])
               )
            {
              RtfFloatFormat ft = (RtfFloatFormat)
                  System.Enum.Parse(typeof(RtfFloatFormat), pXInfo.ExtendedProperties["floatfrmt"].ToString());
              int x_tmp = strVal.IndexOf(",");

              if (ft == RtfFloatFormat.Integer && x_tmp != -1)
              {
                strVal = strVal.Substring(0, x_tmp);
              }
              else if (ft == RtfFloatFormat.Fraction)
              {
                if (x_tmp != -1)
                {
                  strVal = strVal.Substring(x_tmp + 1, strVal.Length - x_tmp - 1);
                }
                else
                {
                  strVal = string.Empty;
                }
              }
            }
          }
        }
      }
      return strVal;
    }

    /// <summary>
    /// Removes trailing zeros and a dangling separator after the separator, never the zeros of the
    /// integer part: "12.500" gives "12.5", "12.000" gives "12" and "100.00" gives "100". Either
    /// '.' or ',' is stripped while scanning, and values without c_sep come back unchanged.
    /// </summary>
    public string TrimFloatValue( string value, char c_sep ) {
      var val = value;
      var sz = value.Length - 1;
      var sepIx = value.IndexOf(c_sep);
      if( sepIx != -1 ) {
        for( int i = sz; i >= 0; -- i )
          if( value[i] != '0' && value[i] != ',' && value[i] != '.' ) {
            sz = i;
            break;
          }
          else
          if( i < sepIx ) {
            sz = i;
            break;
          }
        val = value.Substring( 0, sz + 1 );
      }
      return val;
    }

    /// <summary>
    /// Appends c_padval until there are digit characters after c_sep, adding the separator first
    /// when it is missing, e.g. "12" with 2 gives "12.00". A non-positive digit returns the value
    /// untouched, and longer fractions are never cut.
    /// </summary>
    internal static string PadFloatValue(string value, char c_sep, char c_padval, int digit) {
      if (digit <= 0) { return value; }
      string val = value;

      int x = val.IndexOf(c_sep);
      if (x == -1) {
        val = val + c_sep.ToString() + c_padval.ToString();
        x = val.Length - 2;
      }

      for (int i = x; i <= x + digit; i++)
      {
        if (i >= val.Length) { val = val + c_padval.ToString(); }
      }
      return val;
    }

    /// <summary>
    /// Возвращаем отформатированное значение ячейки
    /// </summary>
    /// <param name="fldFormatedValue"></param>
    /// <returns></returns>
    public string GetNullFormatedValue( string fldFormatedValue ) {
      // A null field format falls back to the constructor's null text; an empty string is kept as
      // is.
      if( fldFormatedValue == null ) return _NullFormatted;
      return fldFormatedValue;
    }

    /// <summary>
    /// Word forms for hryvnia and kopeck that the New amount-in-words style turns into a comma or
    /// removes.
    /// </summary>
    private static List<string> upperCurr = new List<string>() { "грн.", "гривня", "гривні", "гривень", "гривна", "гривны", "гривен" };
    private static List<string> lowerCurr = new List<string>() { "коп.", "копійка", "копійки", "копійок", "копейка", "копейки", "копеек" };

    /// <summary>
    /// Inserts sep every three digits from the right in the integer part, e.g. "1234567.89" with '
    /// ' gives "1 234 567.89". A leading '-' is not counted as a digit.
    /// </summary>
    public string GetNumWithSeparator(string s, char sep) {
      string value = string.Empty;
      System.Text.StringBuilder res = new System.Text.StringBuilder();
      // Only a dot marks the fraction, so this must run before dots become commas; the part after
      // the dot is reattached without grouping.
      bool isFloat = s.Contains(".");
      string[] arr = null;
      if (isFloat) {
        arr = s.Split('.');
        res.Append(arr[0]);
      }
      else {
        res.Append(s);
      }
      // Counting runs leftward from the last integer digit and inserts before every third one,
      // stopping before the first digit so no separator leads the number. Inserting at k shifts
      // the later characters right, so k next points at the following unprocessed digit.
      int cnt = 0;
      if (res.Length > 3) {
        for (int k = res.Length - 1; k > (res[0] == '-' ? 1 : 0); k--) {
          cnt++;
          if (cnt == 3) {
            res.Insert(k, sep);
            cnt = 0;
          }
        }
      }
      if (isFloat) {
        value = res.ToString() + "." + arr[1];
      }
      else {
        value = res.ToString();
      }
      return value;
    }

    #endregion
    }
}
