/*
 * Request to build an XML document from a body and from tables keyed by an integer, each table an
 * array of name-value rows.
 */
using System.Collections.Generic;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    /// Запит на створення XML документа з даними
    /// </summary>
    public class ETtnMakeXmlDocReq : ModelBase
    {
        public byte[] Body { get; set; }

        public Dictionary<int, Dictionary<string, string>[]> Tables { get; set; }

        /// <summary>
        /// errStr is set to null just before it is tested, so validation always returns true.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return string.IsNullOrEmpty(errStr);
        }
    }
}
