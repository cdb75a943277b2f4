namespace MELVILIA.Document.MetaInfo
{
    /// <summary>
    /// Kind of a document property. The upper-case and short names are the names the templates
    /// and the exchange code use for the same kinds; Boolean, Double and Long are the script's
    /// variant kinds, kept apart from Bool, Float and Integer.
    /// </summary>
    public enum TypeProperty
    {
        None = 0,
        typeText = 1,
        typeLong = 2,
        typeFloat = 3,
        typeBool = 4,
        typeDate = 5,
        typeDateTime = 6,
        typeTime = 7,
        typeGuid = 8,
        typeTable = 9,
        typeEvaluation = 10,
        typeVBDictionary = 11,
        Boolean = 12,
        Double = 13,
        Long = 14,
        /// <summary>A link to a large object kept outside the document.</summary>
        BLOB = 15,
        /// <summary>Dictionary whose values are grouped.</summary>
        SPRAV_GRP = 16,

        String = typeText, STRING = typeText, Str = typeText,
        Integer = typeLong, LONG = typeLong, IntNum = typeLong,
        Float = typeFloat, FLOAT = typeFloat, Numeric = typeFloat, NUMERIC = typeFloat, Num = typeFloat, DECIMAL = typeFloat,
        Bool = typeBool, BOOL = typeBool,
        Date = typeDate, DATE = typeDate,
        DateTime = typeDateTime, DATETIME = typeDateTime,
        Time = typeTime, TIME = typeTime,
        Table = typeTable, TABLE = typeTable, Arr = typeTable,
        Dictionary = typeVBDictionary, Dict = typeVBDictionary, SPRAV = typeVBDictionary, Dic = typeVBDictionary, DICTIONARY = typeVBDictionary,
    }
}
