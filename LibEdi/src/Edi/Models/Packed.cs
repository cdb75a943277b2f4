/*
 * Compresses byte buffers with LZMA in two layouts. The raw pair runs the stream coder through
 * LZMANewProc over CprsStreamWrap streams. The XML pair uses the Lzma86 buffer functions behind a
 * 15-byte header: the signature bytes plus the 4-byte original length. It XOR-scrambles the start
 * of the compressed body with encode_v1 or ptree, chosen by setver when packing and by getver when
 * unpacking. Both scramblers undo themselves, so unpacking reapplies the same one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LibEdi;

namespace Edi.Models
{
	public static partial class Packed
	{
        // liblzma.dll is reached through its stand-in (stubs/DocStubs/Liblzma.cs).
        public static unsafe int Lzma86_GetUnpackSize(byte* src, uint srcLen, out ulong unpackSize) => Liblzma.Lzma.Lzma86_GetUnpackSize(src, srcLen, out unpackSize);

        public static unsafe int Lzma86_Decode(byte* dest, ref uint destLen, byte* src, ref uint srcLen) => Liblzma.Lzma.Lzma86_Decode(dest, ref destLen, src, ref srcLen);

        public static unsafe int Lzma86_Encode(byte* dest, ref uint destLen, byte* src, uint srcLen, int level, uint dictSize, int filterMode) => Liblzma.Lzma.Lzma86_Encode(dest, ref destLen, src, srcLen, level, dictSize, filterMode);

		static int MakeEncode(object inStream, object outStream, StringBuilder sbRes) => Liblzma.Lzma.MakeEncode((Stream)inStream, (Stream)outStream, sbRes);

		static int MakeDecode(object inStream, object outStream, StringBuilder sbRes) => Liblzma.Lzma.MakeDecode((Stream)inStream, (Stream)outStream, sbRes);

		public enum LZMAProcType
		{
			Pack = 1,
			Unpack = 2
		}

		/// <summary>
		/// Status codes matched against the coder results; only SZ_OK counts as success.
		/// </summary>
		const int SZ_OK = 0;
		const int SZ_ERROR_FAIL = 11;
		const int SZ_FILTER_NO = 0;
		const int SZ_ERROR_OUTPUT_EOF = 7;

		const int cCurrentVersion = 1;

		public static readonly byte[] XML_SIGN_DATA = Encoding.GetEncoding(1251).GetBytes(XML_SIGN.ToCharArray());
		static readonly byte[] XOR_DATA = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };

        const string XML_SIGN = "PACKED_XML\0";

        /// <summary>
        /// Input that already starts with the signature comes back as the same array, and so does
        /// the input when the coder fails.
        /// </summary>
        public static byte[] PackToRawLZMA(byte[] data)
		{
			// Если данные уже упакованы, возвращаем их как есть
			if (XML_SIGN.Length <= data.Length)
			{
				bool fRes = true;
				for (int j = 0; j < XML_SIGN.Length; j++)
				{
					if (data[j] != XML_SIGN[j])
					{
						fRes = false;
						break;
					}
				}
				if (fRes)
					return data;
			}

			using (var inMem = new MemoryStream(data))
			{
				using (var outMem = new MemoryStream())
				{
					using (var cprsStreamWrapIn = new CprsStreamWrap(inMem))
					{
						using (var cprsStreamWrapOut = new CprsStreamWrap(outMem))
						{
							if (LZMANewProc(LZMAProcType.Pack, cprsStreamWrapIn, cprsStreamWrapOut, out var strRet) == SZ_OK)
								data = outMem.ToArray();
						}
					}
				}
			}
			return data;
		}

		public static byte[] UnpackRawLZMA(byte[] data)
		{
			if (XML_SIGN.Length > data.Length)
			{
				return data;
			}

			for (int j = 0; j < XML_SIGN.Length; j++)
			{
				if (data[j] != XML_SIGN[j])
				{
					return data;
				}
			}

			using (MemoryStream inMem = new MemoryStream(data))
			{
				using (MemoryStream outMem = new MemoryStream())
				{
					using (var cprsStreamWrapIn = new CprsStreamWrap(inMem))
					{
						using (var cprsStreamWrapOut = new CprsStreamWrap(outMem))
						{

							// Skips the 11 signature bytes and the 4-byte length field before
							// decoding.
							cprsStreamWrapIn.Seek(XML_SIGN.Length + 4, 0);
							if (LZMANewProc(LZMAProcType.Unpack, cprsStreamWrapIn, cprsStreamWrapOut, out var strRet) == SZ_OK)
								data = outMem.ToArray();
						}
					}
				}
			}

			return data;
		}

		public static unsafe bool PackXmlLZMA(byte[] inBuf, out byte[] outBuf)
		{
			if (inBuf == null)
			{
				outBuf = null;
				return false;
			}

			uint outSz;
			int level;
			uint dictSize;
			int ret;

			// Input already starting with the signature, or a CAdES encrypted or signed buffer, is
			// passed back unchanged.
			if (inBuf.Length > XML_SIGN_DATA.Length + 4)
			{
				bool fNeedPack = true;
				for (int j = 0; j < XML_SIGN_DATA.Length; j++)
				{
					if (inBuf[j] != XML_SIGN_DATA[j])
					{
						fNeedPack = false;
						break;
					}
				}

				if (fNeedPack)
				{
					outBuf = inBuf;
					return true;
				}
			}

			var bufType = UniCryptWrapper.Buffer_GetType(inBuf);
			if (bufType == VALRERELBuffType.BUF_CADES_CRYPT || bufType == VALRERELBuffType.BUF_CADES_SIGN)
			{
				outBuf = inBuf;
				return true;
			}

			// Example for 100000 bytes: outSz = 5000 * 21 + 65536 = 170536. dictSize = (9 + 1) *
			// 10240 = 102400, which is the upper clamp of the 10240..102400 range.
			outSz = (uint)inBuf.Length / 20 * 21 + (1024 * 64);
			level = 5;
			dictSize = (uint)(Math.Max(Math.Min(((inBuf.Length / 10240L) + 1) * 10240, 1024L * 100), 1024L * 10));
			try
			{
				outBuf = new byte[outSz + XML_SIGN_DATA.Length + 4];  /* Главное, чтобы было больше или равно входному буфферу */
			}
			catch
			{
				// A failed allocation above 10000000 bytes is retried once at half the capacity;
				// smaller requests rethrow.
				if (outSz > 10000000)
				{
					outSz /= 2;
					outBuf = new byte[outSz + XML_SIGN_DATA.Length + 4];  /* Главное, чтобы было больше или равно входному буфферу */
				}
				else
					throw;
			}

			// The body starts after the 15-byte header space and is scrambled in place before ret
			// is checked.
			fixed (byte* pBuf = &outBuf[XML_SIGN_DATA.Length + 4])
			{
				fixed (byte* pInBuf = &inBuf[0])
				{
					ret = Lzma86_Encode(pBuf, ref outSz, pInBuf, (uint)inBuf.Length, level, dictSize, 0);
				}
				if (setver(pBuf, outBuf.Length - XML_SIGN_DATA.Length - 4, ref outSz, cCurrentVersion, out var pRnd)) { encode_v1(pBuf, (int)outSz, pRnd); }
				else { ptree(pBuf, (int)outSz); }
			}

			// The output is then a bare copy of the input without a header, yet true is returned.
			if (ret == SZ_ERROR_OUTPUT_EOF)
			{   // На данных, которые не удалось упаковать, произошло переполнение...
				Array.Resize<byte>(ref outBuf, inBuf.Length);
				Buffer.BlockCopy(inBuf, 0, outBuf, 0, outBuf.Length);
				return true;
			}
			else if (ret != SZ_OK)
				return false;
			// The length is written in BitConverter's machine byte order.
			Array.Resize<byte>(ref outBuf, (int)outSz + XML_SIGN_DATA.Length + 4);
			Buffer.BlockCopy(XML_SIGN_DATA, 0, outBuf, 0, XML_SIGN_DATA.Length);
			Buffer.BlockCopy(BitConverter.GetBytes(inBuf.Length), 0, outBuf, XML_SIGN_DATA.Length, 4);
			return true;
		}

		/// <summary>
		/// inBuf is modified while decoding: its body is unscrambled, then scrambled again before
		/// every later return, restoring the caller's bytes. A missing or short header gives false
		/// with outBuf null.
		/// </summary>
		public static unsafe bool UnpackXmlLZMA(byte[] inBuf, out byte[] outBuf)
		{
			uint outSz;
			int rc;

			outBuf = null;
			if (inBuf.Length < XML_SIGN_DATA.Length + 4)
			{
				return false;
			}
			for (int j = 0; j < XML_SIGN_DATA.Length; j++)
			{
				if (inBuf[j] != XML_SIGN_DATA[j])
					return false;
			}
			outSz = BitConverter.ToUInt32(inBuf, XML_SIGN_DATA.Length);
			outBuf = new byte[outSz];
			fixed (byte* pInBuf = &inBuf[XML_SIGN_DATA.Length + 4])
			{
				uint destLen = (uint)outBuf.Length;
				uint srcLen = (uint)(inBuf.Length - XML_SIGN_DATA.Length - 4);
				uint i_srcLen = srcLen;
				ulong uResultSize;
				short ver;
				byte rnd;
				bool dec;
				// Versions 1 and 0xEF unscramble with encode_v1 and the trailer's byte. Any other
				// version, or no valid trailer (ver -1), falls back to ptree.
				if (getver(pInBuf, (int)srcLen, out ver, out rnd)) { if (ver == cCurrentVersion || ver == 0xEF) { encode_v1(pInBuf, (int)srcLen, rnd); dec = true; } else { ptree(pInBuf, (int)srcLen); dec = false; } }
				else { ptree(pInBuf, (int)srcLen); dec = false; }
				if (ver == 0xEF) // Данные распаковываются потоковым декодером
				{
					uResultSize = destLen;
					rc = 1;
					// The stream excludes the 13 trailer bytes. uResultSize is preset to destLen,
					// so only rc decides the check below.
					using (var inUnpackMem = new MemoryStream(inBuf, XML_SIGN_DATA.Length + 4, (int)srcLen - 10 - 1 - 2))
					using (var outUnpackMem = new MemoryStream(outBuf, 0, (int)destLen))
					using (var inUnpackStreamWrap = new CprsStreamWrap(inUnpackMem))
					using (var outUnpackStreamWrap = new CprsStreamWrap(outUnpackMem))
					{
						if (LZMANewProc(LZMAProcType.Unpack, inUnpackStreamWrap, outUnpackStreamWrap, out var strRes) == 0)
							rc = SZ_OK;
						else
							rc = 11;
						outUnpackMem.Flush();
					}
				}
				else // Обычная xml-ка
					rc = Lzma86_GetUnpackSize(pInBuf, srcLen, out uResultSize);
				if (rc != SZ_OK || uResultSize != destLen)
				{
					if (dec) encode_v1(pInBuf, (int)srcLen, rnd);
					else ptree(pInBuf, (int)srcLen);
					return false;
				}
				if (ver != 0xEF)
					fixed (byte* pOutBuf = &outBuf[0])
						rc = Lzma86_Decode(pOutBuf, ref destLen, pInBuf, ref srcLen);
				// i_srcLen keeps the length from before Lzma86_Decode, which takes srcLen by
				// reference, so encode_v1 covers the same span.
				if (dec) encode_v1(pInBuf, (int)i_srcLen, rnd);
				else ptree(pInBuf, (int)srcLen);
				if (ver == 0xEF && uResultSize > 0)
					return true;
				// The Lzma86 path must have consumed the whole body, less 13 trailer bytes when
				// encode_v1 was used, and filled outBuf exactly.
				if (rc != SZ_OK || ((!dec && srcLen != inBuf.Length - XML_SIGN_DATA.Length - 4) || (dec && srcLen + 13 != inBuf.Length - XML_SIGN_DATA.Length - 4) || destLen != outBuf.Length))
					return false;
			}
			return true;
		}

		public static int LZMANewProc(LZMAProcType procType, CprsStreamWrap inStreamWrap, CprsStreamWrap outStreamWrap, out string res)
		{
			res = null;
			StringBuilder sb = new StringBuilder(2000 * 200);
			int retCode;
			if (procType == Packed.LZMAProcType.Pack)
			{
				retCode = MakeEncode(inStreamWrap, outStreamWrap, sb);
			}
			else
			{
				retCode = MakeDecode(inStreamWrap, outStreamWrap, sb);
			}

			if (sb.Length > 0)
				res = sb.ToString();

			return retCode;
		}

		/// <summary>
		/// zSz is the body length less the 13 trailer bytes, capped at 1024. The first half of zSz
		/// is XORed with the window ending where the trailer starts. That window never overlaps the
		/// changed bytes, so a second call restores them. Example: pSz 2013 gives sz 512 and a
		/// window at offset 1488.
		/// </summary>
		static unsafe void encode_v1(byte* pBuf, int pSz, byte pRnd)
		{
			int zSz = (pSz - 10 - 1 - 2);
			if (zSz > 1024) zSz = 1024;
			int sz = zSz / 2;
			byte* preBuf = pBuf;
			byte* preXORBuf = pBuf + pSz - 10 - 1 - 2 - sz;
			for (int i = 0; i < sz; i++)
				preBuf[i] = (byte)(preBuf[i] ^ preXORBuf[i] ^ pRnd);
		}

		/// <summary>
		/// XORs up to the first 160 bytes with XOR_DATA repeated every 16 bytes; a second call
		/// undoes it.
		/// </summary>
		static unsafe void ptree(byte* pBuffer, int pSize)
		{
			int sz = pSize > 160 ? 160 : pSize;
			for (int i = 0; i < sz; i++)
				pBuffer[i] = (byte)(pBuffer[i] ^ XOR_DATA[i % XOR_DATA.Length]);
		}

		/// <summary>
		/// Trailer read from the end of the buffer: the version is the short at pSz-2 XORed with
		/// the short at pSz-25, and the pRnd byte sits at pSz-3. The 10 check bytes at pSz-13,
		/// XORed with the 10 bytes before them, must read "1234567890". Buffers under 77 bytes are
		/// rejected.
		/// </summary>
		static unsafe bool getver(byte* pBuf, int pSz, out short pVer, out byte pRnd)
		{
			pVer = -1; pRnd = 0;
			if (pSz < 10 /*1234567890*/ + 2 + 1 /*рнд*/ + 2 /*вер*/ + 10 + 10 + 2 + 40 /*как минимум*/) return false;
			byte[] bbf = new byte[10]; Marshal.Copy((IntPtr)(pBuf + pSz - 10 - 1 - 2), bbf, 0, bbf.Length);
			byte* bbo = pBuf + pSz - 10 - 1 - 2 - 10;
			for (int i = 0; i < 10; i++)
				bbf[i] ^= bbo[i];
			byte[] bb2 = Encoding.ASCII.GetBytes("1234567890");
			if (!ArrayCompare(bbf, bb2)) return false;
			pRnd = *(pBuf + pSz - 1 - 2);
			var sV = *(short*)(pBuf + pSz - 2);
			pVer = (short)(sV ^ *(short*)(pBuf + pSz - 10 - 1 - 2 - 10 - 2));
			return true;
		}

		/// <summary>
		/// Compares four bytes at a time through int pointers, then the last 0-3 bytes one by one.
		/// </summary>
		public static unsafe bool ArrayCompare(byte[] a, byte[] b)
		{
			if (a.Length != b.Length)
				return false;
			int length = a.Length;
			fixed (byte* p1 = a, p2 = b)
			{
				int* x1 = (int*)p1, x2 = (int*)p2;
				for (; length >= 4; length -= 4)
				{
					if (*x1 != *x2) return false;
					++x1; ++x2;
				}
				byte* c1 = (byte*)x1, c2 = (byte*)x2;
				for (; length > 0; length--)
				{
					if (*c1 != *c2) return false;
					++c1; ++c2;
				}
			}
			return true;
		}

        /// <summary>
        /// Matches only non-empty text made of whole 4-character Base64 groups, with one or two '='
        /// allowed at the end; any whitespace makes it false.
        /// </summary>
        public static bool IsBase64(string str)
        {
            Regex regex = new Regex("^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)$");
            return regex.IsMatch(str);
        }
	}


}
