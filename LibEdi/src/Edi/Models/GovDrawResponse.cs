/*
 * Response type that adds an array of bitmap images to ResponseBase.
 */
using Edi.Models.Xchg;
using System.Drawing;
using System.Xml.Serialization;

namespace Edi.Models
{
    public class GovDrawResponse : ResponseBase
    {
        /// <summary>
        /// Null until assigned, because no default array is created.
        /// </summary>
        public Bitmap[] Images { get; set; }
    }
}
