using System;
using System.Text;

namespace Edi.Models
{
	public static partial class Packed
	{
		static readonly Random _VerRnd = new Random();

		/// <summary>
		/// Appends the 13-byte version mark that getver reads: "1234567890" masked by the last ten
		/// packed bytes, a random byte, and the version masked by the two bytes before those ten.
		/// False when the data is too short to carry it or the buffer has no room for it.
		/// </summary>
		static unsafe bool setver(byte* pBuf, int capacity, ref uint outSz, int ver, out byte pRnd)
		{
			pRnd = 0;
			int n = (int)outSz;
			if (n < 64 || n + 13 > capacity)
				return false;
			lock (_VerRnd)
				pRnd = (byte)_VerRnd.Next(1, 256);
			byte[] mark = Encoding.ASCII.GetBytes("1234567890");
			for (int i = 0; i < 10; i++)
				pBuf[n + i] = (byte)(mark[i] ^ pBuf[n - 10 + i]);
			pBuf[n + 10] = pRnd;
			*(short*)(pBuf + n + 11) = (short)(ver ^ *(short*)(pBuf + n - 12));
			outSz = (uint)(n + 13);
			return true;
		}
	}
}
