/*
 * Matches a person's name from a document against certificate owner names. Both names pass through
 * ConvertLatin, so Latin look-alike letters equal their Cyrillic counterparts. They then pass
 * through CheckComponents, which splits them into upper-case tokens, pairs each token with the
 * delimiter after it and marks initials with a dot. FindCertifMatches aligns the two token lists
 * and compares them pairwise in IsComponentsEquals, where an initial matches any word it begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Edi.Models
{
	internal class NameFieldParser
	{
		public class SplittedNameComponets
		{
			public string[] Tokens;
			public string[] Delimiters;
			public int NameIdx;
		}

	/// <summary>
	/// Work buffers shared by all calls on the instance. Only the first _LastVal entries belong to
	/// the latest split, so CheckComponents returns copies of them.
	/// </summary>
	private string[] _Tokens;
	private string[] _Delimiters;
	private int _LastVal;
	private Dictionary<string, SplittedNameComponets> _CertNameComponents;
	private static readonly string DOT = ".";

	public NameFieldParser()
	{
		_LastVal = 0;
	}

	public bool IsSpecDelim(char c)
	{
		if (c == ',' || c == '.')
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Stores each run of non-delimiters upper-cased, together with the first delimiter after it.
	/// fPrev stays true across a run of delimiters, so no empty tokens arise. One slot per
	/// character is enough because each token takes at least one character. Example: "ВВВ А.Б."
	/// gives ВВВ/" ", А/".", Б/".".
	/// </summary>
	private bool GetTokens(string text)
	{
		if (_Tokens == null || _Tokens.Length < text.Length)
		{
			_Tokens = new string[text.Length];
			_Delimiters = new string[text.Length];
		}

		_LastVal = 0;
		var fPrev = true;
		var fCur = true;
		var fCurDelim = true;
		var tokenStart = 0;
		var strLen = 0;

		for (var i = 0; i < text.Length; i++)
		{
			var ch = text[i];
			fCur = false;
			fCurDelim = Char.IsSeparator(ch);

			if (IsSpecDelim(ch) | fCurDelim)
			{
				// delimiter
				if (fPrev)
					continue;

				fCur = true;
				strLen = i - tokenStart;
				if (strLen > 0)
				{
					_Tokens[_LastVal] = text.Substring(tokenStart, strLen).ToUpper();
					_Delimiters[_LastVal] = text.Substring(i, 1);
					tokenStart = i + 1;
					_LastVal++;
				}
			}
			else
			{
				// not a delimiter
				if (fPrev)
					tokenStart = i;
			}

			fPrev = fCur;
		} // for

		// If the text ends on a non-delimiter, the last run becomes a token with a space as its
		// delimiter, so it is not read as an initial.
		if (!fCur)
		{
			strLen = text.Length - tokenStart;
			_Tokens[_LastVal] = text.Substring(tokenStart, strLen).ToUpper();
			_Delimiters[_LastVal] = " ";
			_LastVal++;
		}

		return _LastVal > 0;
	}

	public SplittedNameComponets CheckComponents(string text)
	{
		// Убираем пробелы, стоящие перед точкой.
		var dotPos = 1;
		// dotPos marks where the current run of separators began, or holds -1. A dot after such a
		// run cuts the run out when i - dotPos exceeds 1. i then steps back so the loop revisits
		// the dot in the shortened text.
		for (var i = 0; i < text.Length; i++)
		{
			if (Char.IsSeparator(text[i]))
			{
				if (dotPos == -1)
				{
					dotPos = i;
				}
			}
			else if (text[i] == '.')
			{
				if (dotPos > -1 && i - dotPos > 1)
				{
					text = text.Remove(dotPos, i - dotPos);
					i = dotPos - 1;
				}
			}
			else
			{
				dotPos = -1;
			}
		}

		if (!GetTokens(text))
		{
			return null;
		}

		var hasDot = false;
		var dotIsFound = false;
		var res = new SplittedNameComponets();

		// Ищем первый инициал: токен с точкой после него или однобуквенный токен
		for (var i = 0; i < _LastVal; i++)
		{
			// Однобуквенный токен считаем инициалом
			var isAbbrev = _Tokens[i]?.Length == 1;
			if ((_Delimiters[i]?.Length > 0 && _Delimiters[i][0] == '.') || isAbbrev)
			{
				hasDot = true;
				if (!dotIsFound)
				{
					res.NameIdx = i;
					dotIsFound = true;
				}

				// чтобы выделить потом отдельно имя для сравнения
				if (isAbbrev)
				{
					// A one-letter token gets a dot so that it matches as a prefix: "А ВВВ" then
					// matches a certificate "ВВВ АГГ".
					_Delimiters[i] = ".";
				}
			}
		}

		if (!hasDot)
		{
			res.NameIdx = -1;
		}

		// Copying only _LastVal entries drops leftovers from a longer earlier text and keeps the
		// result intact when the buffers are reused.
		res.Delimiters = new string[_LastVal];
		res.Tokens = new string[res.Delimiters.Length];
		Array.Copy(_Delimiters, res.Delimiters, res.Delimiters.Length);
		Array.Copy(_Tokens, res.Tokens, res.Tokens.Length);
		return res;
	}

	/// <summary>
	/// Ищет сертификаты, имя владельца которых совпадает с ФИО из документа.
	/// </summary>
    public List<CertInfo> FindCertifMatches(string docNameVal, List<CertInfo> certInfoList)
    {
        // Null means unusable input. An empty list means no match or, for short names, an
        // ambiguous one.
        if (String.IsNullOrEmpty(docNameVal) || certInfoList == null || certInfoList.Count == 0)
        {
            return null;
        }

        var comps = CheckComponents(ConvertLatin(docNameVal));
        if (comps == null || _LastVal == 0)
        {
            return null;
        }

        List<CertInfo> res = new List<CertInfo>();
        // Parses are cached by serial for this call only, so a repeated serial is split once.
        _CertNameComponents = new Dictionary<string, SplittedNameComponets>();
        int setToFind = -1;
        int setToCheck = -1;
        SplittedNameComponets lastCmp = null;
        List<CertInfo> shortNameCerts = new List<CertInfo>();

        // пока ищем просто те сертификаты, которые начинаются с такой последовательности слов
        foreach (CertInfo ci in certInfoList)
        {
            if (String.IsNullOrEmpty(ci.Name))
            {
                continue;
            }

            // кэшируем разбор имени по серийному номеру сертификата
            SplittedNameComponets splitted;
            if (!_CertNameComponents.TryGetValue(ci.Serial, out splitted))
            {
                splitted = CheckComponents(ConvertLatin(ci.Name));
                _CertNameComponents.Add(ci.Serial, splitted);
            }

            if (splitted == null || splitted.Tokens.Length < 2)
            {
                continue;
            }

            // The first usable certificate whose first token equals the document's first or last
            // token fixes the alignment for all later certificates. setToFind is the document
            // index compared with the certificate's token 0, and setToCheck is the one compared
            // with its token 1.
            if (setToFind == -1)
            {
                if (comps.Tokens[0] == splitted.Tokens[0])
                {
                    setToFind = 0;
                }
                else if (comps.Tokens[comps.Tokens.Length - 1] == splitted.Tokens[0])
                {
                    setToFind = comps.Tokens.Length - 1;
                }

                // 0 or 1
                if (setToFind == 0)
                {
                    setToCheck = 1;
                }
                else
                {
                    setToCheck = 0;
                }
            }

            // Example: document "А. Б. ВВВ", certificate "ВВВ АГГ БДД" gives setToFind 2 and
            // setToCheck 0. ВВВ equals ВВВ, the initial А prefixes АГГ and Б prefixes БДД, so the
            // certificate matches.
            if (setToFind == -1 || !IsComponentsEquals(comps, splitted, setToFind, 0))
            {
                continue;
            }

            if (comps.Delimiters.Length > 1 && !IsComponentsEquals(comps, splitted, setToCheck, 1))
            {
                continue;
            }

            if (comps.Tokens.Length > 2 && splitted.Tokens.Length > 2 && !IsComponentsEquals(comps, splitted, setToCheck + 1, 2))
            {
                continue;
            }
            
            // если у найденных сертификатов имя или отчество расходятся,
            // отдельный список совпадений не используется
            if (lastCmp != null && shortNameCerts != null)
            {
                // Each match is compared with the previous one. A difference in the third tokens,
                // when both have them, or otherwise in the second tokens, drops the unambiguous
                // list.
                if (lastCmp.Tokens.Length > 2 && splitted.Tokens.Length > 2 && !IsComponentsEquals(lastCmp, splitted, 2, 2))
                {
                    shortNameCerts = null;
                }
                else if (lastCmp.Tokens.Length > 1 && splitted.Tokens.Length > 1 && !IsComponentsEquals(lastCmp, splitted, 1, 1))
                {
                    shortNameCerts = null;
                }
            }

            lastCmp = splitted;
            if (shortNameCerts != null)
            {
                shortNameCerts.Add(ci);
            }

            res.Add(ci);
        }

        // если в поиске не больше двух слов, возвращаем только однозначные совпадения
        if (comps.Tokens.Length <= 2) // Фамилия и имя (или инициал)
        {
            if (shortNameCerts == null)
            {
                return new List<CertInfo>();
            }

            return shortNameCerts;
        }

        return res;
    }

	/// <summary>
	/// Out-of-range indexes give false. Two dotted tokens must be ordinally equal, a single dotted
	/// token must begin the other (culture-sensitive StartsWith), and two plain tokens must be
	/// ordinally equal. Any exception yields false. Example: А with "." against АГГ is true; АГГ
	/// against АГ, both plain, is false.
	/// </summary>
	private static bool IsComponentsEquals(SplittedNameComponets cmp1, SplittedNameComponets cmp2, int idx1, int idx2)
	{
		try
		{
			if (cmp1.Delimiters.Length <= idx1 || cmp2.Delimiters.Length <= idx2)
			{
				return false;
			}

			if (cmp1.Delimiters[idx1] == DOT && cmp2.Delimiters[idx2] == DOT)
			{
				return string.CompareOrdinal(cmp1.Tokens[idx1], cmp2.Tokens[idx2]) == 0;
			}
			else if (cmp1.Delimiters[idx1] == DOT)
			{
				return cmp2.Tokens[idx2].StartsWith(cmp1.Tokens[idx1]);
			}

			if (cmp2.Delimiters[idx2] == DOT)
			{
				return cmp1.Tokens[idx1].StartsWith(cmp2.Tokens[idx2]);
			}

			return string.CompareOrdinal(cmp1.Tokens[idx1], cmp2.Tokens[idx2]) == 0;
		}
		catch (Exception )
		{
			return false;
		}
	}

	/// <summary>  
	/// Заменяет латинские буквы, похожие на кириллические, на кириллические  
	/// </summary>  
	/// <param name="inString">Исходная строка</param>  
	/// <returns>Конвертированная строка</returns>  
	private static string ConvertLatin(string inString)
	{
		var res = new StringBuilder();
		int resIdx = 0;

		for (int i = 0; i < inString.Length; i++)
		{
			char ch1 = inString[i];
			char ch2 = ch1;
			switch (ch1)
			{
				case 'A':
				case 'a':
					ch2 = 'а';
					break;
				case 'b':
					ch2 = 'б';
					break;
				case 'B':
					ch2 = 'в';
					break;
				case 'C':
				case 'c':
					ch2 = 'с';
					break;
				case 'E':
				case 'e':
					ch2 = 'е';
					break;
				case 'H':
				case 'h':
					ch2 = 'н';
					break;
				case 'X':
				case 'x':
					ch2 = 'х';
					break;
				case 'K':
				case 'k':
					ch2 = 'к';
					break;
				case 'I':
				case 'i':
					ch2 = 'і';
					break;
				case 'O':
				case 'o':
					ch2 = 'о';
					break;
				case 'P':
				case 'p':
					ch2 = 'р';
					break;
				case 'M':
				case 'm':
					ch2 = 'м';
					break;
				case 'Y':
				case 'y':
					ch2 = 'у';
					break;
				case 'T':
				case 't':
					ch2 = 'т';
					break;
				case 'D': break;
				case 'F': break;
				case 'G': break;
				case 'J': break;
				case 'L': break;
				case 'N': break;
				case 'Q': break;
				case 'R': break;
				case 'S': break;
				case 'U': break;
				case 'V': break;
				case 'W': break;
				case 'd': break;
				case 'f': break;
				case 'g': break;
				case 'j': break;
				case 'l': break;
				case 'n': break;
				case 'q': break;
				case 'r': break;
				case 's': break;
				case 'u': break;
				case 'v': break;
				case 'w':
					break;
			}

			if (ch1 != ch2)
			{
				// добавляем найденную замену
				res.Append(inString, resIdx, i - resIdx);
				res.Append(ch2);
				resIdx = i + 1;
			}
		}

		if (resIdx > 0 && resIdx < inString.Length)
		{
			res.Append(inString, resIdx, inString.Length - resIdx);
		}

		if (res.Length == 0)
		{
			return inString;
		}

		return res.ToString();
	}
	}
}
