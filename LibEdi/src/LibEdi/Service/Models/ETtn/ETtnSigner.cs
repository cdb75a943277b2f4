using System;

using System.Collections.Generic;
using System.Text;

using System.Xml;

using Edi.Models.Xchg;
using LibEdi.Service.Models.Xchg;
using System.IO;

using Edi.Models;
using System.Security.Cryptography.Xml;


namespace LibEdi.Service.Models.ETtn
{
	/// <summary>
	/// Signs a consignment note XML and appends the signature as a SIGNATURE element under DECLAR.
	/// </summary>
	public class ETtnSigner
	{
		/// <summary>
		/// Підписання фрагменту даних для ТТН з міткою часу
		/// </summary>
		/// <param name="InBuf">Вхідний буфер</param>
		/// <param name="SKBuf">Ключ</param>
		/// <param name="token">токен</param>
		/// <param name="CertBuf">Сертифікат</param>
		/// <param name="Pwd">Пароль</param>
		static public ETtnSignResp MakeSignWithTSP(
			byte[] InBuf, 
			byte[] SKBuf, 
			CryptoTokenId token, 
			byte[] CertBuf, 
			string Pwd)
		{
			ETtnSignResp HrepSignResp = new ETtnSignResp();

			StringBuilder protoBuilder = new StringBuilder();

			string state;
			
			byte[] signingData = GetSignData(
				InBuf, 
				protoBuilder, 
				out state);

			if (signingData == null)
			{
				HrepSignResp.Code = Errors.EException;
				HrepSignResp.Message = protoBuilder.ToString();
				return HrepSignResp;
			}

			var resp = Crypto.MakePtnSign(new PtnSignReq()
			{
				Body = signingData,
				Key = SKBuf, 
				Token = token,
				Cert = CertBuf, 
				Password = Pwd
			});

			if (resp.Code != Errors.EOK)
			{
				HrepSignResp.Code = resp.Code;
				HrepSignResp.Message = resp.Message;
				return HrepSignResp;
			}

			// The signing response is split into signer certificate and chain, and the first chain
			// entry becomes the signature body. A non-zero code is reported through the sign-error
			// message.
			int cerr = UniCryptWrapper.P7SFromCades(resp.Body, out byte[] Cert, out List<byte[]> CertCh);
			if (cerr != 0)
			{
				HrepSignResp.Code = Errors.EException;
				HrepSignResp.Message = string.Format(Msg.ECryptSignErr, cerr);
				return HrepSignResp;
			}

			HrepSignResp.Body = CertCh[0];
			HrepSignResp.Body = MakeSignedDoc(InBuf, HrepSignResp.Body, state);

			return HrepSignResp;
		}


		/// <summary>
		/// Returns the C14N bytes of the SIGN_ENVELOPE subtree together with its STATE. Returns
		/// null and writes the reason to protoBuilder when either is missing.
		/// </summary>
		private static byte[] GetSignData(
			byte[] inBuf,
			StringBuilder protoBuilder,
			out string state)
		{
			XmlDocument xDoc = new XmlDocument();
			xDoc.PreserveWhitespace = false;

			// завантаження з масиву байт
			using (MemoryStream ms = new MemoryStream(inBuf))
			{
				xDoc.Load(ms);
			}

			// пошук вузла /DECLAR/SIGN_ENVELOPE
			XmlNode signEnvelope = xDoc.SelectSingleNode(@"/DECLAR/SIGN_ENVELOPE");

			if (signEnvelope == null)
			{
				protoBuilder.AppendLine(Msg.MsgTtnEnvMissing);
				state = null;
				return null;
			}

			// отримання атрибуту SIGN_ENVELOPE/STATE
			XmlNode stateAttr = signEnvelope.Attributes?.GetNamedItem("STATE");

			state = stateAttr?.Value;

			if (string.IsNullOrEmpty(state))
			{
				protoBuilder.AppendLine(Msg.MsgTtnStateMissing);
				return null;
			}

			// підготовка даних для підпису -- СТОРОННЯ НОДА /DECLAR/SIGN_ENVELOPE з атрибутом /DECLAR/SIGN_ENVELOPE/STATE
			// снаружи переводятся \r\n в \n ; пробелы в тегах уменьшаются ; в тегах все символы большие

			XmlDocument doc = new XmlDocument();
			// The envelope is copied into its own document so that canonicalisation covers only
			// that subtree.
			doc.LoadXml(signEnvelope.OuterXml);

			// start -- C14N
			XmlDsigC14NTransform tr = new XmlDsigC14NTransform();

			tr.LoadInput(doc);
			Stream o = tr.GetOutput(typeof(Stream)) as Stream;

			byte[] inX = new byte[o.Length];
			o.Read(inX, 0, inX.Length);
			// end -- C14N

			return inX;
		}

		/// <summary>
		/// Створення підписаного документу
		/// </summary>
		/// <param name="inBuf">Вхідний буфер</param>
		/// <param name="sign">Підпис</param>
		/// <param name="state">State</param>
		private static byte[] MakeSignedDoc(byte[] inBuf, byte[] sign, string state)
		{
			XmlDocument xDoc = new XmlDocument();
			xDoc.PreserveWhitespace = true;

			// завантаження з масиву байт
			using (MemoryStream ms = new MemoryStream(inBuf))
			{
				xDoc.Load(ms);
			}

			// пошук вузла /DECLAR
			XmlNode declarNode = xDoc.SelectSingleNode(@"/DECLAR");

			if (declarNode == null)
			{
				return null;
			}

			// добавление вузлу підпису SIGNATURE
			XmlElement signEl = xDoc.CreateElement("SIGNATURE");

			XmlAttribute owner = xDoc.CreateAttribute("OWNER");
			signEl.Attributes.Append(owner);

			// STATE is compared case-insensitively. Both transporter states map to the same owner,
			// and any other state leaves OWNER empty.
			switch (state?.ToUpper())
			{
				case "ORIGINATOR_SIGNED":
					owner.Value = "ORIGINATOR";
					break;
				case "TRANSPORTER_SIGNED_LOADED":
					owner.Value = "TRANSPORTER_DRIVER";
					break;
				case "RECIPIENT_SIGNED":
					owner.Value = "RECIPIENT";
					break;
				case "TRANSPORTER_SIGNED_UNLOADED":
					owner.Value = "TRANSPORTER_DRIVER";
					break;
			}

			// вставка підпису
			XmlText text = xDoc.CreateTextNode(Convert.ToBase64String(sign));
			signEl.AppendChild(text);
			declarNode.AppendChild(signEl);

			// The text is encoded as its XML declaration names, UTF-8 when it names none.
			XmlDeclaration decl = xDoc.FirstChild as XmlDeclaration;
			return (string.IsNullOrEmpty(decl?.Encoding) ? Encoding.UTF8 : Encoding.GetEncoding(decl.Encoding)).GetBytes(xDoc.InnerXml);
		}
	}
}
