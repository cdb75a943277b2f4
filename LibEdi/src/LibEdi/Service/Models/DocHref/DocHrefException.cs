/*
 * Two exception types for document actions: one with no extra data, and one for publish
 * preparation that carries an Errors code beside its message.
 */
using System;
using Edi.Models;

namespace LibEdi.Service.Models.DocHref
{
    public class DocHrefSignSettingsException : Exception
    {
    }

    public class PrepareDocToPublishException : Exception
    {
        #region Properties

        public Errors Code
        {
            get;
            set;
        }

        #endregion

        #region .ctr

        public PrepareDocToPublishException(string msg, Errors code) : base(msg)
        {
			Code = code;
        }

        #endregion

    }
}
