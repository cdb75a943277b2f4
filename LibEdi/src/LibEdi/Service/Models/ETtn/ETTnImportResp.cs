/*
 * Response that also carries the send data read by GetSendData.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.ETtn
{
	internal class ETtnImportResp : ResponseBase
	{
		public ETtnDocSendData SendData { get; set; }
	}
}
