/*
 * Data types for the receive calls: the JSON shapes of the remote service's list and document
 * responses, and the result objects that GetRcvList and ReceiveDoc return to Receive.
 */
using System;
using System.Collections.Generic;
using LibEdi.Service.Models.Xchg;
using Newtonsoft.Json;
using Edi.Models.Xchg;
using Edi.Models;

namespace LibEdi.Service.Models.ETtn
{
	#region Receiver

	/// <summary>
	/// Result is the success flag the receiver checks; Message explains a failure and stays null on
	/// success.
	/// </summary>
	[Serializable]
	public class ETtnCbdCallResult
	{
		public bool Result { get; set; }

		public string Message { get; set; }
	}
	
	/// <summary>
	/// Every field, the timestamp included, is kept as the string sent and copied unchanged into
	/// ETtnRcvListItem.
	/// </summary>
	[Serializable]
	public class ETtnCbdRcvListItem
	{
		[JsonProperty("actorEdrpou")]
		public string ActorEdrpou { get; set; }

		[JsonProperty("documentId")]
		public string DocumentId { get; set; }

		[JsonProperty("eventType")]
		public string EventType { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("objectId")]
		public string ObjectId { get; set; }

		[JsonProperty("objectState")]
		public string ObjectState { get; set; }

		[JsonProperty("objectType")]
		public string ObjectType { get; set; }

		[JsonProperty("timestamp")]
		public string Timestamp { get; set; }
	}

	[Serializable]
	public class ETtnCbdRcvList : ETtnCbdCallResult
	{
		public List<ETtnCbdRcvListItem> Items { get; set; }
	}
	
	[Serializable]
	public class ETtnCbdRcvDoc : ETtnCbdCallResult
	{
		/// <summary>
		/// Data holds the downloaded document bytes; Type, MimeType and Url are copied from the
		/// document response.
		/// </summary>
		public byte[] Data { get; set; }

		public string Type { get; set; }

		public string MimeType { get; set; }

		public string Url { get; set; }
	}

	class ETtnCbdRcvDocReq
	{
		[JsonProperty("edrpou")]
		public string Edrpou { get; set; }
	}

	class ETtnCbdRcvDocItemResp
	{
		[JsonProperty("mimeType")]
		public string MimeType { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("url")]
		public string Url { get; set; }
	}

	class ETtnCbdRcvDocResp
	{
		/// <summary>
		/// The token is passed along with Url to download the document.
		/// </summary>
		[JsonProperty("document")]
		public ETtnCbdRcvDocItemResp Doc { get; set; }

		[JsonProperty("token")]
		public string Token { get; set; }
	}
	#endregion
}
