/*
 * Reads a windows-1251 text template of [HEADER] sections into sectionItemsDic, keyed by the
 * trimmed, upper-cased header. Each IniSectionItem keeps key=value fields (upper-cased, with '*'
 * turned into 'X') and the section's raw text. HEAD, TABLE and BODY sections also get a table
 * number and value type decoded from the header. A load method must run first, and each load
 * closes the stream it is given. The FindBy... methods then map archive field names to document
 * field names and back. GetExportBody and GetImportBody return the raw text of two fixed sections.
 */
using LibEdi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Edi.Models
{
    internal class ZTPDocument
    {
        /// <summary>
        /// Структура секции
        /// </summary>
        [Serializable]
        public class IniSectionItem
        {
            /// <summary>
            /// Номер таблицы
            /// </summary>
            public int Table { get; set; }

            /// <summary>
            /// Тип значений секции
            /// </summary>
            public System.Type ItemType { get; set; }

            /// <summary>
            /// Коллекция строк секции
            /// </summary>
            public Dictionary<string, string> SectionFieldsDic { get; set; }

            /// <summary>
            /// Тело секции
            /// </summary>
            public string SectionBody { get; set; }

            /// <summary>
            /// Конструктор
            /// </summary>
            public IniSectionItem()
            {
                // These defaults (table 0, string values, empty fields and body) are what
                // ParceZTPSections stores for any section whose header contains none of HEAD,
                // TABLE or BODY.
                this.SectionFieldsDic = new Dictionary<string, string>();
                this.SectionBody = string.Empty;
                this.Table = 0;
                this.ItemType = typeof(string);
            }

            /// <summary>
            /// Тра ли это, секция уровня табицы
            /// </summary>
            public bool IsMainTable
            {
                get
                {
                    // True for table 0, which covers BODY and HEAD sections, sections outside
                    // HEAD/TABLE/BODY, and a header such as TABLE_0 that parses to zero.
                    return this.Table == 0;
                }
            }
        }

        CommonTypes ct = new CommonTypes();
        /// <summary>
        /// Словарь всех загруженных секции документа
        /// </summary>
        protected Dictionary<string, IniSectionItem> sectionItemsDic;
        /// <summary>
        /// Returns the live dictionary itself, so changes made through it are seen by every lookup
        /// method.
        /// </summary>
        internal Dictionary<string, IniSectionItem> SectionItemsDic
        {
            get
            {
                return this.sectionItemsDic;
            }
        }
        public ZTPDocument()
        {
            // Starts empty: before a load, the FindBy... methods return false or an empty list and
            // GetSectionFieldsDictionary returns null.
            this.sectionItemsDic = new Dictionary<string, IniSectionItem>();
        }
        /// <summary>
        /// Загрузка ztp-документа 
        /// </summary>
        /// <param name="ini_file">поток документа</param>
        public virtual void LoadDocument( Stream ini_file )
        {
            // A null stream is reported as FileNotFoundException with Msg.MsgFieldMatchingMissing,
            // not as ArgumentNullException, so callers must catch that type.
            if ( ini_file == null )
                throw new FileNotFoundException( Msg.MsgFieldMatchingMissing );

            // Sections are added on top of those already loaded, so a header already present from
            // an earlier load makes Dictionary.Add throw ArgumentException.
            ParceZTPSections( ini_file );



            ini_file.Close();

        }
        /// <summary>
        /// перезагрузка документа
        /// </summary>
        /// <param name="ini_file"></param>
        public virtual void ReloadDocument( Stream ini_file )
        {
            if ( ini_file == null )
                throw new FileNotFoundException( Msg.MsgFieldMatchingMissing );
            // Clearing first lets the same template be loaded again without duplicate-key errors.
            // If parsing then throws, the dictionary holds only the sections read up to that
            // point.
            sectionItemsDic.Clear();
            ParceZTPSections( ini_file );



            ini_file.Close();
        }

        /// <summary>
        /// Every section is typed as a string in table 0, and every line that is not a header goes
        /// through field parsing. Lines before the first header are skipped.
        /// </summary>
        public virtual void LoadTemplateFssDocument( Stream ini_file )
        {
            if ( ini_file == null )
                throw new FileNotFoundException( Msg.MsgFieldMatchingMissing );

            // Lines are decoded as windows-1251, and closing this reader at the end also closes
            // ini_file.
            StreamReader sr = new StreamReader( ini_file, Encoding.GetEncoding( "windows-1251" ) );



            string SectionBody = string.Empty;
            string prevSectionName = string.Empty;
            while ( !sr.EndOfStream )
            {
                string strLine = sr.ReadLine();
                // A line counts as a header when it contains both brackets anywhere, not only at
                // its ends, so a field line "KEY=[1]" becomes a section named "KEY=[1" after
                // trimming.
                if ( strLine.Contains( "[" ) && strLine.Contains( "]" ) )//заголовок секции
                {

                    // Trim removes brackets and spaces only at the ends before upper-casing, so "
                    // [Head] " gives "HEAD".
                    string sectionHeader = strLine.Trim( '[', ']', ' ' ).ToUpper( );
                    Type sectionType = typeof( System.String );

                    // The new section is added before the previous body is saved; a repeated
                    // header throws ArgumentException from Dictionary.Add.
                    sectionItemsDic.Add( sectionHeader, new IniSectionItem { ItemType = sectionType, Table = 0 } );
                    if ( prevSectionName != string.Empty )
                    {
                        // The text collected since the previous header is that section's body, and
                        // the new header closes it.
                        sectionItemsDic[ prevSectionName ].SectionBody = SectionBody;
                        SectionBody = string.Empty;
                    }
                    prevSectionName = sectionHeader;
                    continue;
                }
                else if ( prevSectionName != string.Empty )//поля секции или содержимое тега <PRG> или <XSD>
                {

                    // Every line is passed to AddIniSectionField, which ignores lines without '='.
                    // The line is also kept verbatim in the body, ending in CRLF.
                    AddIniSectionField( strLine, sectionItemsDic[ prevSectionName ].SectionFieldsDic );
                    SectionBody += strLine + "\r\n";

                }

            }
            // No following header closes the last section, so its body is stored here; a file with
            // no header leaves the dictionary unchanged.
            if ( prevSectionName != string.Empty )
                sectionItemsDic[ prevSectionName ].SectionBody = SectionBody;
            sr.Close();


            ini_file.Close();
        }
        /// <summary>
        /// Считывание ztp-секций и полей
        /// </summary>
        /// <param name="ztp_file"></param>
        protected virtual void ParceZTPSections( Stream ztp_file )
        {
            // Disposing the reader at the end of the using block also closes ztp_file.
            using ( StreamReader sr = new StreamReader( ztp_file, Encoding.GetEncoding( "windows-1251" ) ) )
            {
                string SectionBody = string.Empty;
                string prevSectionName = string.Empty;
                // Peek returns -1 at the end of the stream, which ends the loop after the last
                // line.
                while ( sr.Peek() >= 0 )
                {
                    string strLine = sr.ReadLine();
                    // Same bracket test as in LoadTemplateFssDocument: any line containing both
                    // '[' and ']' starts a new section.
                    if ( strLine.Contains( "[" ) && strLine.Contains( "]" ) )//заголовок секции
                    {

                        string sectionHeader = strLine.Trim( '[', ']', ' ' ).ToUpper();

                            // Only headers containing HEAD, TABLE or BODY anywhere get a decoded
                            // table number and type; all other headers get the IniSectionItem
                            // defaults.
                            if ( sectionHeader.Contains( "HEAD" ) || sectionHeader.Contains( "TABLE" ) || sectionHeader.Contains( "BODY" ) )
                            {
                                int TabNum = 0;
                                System.Type sectionType = typeof( System.String );
                                // BODY leaves table 0, the same as HEAD. If the header also
                                // contains TABLE, the number parsed below replaces it.
                                if ( sectionHeader.Contains( "BODY" ) )
                                    TabNum = 0;
                                if ( sectionHeader.Contains( "TABLE" ) )
                                {
                                    // The number is read after the last TABLE plus one separator
                                    // character: in "TABLE_12_NUM" the text from index 6 is
                                    // "12_NUM", which gives 12.
                                    int index = sectionHeader.LastIndexOf( "TABLE" );
                                    string strTabNum = string.Empty;
                                    string subNum = sectionHeader.Substring( index + 5 + 1);
                                    // Digits are collected up to the first non-digit, so
                                    // "TABLE_3A" yields 3. With no digit after the separator,
                                    // strTabNum stays empty and int.Parse throws FormatException.
                                    // A header ending exactly in TABLE makes Substring throw
                                    // ArgumentOutOfRangeException.
                                    for (int i = 0; i < subNum.Length; i++)
                                    {
                                        var digit = subNum[i];
                                        int num;
                                        if (!int.TryParse(digit.ToString(), out num))
                                        {
                                            break;
                                        }
                                        strTabNum += digit.ToString();
                                    }

                                    TabNum = int.Parse( strTabNum );

                                }
                                // Type markers are checked in the order NUM, STR, DATE, and a
                                // later match replaces an earlier one. "TABLE_1_NUM" gives Single,
                                // while a header containing both NUM and DATE gives DateTime.
                                if ( sectionHeader.Contains( "NUM" ) )
                                {
                                    sectionType = typeof( System.Single );
                                }
                                if ( sectionHeader.Contains( "STR" ) )
                                {
                                    sectionType = typeof( System.String );
                                }
                                if ( sectionHeader.Contains( "DATE" ) )
                                {
                                    sectionType = typeof( System.DateTime );
                                }

                                // A header seen twice, in this file or in an earlier load, throws
                                // from Dictionary.Add.
                                sectionItemsDic.Add( sectionHeader, new IniSectionItem { ItemType = sectionType, Table = TabNum } );
                            }
                            else
                                sectionItemsDic.Add( sectionHeader, new IniSectionItem() );
                            // prevSectionName is still empty at the first header, so text read
                            // before it is not cleared here and ends up at the start of the first
                            // section's body.
                            if ( prevSectionName != string.Empty )
                            {
                                sectionItemsDic[ prevSectionName ].SectionBody = SectionBody;
                                SectionBody = string.Empty;
                            }
                            prevSectionName = sectionHeader;
                            continue;

                    }

                    else//поля секции или содержимое тега <PRG> или <XSD>
                    {
                        // Lines become fields only in HEAD/TABLE/BODY, TEMPLATE, PARAMETERS and
                        // the listed FIELDS_ sections, matched by substring, so a header such as
                        // FIELDS_F7M_2013_X also qualifies. In any other section, such as
                        // EXPXMLPRG, lines go only into the body.
                        if ( prevSectionName.Contains( "HEAD" ) || prevSectionName.Contains( "TABLE" ) || prevSectionName.Contains( "BODY" ) )
                        {
                            AddIniSectionField( strLine, sectionItemsDic[ prevSectionName ].SectionFieldsDic );
                        }
                        else if ( prevSectionName.Contains( "TEMPLATE" ) )
                        {
                            AddIniSectionField( strLine, sectionItemsDic[ prevSectionName ].SectionFieldsDic );
                        }
                        else if ( prevSectionName.Contains( "FIELDS_F7" ) || prevSectionName.Contains( "FIELDS_F71" ) || prevSectionName.Contains( "FIELDS_F7M" ) || prevSectionName.Contains( "FIELDS_F7_2013" ) || prevSectionName.Contains( "FIELDS_F71_2013" ) || prevSectionName.Contains( "FIELDS_F7M_2013" ) || prevSectionName.Contains( "FIELDS_F2" ) ||
                            prevSectionName.Contains( "FIELDS_F4_1" ) || prevSectionName.Contains( "FIELDS_F4_2" ) || prevSectionName.Contains( "FIELDS_F4_3" ) || prevSectionName.Contains( "FIELDS_F4_4" ) ||
                            prevSectionName.Contains( "FIELDS_F7Q" ) || prevSectionName.Contains( "FIELDS_F7Q1" ) || prevSectionName.Contains( "FIELDS_F5" ) || prevSectionName.Contains( "FIELDS_F6" ) ||
                            prevSectionName.Contains( "FIELDS_F9" ) || prevSectionName.Contains( "FIELDS_F15" ) || prevSectionName.Contains( "FIELDS_F18" ) || prevSectionName.Contains( "PARAMETERS" ) )
                        {
                            AddIniSectionField( strLine, sectionItemsDic[ prevSectionName ].SectionFieldsDic );
                        }
                        // Every non-header line is kept in the body with its original case and any
                        // '*', unlike the field values.
                        SectionBody += strLine + "\r\n";
                    }

                }
                // Stores the final section's body, which no later header closes.
                if ( prevSectionName != string.Empty )
                {
                    sectionItemsDic[ prevSectionName ].SectionBody = SectionBody;
                    SectionBody = string.Empty;
                    prevSectionName = string.Empty;
                }
            }

        }
        /// <summary>
        /// Добавление поля в коллекцию 
        /// </summary>
        /// <param name="result"></param>
        /// <param name="field_dic"></param>
        private void AddIniSectionField( string result, Dictionary<string, string> field_dic )
        {
            // '*' is replaced throughout the line, so the key and the value both carry 'X' in its
            // place.
            result = result.Replace( "\r", "" );
            result = result.Replace( "*", "X" );
            // Splits at the first '=' only: further '=' stay in the value, and a line without '='
            // adds nothing. Example: " rate = 1*2 " gives key "RATE" and value "1X2".
            int EPosition = result.IndexOf( '=' );
            if ( EPosition != -1 )
            {
                string key = result.Substring( 0, EPosition ).Trim().ToUpper();
                string value = result.Remove( 0, EPosition + 1 ).Trim().ToUpper();
                // With CONST after the start of the value, only the text before the first comma is
                // kept, with spaces removed: "A, CONST 1" becomes "A". With no comma, the value
                // is kept as is.
                if ( value.IndexOf( "CONST" ) > 1 && value.IndexOf( "," ) != -1 )
                {
                    // CONST at index 0 or 1 does not trigger the cut, so "CONST,5" is kept whole;
                    // spaces are stripped from the whole value before cutting.
                    value = value.Replace( " ", "" );
                    value = value.Substring( 0, value.IndexOf( "," ) ).Trim().ToUpper();
                }
                // A key repeated within one section keeps the last value read.
                if ( field_dic.ContainsKey( key ) )
                {
                    field_dic[ key ] = value;
                }
                else
                    field_dic.Add( key, value );
            }
        }

        /// <summary>
        /// Sections are picked by a substring of their name. The first one in the dictionary's
        /// enumeration order that holds the key wins. Names are compared case-sensitively against
        /// upper-cased stored text, so callers must pass upper-case names. doc_rek_name is left
        /// unchanged when nothing matches.
        /// </summary>
        public virtual bool FindByExpRekNameInSection(string search_section, string exp_rek_name, ref string doc_rek_name)
        {
            bool ret = false;
            foreach (string section_name in sectionItemsDic.Keys)
            {
                if (section_name.Contains(search_section))
                {
                    IniSectionItem sectionItem = sectionItemsDic[section_name];
                    if (sectionItem.SectionFieldsDic.ContainsKey(exp_rek_name))
                    {
                        doc_rek_name = sectionItem.SectionFieldsDic[exp_rek_name];
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Searches every section, including TEMPLATE, PARAMETERS and FIELDS_ sections;
        /// doc_rek_name stays unchanged on a miss.
        /// </summary>
        public virtual bool FindByExpRekName( string exp_rek_name, ref string doc_rek_name )
        {
            bool ret = false;
            foreach ( string section_name in sectionItemsDic.Keys )
            {
                IniSectionItem sectionItem = sectionItemsDic[ section_name ];
                if ( sectionItem.SectionFieldsDic.ContainsKey( exp_rek_name ) )
                {
                    doc_rek_name = sectionItem.SectionFieldsDic[ exp_rek_name ];
                    ret = true;
                    break;
                }
            }

            return ret;
        }
        /// <summary>
        /// Поиск имени реквизита документа по имени в архиве
        /// </summary>
        /// <param name="exp_rek_name">Имя реквизита в архиве</param>
        /// <param name="doc_rek_name">Имя реквизита документа</param>
        /// <returns></returns>
        public virtual bool FindByExpRekName( string exp_rek_name, out string doc_rek_name, out int tabNum, out Type docType )
        {
            // The out values are preset, so a miss returns null, table 0 and the string type.
            doc_rek_name = null;
            tabNum = 0;
            docType = typeof( String );
            foreach ( string section_name in sectionItemsDic.Keys )
            {
                IniSectionItem sectionItem = sectionItemsDic[ section_name ];
                if ( sectionItem.SectionFieldsDic.ContainsKey( exp_rek_name ) )
                {
                    doc_rek_name = sectionItem.SectionFieldsDic[ exp_rek_name ];
                    tabNum = sectionItem.Table;
                    docType = sectionItem.ItemType;
                    // Returns at the first section holding the key, so a key present in several
                    // sections resolves to whichever comes first in enumeration.
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Словарь полей секции
        /// </summary>
        /// <param name="search_section">Имя секции</param>
        /// <returns></returns>
        public virtual System.Collections.Generic.Dictionary<string, string> GetSectionFieldsDictionary( string search_section )
        {
            // Exact, case-sensitive header match; the returned dictionary is the section's own,
            // not a copy.
            if ( sectionItemsDic.ContainsKey( search_section ) )
                return sectionItemsDic[ search_section ].SectionFieldsDic;
            return null;
        }

        /// <summary>
        /// Поиск имени реквизита документа по имени в архиве
        /// </summary>
        /// <param name="exp_rek_name">Имя реквизита в архиве</param>
        /// <param name="doc_rek_name">Имя реквизита документа</param>
        /// <returns></returns>
        public virtual bool FindByExpRekName( string exp_rek_name, string exp_rek_type_name, ref int Tab, ref Type type, ref string doc_rek_name, ref int digit )
        {
            bool ret = false;

            foreach ( string section_name in sectionItemsDic.Keys )
            {
                // Only HEAD/TABLE/BODY sections are searched, and on a miss every ref argument
                // keeps its incoming value.
                if ( section_name.Contains( "HEAD" ) || section_name.Contains( "TABLE" ) || section_name.Contains( "BODY" ) )
                {
                    IniSectionItem sectionItem = sectionItemsDic[ section_name ];
                    if ( sectionItem.SectionFieldsDic.ContainsKey( exp_rek_name ) )
                    {
                        // Tab and type are overwritten from the section before the type name is
                        // considered.
                        doc_rek_name = sectionItem.SectionFieldsDic[ exp_rek_name ];
                        Tab = sectionItem.Table;
                        type = sectionItem.ItemType;

                        // The search stops here, with digit untouched, in two cases. One is a
                        // DateTime section. The other is a string section whose type name is
                        // outside DGdecimal0..6 and DGdecimal2_P, null included. A Single section,
                        // or a string section named with a DGdecimal type, goes on to the
                        // CommonTypes lookup.
                        if ( type == typeof( DateTime ) ||
                            (type == typeof( String ) && exp_rek_type_name != "DGdecimal0" && exp_rek_type_name != "DGdecimal1" &&
                            exp_rek_type_name != "DGdecimal2" && exp_rek_type_name != "DGdecimal2_P" && exp_rek_type_name != "DGdecimal3" && exp_rek_type_name != "DGdecimal4"
                            && exp_rek_type_name != "DGdecimal5" && exp_rek_type_name != "DGdecimal6" ))
                        {
                            ret = true;
                            break;
                        }
                        // A null or empty type name keeps the section's type, and the method still
                        // returns true.
                        if ( !string.IsNullOrEmpty( exp_rek_type_name ) )
                        {
                            Type _type1 = null;
                            // A type name found directly in CommonTypes.CommonTypesDic replaces
                            // type. A DGdecimal name also sets digit to the number in the name:
                            // DGdecimal3 gives 3 and DGdecimal2_P gives 2. Other names leave digit
                            // as passed.
                            if ( CommonTypes.CommonTypesDic.ContainsKey( exp_rek_type_name ) )//DGdate
                            {
                                _type1 = CommonTypes.CommonTypesDic[ exp_rek_type_name ];
                                if ( type != _type1 )
                                {
                                    type = _type1;
                                }
                                if ( exp_rek_type_name == "DGdecimal0" )
                                {
                                    digit = 0;
                                }
                                else if ( exp_rek_type_name == "DGdecimal1" )
                                {
                                    digit = 1;
                                }
                                else if ( exp_rek_type_name == "DGdecimal2" )
                                {
                                    digit = 2;
                                }
                                else if ( exp_rek_type_name == "DGdecimal2_P" )
                                {
                                    digit = 2;
                                }
                                else if ( exp_rek_type_name == "DGdecimal3" )
                                {
                                    digit = 3;
                                }
                                else if ( exp_rek_type_name == "DGdecimal4" )
                                {
                                    digit = 4;
                                }
                                else if ( exp_rek_type_name == "DGdecimal5" )
                                {
                                    digit = 5;
                                }
                                else if ( exp_rek_type_name == "DGdecimal6" )
                                {
                                    digit = 6;
                                }
                            }
                            else if ( CommonTypes.CommonTypeNames.ContainsKey( exp_rek_type_name ) )//DGT_Date
                            {
                                // Otherwise the name is first mapped through
                                // CommonTypes.CommonTypeNames and the mapped name is handled the
                                // same way; a name in neither dictionary leaves type as the
                                // section's.
                                string assoName = CommonTypes.CommonTypeNames[ exp_rek_type_name ];
                                if ( CommonTypes.CommonTypesDic.ContainsKey( assoName ) )//DGdate
                                {
                                    _type1 = CommonTypes.CommonTypesDic[ assoName ];
                                    if ( type != _type1 )
                                    {
                                        type = _type1;
                                    }
                                    if ( assoName == "DGdecimal0" )
                                    {
                                        digit = 0;
                                    }
                                    else if ( assoName == "DGdecimal1" )
                                    {
                                        digit = 1;
                                    }
                                    else if ( assoName == "DGdecimal2" )
                                    {
                                        digit = 2;
                                    }
                                    else if ( assoName == "DGdecimal2_P" )
                                    {
                                        digit = 2;
                                    }
                                    else if ( assoName == "DGdecimal3" )
                                    {
                                        digit = 3;
                                    }
                                    else if ( assoName == "DGdecimal4" )
                                    {
                                        digit = 4;
                                    }
                                    else if ( assoName == "DGdecimal5" )
                                    {
                                        digit = 5;
                                    }
                                    else if ( assoName == "DGdecimal6" )
                                    {
                                        digit = 6;
                                    }
                                }
                            }
                        }
                        // Reached whenever the key was found, whether or not the type name
                        // resolved.
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Поиск по имени реквизита документа его значения
        /// </summary>
        /// <param name="doc_rek_name">Имя реквизита документа</param>
        /// <returns></returns>
        public virtual List<string> FindByDocRekName( string doc_rek_name, ref int Tab, ref Type type )
        {
            // Reverse lookup: the first HEAD/TABLE/BODY section whose values contain doc_rek_name
            // supplies every key mapped to that value. For example, A=X and B=X give [A, B]. Later
            // sections are not checked.
            List<string> ret = new List<string>();
            foreach ( string section_name in sectionItemsDic.Keys )
            {
                if ( section_name.Contains( "HEAD" ) || section_name.Contains( "TABLE" ) || section_name.Contains( "BODY" ) )
                {
                    IniSectionItem sectionItem = sectionItemsDic[ section_name ];
                    // Values are stored upper-cased, so a lower-case doc_rek_name never matches.
                    if ( sectionItem.SectionFieldsDic.ContainsValue( doc_rek_name ) )
                    {
                        foreach ( string key in sectionItem.SectionFieldsDic.Keys )
                        {
                            if ( sectionItem.SectionFieldsDic[ key ] == doc_rek_name )
                            {
                                ret.Add( key );
                            }
                        }
                        // Tab and type change only on a match; an empty list means both refs keep
                        // their incoming values.
                        Tab = sectionItem.Table;
                        type = sectionItem.ItemType;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Поиск по имени реквизита документа его значения
        /// </summary>
        /// <param name="doc_rek_name">Имя реквизита документа</param>
        /// <returns></returns>
        public virtual List<string> FindByDocRekNameNoHEAD( string doc_rek_name, ref int Tab, ref Type type )
        {
            List<string> ret = new List<string>();
            foreach ( string section_name in sectionItemsDic.Keys )
            {
                // Unlike FindByDocRekName, a section named only with HEAD is skipped; a name
                // containing HEAD together with TABLE or BODY is still searched.
                if ( section_name.Contains( "TABLE" ) || section_name.Contains( "BODY" ) )
                {
                    IniSectionItem sectionItem = sectionItemsDic[ section_name ];
                    if ( sectionItem.SectionFieldsDic.ContainsValue( doc_rek_name ) )
                    {
                        foreach ( string key in sectionItem.SectionFieldsDic.Keys )
                        {
                            if ( sectionItem.SectionFieldsDic[ key ] == doc_rek_name )
                            {
                                ret.Add( key );
                            }
                        }
                        Tab = sectionItem.Table;
                        type = sectionItem.ItemType;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Тело архивной секции [EXPXMLPRG]
        /// </summary>
        public virtual string GetExportBody
        {
            get
            {
                // Exact header EXPXMLPRG. The body is its raw lines, each ending in CRLF, and an
                // absent section gives an empty string rather than null.
                if ( sectionItemsDic.ContainsKey( "EXPXMLPRG" ) )
                    return sectionItemsDic[ "EXPXMLPRG" ].SectionBody;
                return string.Empty;
            }
        }
        /// <summary>
        /// Тело архивной секции [IMPXMLPRG]
        /// </summary>
        public virtual string GetImportBody
        {
            get
            {
                // Same rule for IMPXMLPRG. After LoadDocument or ReloadDocument, if this is the
                // first section, any text before the first header appears at the start of its
                // body.
                if ( sectionItemsDic.ContainsKey( "IMPXMLPRG" ) )
                    return sectionItemsDic[ "IMPXMLPRG" ].SectionBody;
                return string.Empty;
            }
        }


    }

}
