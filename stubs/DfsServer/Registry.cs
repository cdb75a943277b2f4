// Stand-in for the tax authority's registration gate (see Program.cs): documents posted from one
// taxpayer to another, encrypted for the gate's own certificate. The gate opens each, checks that
// its signer holds the sender's code, registers it under a number and keeps it for the
// recipient, who lists and loads it (encrypted again for the certificate the recipient gives,
// with a ticket computed from the document's id, parties, number and time) and marks it
// processed by sending that ticket back signed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Loopback;

namespace DfsServer
{
	class Registry
	{
		public const string OK = "SWINED_OK", InvalidSign = "SWINED_INVALID_SIGN", InvalidData = "SWINED_INVALID_DATA", NotFound = "SWINED_NOT_FOUND";

		public class Doc
		{
			public int DocCd, SenderDept, RecipientDept, Task;
			public string DocType, DocId, OriginalDocId, SenderEDRPOU, RecipientEDRPOU;
			public byte[] Plain, Ticket;
			public DateTime Income, Deliver;
			public bool Marked;
		}

		public class InDoc
		{
			public string EDRPOU, DocId, OriginalDocId;
			public int Dept, Task;
			public byte[] Document;
		}

		readonly object _Lock = new object();
		readonly List<Doc> _Docs = new List<Doc>();
		public readonly X509Certificate Cert;
		readonly AsymmetricKeyParameter _Key;

		public Registry()
		{
			Cert = Wire.NewIdentity("DFS RK gate", out _Key);
		}

		/// <summary>Registers the documents, all or none; errorDocIdx names the one refused.</summary>
		public string Post(string edrpou, int dept, string docsType, List<InDoc> docs, out int errorDocIdx)
		{
			var now = DateTime.Now;
			var made = new List<Doc>();
			lock (_Lock)
			{
				for (errorDocIdx = 0; errorDocIdx < docs.Count; errorDocIdx++)
				{
					var d = docs[errorDocIdx];
					var plain = Wire.Decrypt(d.Document, Cert, _Key);
					if (plain == null || string.IsNullOrEmpty(d.DocId) || string.IsNullOrEmpty(d.EDRPOU))
						return InvalidData;
					if (!Wire.Holds(Signed.Open(plain)?.Cert, edrpou))
						return InvalidSign;
					// An answer goes back to the sender of the document it answers.
					if (docsType == "Response" && !_Docs.Any(o => o.DocType == "Original" && o.DocId == d.OriginalDocId
						&& o.SenderEDRPOU == d.EDRPOU && o.RecipientEDRPOU == edrpou))
						return NotFound;
					var doc = new Doc
					{
						DocCd = _Docs.Count + made.Count + 1, DocType = docsType, DocId = d.DocId, OriginalDocId = d.OriginalDocId, Task = d.Task,
						SenderEDRPOU = edrpou, SenderDept = dept, RecipientEDRPOU = d.EDRPOU, RecipientDept = d.Dept, Plain = plain, Income = now,
					};
					doc.Ticket = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><Ticket><DocId>" + SecurityElement.Escape(doc.DocId)
						+ "</DocId><RegNum>" + doc.DocCd + "</RegNum><Sender>" + SecurityElement.Escape(edrpou) + "</Sender><Recipient>"
						+ SecurityElement.Escape(d.EDRPOU) + "</Recipient><Registered>" + now.ToString("yyyy-MM-ddTHH:mm:ss") + "</Registered></Ticket>");
					made.Add(doc);
				}
				_Docs.AddRange(made);
			}
			errorDocIdx = 0;
			return OK;
		}

		/// <summary>The documents waiting for the recipient (of its department, or of all).</summary>
		public string List(string edrpou, int dept, bool procAllDepts, out List<Doc> list)
		{
			lock (_Lock)
				list = _Docs.Where(d => !d.Marked && d.RecipientEDRPOU == edrpou && (procAllDepts || d.RecipientDept == dept)).ToList();
			return OK;
		}

		/// <summary>The documents asked for, each and its ticket encrypted for the certificate given.</summary>
		public string Load(string edrpou, List<KeyValuePair<int, string>> ids, byte[] cert, out List<Doc> portion)
		{
			portion = null;
			var to = Wire.ReadCert(cert);
			if (!Wire.Holds(to, edrpou))
				return InvalidSign;
			var now = DateTime.Now;
			var res = new List<Doc>();
			lock (_Lock)
			{
				foreach (var id in ids)
				{
					var d = _Docs.FirstOrDefault(x => x.DocCd == id.Key && x.DocType == id.Value && x.RecipientEDRPOU == edrpou && !x.Marked);
					if (d == null)
						return NotFound;
					if (d.Deliver == DateTime.MinValue)
						d.Deliver = now;
					res.Add(d);
				}
			}
			portion = res.Select(d => new Doc
			{
				DocCd = d.DocCd, DocType = d.DocType, DocId = d.DocId, OriginalDocId = d.OriginalDocId, Task = d.Task, SenderEDRPOU = d.SenderEDRPOU,
				SenderDept = d.SenderDept, RecipientEDRPOU = d.RecipientEDRPOU, RecipientDept = d.RecipientDept, Income = d.Income, Deliver = d.Deliver,
				Plain = Wire.Encrypt(d.Plain, Cert, _Key, to), Ticket = Wire.Encrypt(d.Ticket, Cert, _Key, to),
			}).ToList();
			return OK;
		}

		/// <summary>Marks documents processed: each ticket signed by the recipient, encrypted for the gate.</summary>
		public string Mark(List<Doc> docs, out int errorDocIdx)
		{
			lock (_Lock)
			{
				var found = new List<Doc>();
				for (errorDocIdx = 0; errorDocIdx < docs.Count; errorDocIdx++)
				{
					var m = docs[errorDocIdx];
					var d = _Docs.FirstOrDefault(x => x.DocCd == m.DocCd && x.DocType == m.DocType && x.DocId == m.DocId && !x.Marked);
					if (d == null)
						return NotFound;
					var signed = Wire.Decrypt(m.Ticket, Cert, _Key);
					if (signed == null)
						return InvalidData;
					var ticket = Signed.Open(signed);
					if (ticket == null || !ticket.Content.SequenceEqual(d.Ticket) || !Wire.Holds(ticket.Cert, d.RecipientEDRPOU))
						return InvalidSign;
					found.Add(d);
				}
				found.ForEach(d => d.Marked = true);
			}
			errorDocIdx = 0;
			return OK;
		}
	}
}
