namespace MELVILIA.Common.Encoding
{
    /// <summary>Code pages of the documents: RTF and exchange files are written in Windows-1251 unless they say otherwise.</summary>
    public static class CodePages
    {
        public const int Default = 1251;

        /// <summary>The encoding of a code page number, or Windows-1251 when the number is unknown.</summary>
        public static System.Text.Encoding Get(int codePage)
        {
            try
            {
                return System.Text.Encoding.GetEncoding(codePage);
            }
            catch (System.ArgumentException)
            {
                return System.Text.Encoding.GetEncoding(Default);
            }
            catch (System.NotSupportedException)
            {
                return System.Text.Encoding.GetEncoding(Default);
            }
        }
    }
}
