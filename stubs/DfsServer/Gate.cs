// Stand-in for the tax authority's document gate (see Program.cs): a mailbox. A sent packet is
// kept, and a receipt computed from it (its file name, the taxpayer code of its transport header
// and the time it came) waits in that taxpayer's mailbox until the taxpayer deletes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Loopback;

namespace DfsServer
{
	class Gate
	{
		public const string OK = "GATE_OK", InvalidSign = "GATE_INVALID_SIGN", InvalidData = "GATE_INVALID_DATA", NotFound = "GATE_NOT_FOUND";

		class Message
		{
			public string Id, Code, EMail, FileName;
			public byte[] Data;
		}

		readonly object _Lock = new object();
		readonly List<Message> _Packets = new List<Message>();
		readonly List<Message> _Mailbox = new List<Message>();
		int _Last;

		/// <summary>Keeps a packet (transport header with FILENAME and EDRPOU, then the document) and posts its receipt.</summary>
		public string Send(string fileName, string senderEMail, byte[] data)
		{
			var hd = Wire.Header(data, out var doc);
			if (hd == null || !hd.TryGetValue("EDRPOU", out var code) || !hd.TryGetValue("FILENAME", out var name)
				|| string.IsNullOrEmpty(code) || name != fileName || doc.Length == 0)
				return InvalidData;
			var now = DateTime.Now;
			lock (_Lock)
			{
				var id = (++_Last).ToString(CultureInfo.InvariantCulture);
				_Packets.Add(new Message { Id = id, Code = code, EMail = senderEMail, FileName = fileName, Data = data });
				var kvt = fileName + ".KVT";
				_Mailbox.Add(new Message
				{
					Id = code + "-" + id, Code = code, EMail = senderEMail, FileName = kvt,
					Data = Wire.Header(new Dictionary<string, string>
					{
						{ "FILENAME", kvt }, { "EDRPOU", code }, { "SND_DATE", now.ToString("yyyyMMddHHmmss") },
						{ "KVTNUM", "1" }, { "FINKVT", "0" }, { "DOCRNN", id }, { "DOCRDT", now.ToString("yyyyMMddHHmmss") },
					}, Wire.Enc.GetBytes(Receipt(code, fileName, id, now))),
				});
			}
			return OK;
		}

		/// <summary>The first receipt (form J1499101) to a packet.</summary>
		static string Receipt(string code, string fileName, string regNum, DateTime time)
		{
			return "<?xml version=\"1.0\" encoding=\"windows-1251\"?><DECLAR><DECLARHEAD><TIN>" + SecurityElement.Escape(code)
				+ "</TIN><C_DOC>J14</C_DOC><C_DOC_SUB>991</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER></DECLARHEAD><DECLARBODY>"
				+ "<HRESULT>Документ " + SecurityElement.Escape(fileName) + " отримано " + time.ToString("dd.MM.yyyy HH:mm:ss")
				+ ", реєстраційний номер " + regNum + "</HRESULT><T1RXXXXG1S>" + SecurityElement.Escape(fileName)
				+ "</T1RXXXXG1S><HSENDER>" + SecurityElement.Escape(code) + "</HSENDER></DECLARBODY></DECLAR>";
		}

		/// <summary>The ids of the messages for the taxpayer code signed, of packets sent from senderEmail when given.</summary>
		public string GetMessagesEx(byte[] signedEDRPOU, string senderEmail, out string[] messagesList)
		{
			messagesList = null;
			var signed = Signed.Open(signedEDRPOU);
			var code = signed == null ? null : Wire.Enc.GetString(signed.Content).Trim();
			if (!Wire.Holds(signed?.Cert, code))
				return InvalidSign;
			lock (_Lock)
				messagesList = _Mailbox.Where(m => m.Code == code && (string.IsNullOrEmpty(senderEmail) || string.Equals(m.EMail, senderEmail, StringComparison.OrdinalIgnoreCase)))
					.Select(m => m.Id).ToArray();
			return OK;
		}

		/// <summary>The message of the id signed, when it is in the signer's mailbox.</summary>
		Message Find(byte[] signedMsgId, out string result)
		{
			var signed = Signed.Open(signedMsgId);
			result = signed == null ? InvalidSign : NotFound;
			if (signed == null)
				return null;
			var id = Wire.Enc.GetString(signed.Content).Trim();
			var m = _Mailbox.FirstOrDefault(x => x.Id == id);
			if (m != null && !Wire.Holds(signed.Cert, m.Code))
				result = InvalidSign;
			else if (m != null)
				result = OK;
			return result == OK ? m : null;
		}

		public string Receive(byte[] signedMsgId, out string fileName, out byte[] messageData)
		{
			lock (_Lock)
			{
				var m = Find(signedMsgId, out var result);
				fileName = m?.FileName;
				messageData = m?.Data;
				return result;
			}
		}

		public string Delete(byte[] signedMsgId)
		{
			lock (_Lock)
			{
				var m = Find(signedMsgId, out var result);
				if (m != null)
					_Mailbox.Remove(m);
				return result;
			}
		}
	}
}
