/*
 * Reads and writes a transport header block: a fixed signature, a 4-byte header length, header
 * text made of key=value lines in code page 1251, and, on incoming blocks, a trailing payload.
 * ParseBlock clears the struct, checks the signature and the length, copies the payload into
 * outBuf and passes each header line to SafeAdd, which maps known keys onto fields. MakeBlock goes
 * the other way. HDString collects the fields that are set, SendPrepare runs that text through a
 * native routine together with a COM-visible ChkProxy, and the result is framed with the signature
 * and length. GetDefault fills in what an outgoing header starts with from its arguments and
 * configuration.
 */
using System;
using System.Text;
using MELVILIA.Common;
using MELVILIA.Config;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace LibEdi
{
	/// <summary>
	/// A struct built with new TTransHd() has null strings, but once ParseBlock has run they are
	/// String.Empty, because Clear runs first.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	[Serializable]
	public struct TTransHd
	{
		/// <summary>
		/// The trailing \x0 escape makes the signature 19 characters long, so the length field
		/// always sits at byte offset 19 and the header text starts at offset 23.
		/// </summary>
		private static readonly string TRANS_SIGN = "ZPOSTTRANSPORTABLE\x0";
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string EDRPOU;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
		public string DEPT;
		
		public string RCV_NAME;
		
		public string SND_NAME;
		
		public string PRG_ID;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string RCV_EDRPOU;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
		public string RCV_DEPT;
		
		[MarshalAs(UnmanagedType.I4)]
		public TZPMsgType DOC_TYPE;
		
		public Int32 REQ_DCTP;
		
		public Int16 ANSW_STT;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		public string FILENAME;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
		public string ANSWERID;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string REGNUM;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 251)]
		public string SUBJECT;
		
		/// <summary>
		/// Holds an OLE Automation date. MakeBlock sends it only when the whole-day part is
		/// non-zero, so 0.5 is dropped just like 0.
		/// </summary>
		public Double DATE_BEG;
		
		public Double DATE_END;
		
		public Int16 RESULT;
		
		public Int16 KVTNUM;
		
		public Int16 BYSO;
		
		public Int16 FINKVT;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)]
		public string PRG_TYPE;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
		public string PRG_VER;
		
		public string SYS_INFO;
		
		/// <summary>
		/// Only ParseBlock fills this field, and MakeBlock never writes it.
		/// </summary>
		private Int64 CNCODE;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string RESADD;
		
		public Int16 Tunnel;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)]
		public string MPHONE;
		
		public Int32 RCV_STATUS;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string SDO_EDRPOU;
		
		public Int32 GET_MSGTYPE;
		
		public Int32 IS_EDI;
		
		public string PortalCode;
		
		public string CharCode;

		public string GLOBALTMPLID;

		/// <summary>
		/// в случае запроса на получение списка КВТ с сервиса передается имя передаваемого файла
		/// </summary>
		public string GET_KVT_FILENAME;
		
		public string DOC_NAME;
		public string DOC_DATE;
		public string DOC_NUMBER;
		public string CONTACT_EMAIL;
		public string EXPRESS_NOTIF;

		public Int64 DBID;
		/// <summary>
		/// Null means absent. MakeBlock sends any non-null value, so 0 is still written.
		/// </summary>
		public Int64? VER_DATA;

		public Int32 ONLYHREF;
		public Int32 KVTTYPE;


		
		public static TTransHd GetDefault(string prgType, string prgVer, string apiPrgType, string apiPrgVer, TZPMsgType docType)
		{
			TTransHd x = new TTransHd();

			x.DOC_TYPE = docType;

			x.PRG_TYPE = prgType;
			x.PRG_VER = prgVer;

			// The comparison is ordinal and case-sensitive. For prgType "A", apiPrgType "B" and
			// apiPrgVer "2", SYS_INFO becomes "B/2". When the two types match it stays null and
			// MakeBlock leaves it out.
			if (prgType != apiPrgType)
				x.SYS_INFO = apiPrgType + "/" + apiPrgVer;

			x.SDO_EDRPOU = Cfg.SDO.EDRPOU;

			x.DBID = Cfg.SDO.DbId;

			return x;
		}

		/// <summary>
		/// Strings become String.Empty rather than null. Because ParseBlock calls this first, keys
		/// missing from a block leave blank fields instead of values from an earlier parse.
		/// </summary>
		public void Clear()
		{
			this.EDRPOU = String.Empty;
			this.DEPT = String.Empty;
			this.RCV_NAME = String.Empty;
			this.SND_NAME = String.Empty;
			this.PRG_ID = String.Empty;
			this.RCV_EDRPOU = String.Empty;
			this.RCV_DEPT = String.Empty;
			this.DOC_TYPE = TZPMsgType.enZPMsgNot;
			this.REQ_DCTP = 0;
			this.ANSW_STT = 0;
			this.FILENAME = String.Empty;
			this.ANSWERID = String.Empty;
			this.REGNUM = String.Empty;
			this.SUBJECT = String.Empty;
			this.DATE_BEG = 0;
			this.DATE_END = 0;
			this.RESULT = 0;
			this.KVTNUM = 0;
			this.BYSO = 0;
			this.FINKVT = 0;
			this.PRG_TYPE = String.Empty;
			this.PRG_VER = String.Empty;
			this.SYS_INFO = String.Empty;
			this.CNCODE = 0;
			this.RESADD = String.Empty;
			this.Tunnel = 0;
			this.MPHONE = String.Empty;
			this.RCV_STATUS = 0;
			this.GET_MSGTYPE = 0;
			this.IS_EDI = 0;
			this.GET_KVT_FILENAME = String.Empty;
			this.PortalCode = String.Empty;
			this.GLOBALTMPLID = String.Empty;
			this.DOC_NAME = String.Empty;
			this.DOC_DATE = String.Empty;
			this.DOC_NUMBER = String.Empty;
			this.CONTACT_EMAIL = String.Empty;
			this.EXPRESS_NOTIF = String.Empty;
			this.DBID = 0;
			this.VER_DATA = null;
			this.ONLYHREF = 0;
		}

		public bool ParseBlock(byte[] block, out byte[] outBuf)
		{
			Clear();
			outBuf = null;

			// A valid block needs at least 23 bytes: the 19-byte signature plus the 4-byte length.
			if (block.Length < TRANS_SIGN.Length + 4)
				return false;

			byte[] sign = new byte[TRANS_SIGN.Length];
			for (int i = 0; i < TRANS_SIGN.Length; ++i)
				sign[i] = block[i];

			// Code page 1251 maps each byte to one character, so this compares the first 19 bytes
			// to the signature one by one, including its terminating zero.
			if (Encoding.GetEncoding(1251).GetString(sign) != TRANS_SIGN)
				return false;

			int pos = TRANS_SIGN.Length;
			// BitConverter reads in host byte order, while the BinaryWriter in MakeBlock always
			// writes little-endian.
			Int32 hd_len = BitConverter.ToInt32(block, pos);

			// Take a 38-byte block with hd_len 10. At most 38 - 23 = 15 header bytes fit, so 10
			// passes, while 16 or a negative value returns false with outBuf still null.
			if (hd_len < 0 || hd_len > block.Length - TRANS_SIGN.Length - 4)
				return false;

			pos += 4;
			// Whatever follows the header is payload. In the 38-byte example, ex_len = 38 - 19 - 4
			// - 10 = 5, copied from offset 23 + 10 = 33.
			int ex_len = block.Length - TRANS_SIGN.Length - 4 - hd_len;
			outBuf = new byte[ex_len];
			Array.Copy(block, pos + hd_len, outBuf, 0, ex_len);

			var enc = Encoding.GetEncoding(1251);

			int st_pt = pos;
			int ed_pt = pos;
			// Any byte below a space ends a line, so CR, LF, tab and NUL all do. A CRLF pair
			// leaves an empty segment between the two bytes, and the Length check below skips it.
			while (ed_pt < pos + hd_len)
			{
				if (enc.GetString(block, ed_pt, 1)[0] < ' ')
				{
					var str = enc.GetString(block, st_pt, ed_pt - st_pt).Trim();

					if (str.Length > 0)
					{
						// Splitting stops at the first '=', so "SUBJECT=a=b" gives the value
						// "a=b". Lines without '=' are ignored.
						var kv = str.Split(new[] { '=' }, 2);

						if (kv.Length > 1)
							SafeAdd(kv[0].Trim(), kv[1].Trim());
					}

					// The next line starts after the terminator byte, which never becomes part of
					// a key or value.
					st_pt = ed_pt + 1;
				}

				++ed_pt;
			}

			// Handles final text that has no terminator byte before the header ends.
			if (st_pt < ed_pt)
			{
				var tk = enc.GetString(block, st_pt, ed_pt - st_pt).Split(new[] { '=' }, 2); 
				
				if (tk.Length > 1)
					SafeAdd(tk[0].Trim(), tk[1].Trim());
			}

			return true;
		}

		/// <summary>
		/// DOC_TYPE, FILENAME and EDRPOU are always written, even when empty or null (a null value
		/// gives "FILENAME="). Every other key is written only when non-empty or non-zero. The
		/// block never carries a payload.
		/// </summary>
		public byte[] MakeBlock()
		{
			HDString hd = new HDString();
			hd.Append("DOC_TYPE", ((int)this.DOC_TYPE).ToString());
			hd.Append("FILENAME", this.FILENAME);

			if (!String.IsNullOrEmpty(this.ANSWERID))
				hd.Append("ANSWERID", this.ANSWERID);

			hd.Append("EDRPOU", this.EDRPOU);

			if (!String.IsNullOrEmpty(this.DEPT))
				hd.Append("DEPT", this.DEPT);

			if (!String.IsNullOrEmpty(this.RCV_NAME))
				hd.Append("RCV_NAME", this.RCV_NAME);

			if (!String.IsNullOrEmpty(this.SND_NAME))
				hd.Append("SND_NAME", this.SND_NAME);

			if (!String.IsNullOrEmpty(this.PRG_ID))
				hd.Append("PRG_ID", this.PRG_ID);

			if (!String.IsNullOrEmpty(this.RCV_EDRPOU))
				hd.Append("RCV_EDRPOU", this.RCV_EDRPOU);

			if (!String.IsNullOrEmpty(this.RCV_DEPT))
				hd.Append("RCV_DEPT", this.RCV_DEPT);

			if (this.REQ_DCTP != 0)
				hd.Append("REQ_DCTP", this.REQ_DCTP.ToString());

			if (this.ANSW_STT != 0)
				hd.Append("ANSW_STT", this.ANSW_STT.ToString());

			if (!String.IsNullOrEmpty(this.SUBJECT))
				hd.Append("SUBJECT", this.SUBJECT);

			// The escaped dots are literal, so the separator is a dot whatever the current
			// culture. ParseBlock accepts this dd.MM.yyyy form back.
			if ((int)DATE_BEG != 0)
				hd.Append("DATE_BEG", DateTime.FromOADate(this.DATE_BEG).ToString("dd\\.MM\\.yyyy"));

			if ((int)DATE_END != 0)
				hd.Append("DATE_END", DateTime.FromOADate(this.DATE_END).ToString("dd\\.MM\\.yyyy"));

			if (this.RESULT != 0)
				hd.Append("RESULT", this.RESULT.ToString());

			if (!String.IsNullOrEmpty(this.SDO_EDRPOU))
				hd.Append("SDO_EDRPOU", this.SDO_EDRPOU);

			if (!String.IsNullOrEmpty(this.PRG_TYPE))
				hd.Append("PRG_TYPE", this.PRG_TYPE);

			if (!String.IsNullOrEmpty(this.PRG_VER))
				hd.Append("PRG_VER", this.PRG_VER);

			if (!String.IsNullOrEmpty(this.SYS_INFO))
				hd.Append("SYS_INFO", this.SYS_INFO);

			if (this.GET_MSGTYPE != 0)
				hd.Append("GET_MSGTYPE", this.GET_MSGTYPE.ToString());

			if (this.IS_EDI != 0)
				hd.Append("IS_EDI", this.IS_EDI.ToString());

			if (!String.IsNullOrEmpty(this.PortalCode))
				hd.Append("PORTAL", this.PortalCode);

			if (!String.IsNullOrEmpty(this.GET_KVT_FILENAME))
				hd.Append("GET_KVT_FILENAME", this.GET_KVT_FILENAME);

			if (!String.IsNullOrEmpty(this.DOC_NAME))
				hd.Append("DOC_NAME", this.DOC_NAME);

			if (!String.IsNullOrEmpty(this.GLOBALTMPLID))
				hd.Append("GLOBALTMPLID", this.GLOBALTMPLID);

			if (!String.IsNullOrEmpty(this.DOC_DATE))
				hd.Append("DOC_DATE", this.DOC_DATE);
			
			if (!String.IsNullOrEmpty(this.DOC_NUMBER))
				hd.Append("DOC_NUMBER", this.DOC_NUMBER);
			
			if (!String.IsNullOrEmpty(this.CONTACT_EMAIL))
				hd.Append("CONTACT_EMAIL", this.CONTACT_EMAIL);

			if (!String.IsNullOrEmpty(this.EXPRESS_NOTIF))
				hd.Append("EXPRESS_NOTIF", this.EXPRESS_NOTIF);
			
			if (this.DBID != 0)
				hd.Append("DBID", this.DBID.ToString());

			if (this.VER_DATA != null)
				hd.Append("VER_DATA", this.VER_DATA.Value.ToString());

			if (this.ONLYHREF != 0)
				hd.Append("ONLYHREF", this.ONLYHREF.ToString());

			byte[] pkt;

			using (var ms = new MemoryStream())
			{
				using (var bw = new BinaryWriter(ms, Encoding.GetEncoding(1251)))
				{
					// SendPrepare reworks the text before encoding, so hdbuf can differ from
					// hd.ToString().
					byte[] hdbuf = Encoding.GetEncoding(1251).GetBytes(SendPrepare(hd.ToString(), this.PRG_TYPE));


					bw.Write(Encoding.GetEncoding(1251).GetBytes(TRANS_SIGN));
					// The length counts the trailing zero byte. Parsing this output gives an empty
					// outBuf, and the zero byte ends the last header line.
					bw.Write(hdbuf.Length + 1);
					bw.Write(hdbuf);
					bw.Write((byte)0);
				}

				pkt = ms.ToArray();
			}
			return pkt;
		}

		/// <summary>
		/// Keys are matched after ToUpper, so "edrpou" works. Unknown keys are ignored, and a
		/// repeated key overwrites the earlier value. Numeric fields parsed through TryParse end at
		/// 0 on bad text.
		/// </summary>
		private void SafeAdd(string key, string val)
		{
			switch (key.ToUpper())
			{
				case "EDRPOU": this.EDRPOU = val; break;
				case "DEPT": this.DEPT = val; break;
				case "RCV_NAME": this.RCV_NAME = val; break;
				case "SND_NAME": this.SND_NAME = val; break;
				case "PRG_ID": this.PRG_ID = val; break;
				case "RCV_EDRPOU": this.RCV_EDRPOU = val; break;
				case "RCV_DEPT": this.RCV_DEPT = val; break;
				case "DOC_TYPE":
					int tmpType;
					// Any integer is cast, even one that names no TZPMsgType member. Only
					// non-numeric text falls back to enZPMsgNot.
					if (int.TryParse(val, out tmpType))
						this.DOC_TYPE = (TZPMsgType)tmpType;
					else
						DOC_TYPE = TZPMsgType.enZPMsgNot;
					break;
				case "REQ_DCTP":
					if (!int.TryParse(val, out REQ_DCTP))
						this.REQ_DCTP = 0;
					break;
				case "ANSW_STT":
					if (!Int16.TryParse(val, out ANSW_STT))
						this.ANSW_STT = 0;
					break;
				case "FILENAME": this.FILENAME = val; break;
				case "ANSWERID": this.ANSWERID = val; break;
				case "REGNUM": this.REGNUM = val; break;
				case "SUBJECT": this.SUBJECT = val; break;
				case "DATE_BEG":
					DateTime dt;
					// Only day-first dates with dots or slashes parse. "31.12.2020" and
					// "31/12/2020" both pass, while "2020-12-31" leaves 0.
					if (DateTime.TryParseExact(val, new[] { "dd.MM.yyyy", "dd/MM/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
						this.DATE_BEG = dt.ToOADate();
					else
						this.DATE_BEG = 0;	
					break;
				case "DATE_END":
					if (DateTime.TryParseExact(val, new[] { "dd.MM.yyyy", "dd/MM/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
						this.DATE_END = dt.ToOADate();
					else
						this.DATE_END = 0;
					break;
				case "RESULT":
					if (!Int16.TryParse(val, out RESULT))
						this.RESULT = 0;
					break;
				case "KVTNUM":
					if (!Int16.TryParse(val, out KVTNUM))
						this.KVTNUM = 0;
					break;
				case "BYSO":
					if (!Int16.TryParse(val, out BYSO))
						this.BYSO = 0;
					break;
				case "FINKVT":
					if (!Int16.TryParse(val, out FINKVT))
						this.FINKVT = 0;
					break;
				case "PRG_TYPE": this.PRG_TYPE = val; break;
				case "PRG_VER": this.PRG_VER = val; break;
				case "SYS_INFO": this.SYS_INFO = val; break;
				case "CNCODE":
					if (!Int64.TryParse(val, out CNCODE))
						this.CNCODE = 0;
					break;
				case "RESADD": this.RESADD = val; break;
				case "TUNNEL":
					if (!Int16.TryParse(val, out Tunnel))
						this.Tunnel = 0;
					break;
				case "MPHONE":
					this.MPHONE = val; break;
				case "RCV_STATUS":
					if (!Int32.TryParse(val, out RCV_STATUS))
						this.RCV_STATUS = 0;
					break;
				case "SDO_EDRPOU": this.SDO_EDRPOU = val; break;
				case "GET_MSGTYPE":
					if (!Int32.TryParse(val, out GET_MSGTYPE))
						this.GET_MSGTYPE = 0;
					break;
				case "IS_EDI":
					if (!Int32.TryParse(val, out IS_EDI))
						this.IS_EDI = 0;
					break;
				case "PORTAL": this.PortalCode = val; break;
				case "GET_KVT_FILENAME": this.GET_KVT_FILENAME = val; break;
				case "DOC_NAME": this.DOC_NAME = val; break;
				case "GLOBALTMPLID": this.GLOBALTMPLID = val; break;
				case "DOC_DATE": this.DOC_DATE = val; break;
				case "DOC_NUMBER": this.DOC_NUMBER = val; break;
				case "CONTACT_EMAIL": this.CONTACT_EMAIL = val; break;
				case "EXPRESS_NOTIF": this.EXPRESS_NOTIF = val; break;
				case "DBID":
					Int64 id;
					// Unlike the other numeric keys, unparsable text leaves DBID unchanged, which
					// after Clear means 0.
					if (Int64.TryParse(val, out id))
						this.DBID = id;
					break;
				case "VER_DATA":
					Int64 vd;
					// Unparsable text leaves VER_DATA unchanged, so it stays null after Clear.
					if (Int64.TryParse(val, out vd))
						this.VER_DATA = vd;
					break;
			}
		}

		/// <summary>
		/// Each Append adds one "key=value" line ended by Environment.NewLine, in call order.
		/// Values are appended as given.
		/// </summary>
		private class HDString
		{
			private StringBuilder _sb;
			public HDString()
			{
				_sb = new StringBuilder();				
			}

			public void Append(string param, string value)
			{
				_sb.Append(param);
				_sb.Append("=");
				_sb.Append(value);
				_sb.Append(Environment.NewLine);
			}

			public override string ToString()
			{
				return _sb.ToString();
			}
		}

		#region Natives

		/// <summary>
		/// The native routine returns a BSTR that the managed SendPrepare copies and then frees.
		/// </summary>
		[DllImport("MELVILIA.Nativep.dll", EntryPoint = "SendPrepare", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern IntPtr SendPrepare(string header, string delim, IntPtr iOrg);

		/// <summary>
		/// SendPrepare hands this object to the native routine as an IUnknown pointer. GetPType
		/// reports 6 or 7 depending on the header's program type.
		/// </summary>
		[ComVisible(true)]
		[GuidAttribute("1D63CFBB-C297-43b9-8F2C-91B2115C8671")]
		[ClassInterfaceAttribute(ClassInterfaceType.AutoDispatch)]
		public class ChkProxy
		{
			bool _Is1C;

			public ChkProxy(string hdPrgType)
			{
				// The comparison ignores case, so "lannotec" and "LANNOTEC" both select 7; any other
				// value, including null, selects 6.
				_Is1C = string.Compare(hdPrgType, "LANNOTEC", true) == 0;
			}

			public int GetPType()
			{
				if (!_Is1C)
					return 6/*eptTrans*/;
				else
					return 7/*eptLannotec*/;
			}
		}

		#region Decl
		/// <summary>
		/// Gets a COM reference to a new ChkProxy, passes the header text to the native routine,
		/// copies the returned BSTR into a managed string, and then frees the BSTR and releases the
		/// reference.
		/// </summary>
		public static string SendPrepare(string header, string hdPrgType)
		{
			var iOrg = Marshal.GetIUnknownForObject(new ChkProxy(hdPrgType));

			Encoding enc = Encoding.GetEncoding(1251);

			byte[] hdBytes = enc.GetBytes(header);

			// The header is round-tripped through code page 1251, so the native call sees the same
			// characters MakeBlock will encode. Runs of tabs become one space because ParseBlock
			// treats a tab as a line terminator, which would cut a value short.
			IntPtr resPtr = SendPrepare(Regex.Replace(enc.GetString(hdBytes), "[\t]+", " "), "\r\n", iOrg);


			// The BSTR must be copied before FreeBSTR, because the pointer is invalid after it is
			// freed.
			var res = Marshal.PtrToStringBSTR(resPtr);

			Marshal.FreeBSTR(resPtr);

			// Drops the reference that GetIUnknownForObject added for the native call.
			Marshal.Release(iOrg);

			return res;

		}
		#endregion
		#endregion
	}
}
