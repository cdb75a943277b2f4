/*
 * Unpacks buffers whose first two bytes choose a layout. One layout carries a length-prefixed
 * payload. The other also carries a table selector, and the payload's leading bytes are XORed with
 * that table before decompressing. Any other prefix is returned as is. UnPackBuffer either copies
 * the payload raw or inflates it, into room 30 times the payload length.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.IO;

namespace Edi.Models
{
    internal class ZipPacker
    {
	    static readonly byte[] XOR_DATA =  { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

	    static readonly byte[] XOR_DATA1 = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

	    public static unsafe byte[] UnpackEx(byte[] inBuff)
	    {
            // BitConverter reads the two leading bytes in machine byte order.
            ushort inType = System.BitConverter.ToUInt16(inBuff, 0);

		    switch (inType)
		    {
		    case 0x504b:
                // Bytes 2-3 hold the payload length and the payload starts at byte 4; a buffer
                // shorter than 4 plus that length makes Array.Copy throw.
                ushort dstBufferSz = System.BitConverter.ToUInt16(inBuff, 2);

                byte[] src = new byte[dstBufferSz];
                System.Array.Copy(inBuff, 4, src, 0, src.Length);

                // Output room is 30 times the payload, so a 100-byte payload may unpack to at most
                // 3000 bytes before UnPackBuffer throws InvalidDataException.
                byte[] dst = new byte[dstBufferSz * 30];
                uint resultSz = UnPackBuffer(dst, src);

                src = new byte[resultSz];
                System.Array.Copy(dst, src, resultSz);
                return src;
		    case 0x504c:
            {
                // Byte 2 picks the table (1 selects XOR_DATA1, any other value XOR_DATA), bytes
                // 3-4 hold the length, and the payload starts at byte 5.
                byte xorType = inBuff[2];
                byte[] xorData = XOR_DATA;
                if (xorType == 1) xorData = XOR_DATA1;

                ushort bufferSz = System.BitConverter.ToUInt16(inBuff, 3);

                byte[] src1 = new byte[bufferSz];
                System.Array.Copy(inBuff, 5, src1, 0, src1.Length);

                fixed (byte* p = &src1[0])
                {
                    ptree(p, src1.Length, xorData);
                }

			    byte[] dst1 = new byte[bufferSz * 30];
                uint resultSz1 = UnPackBuffer(dst1, src1);

                src1 = new byte[resultSz1];
                System.Array.Copy(dst1, src1, resultSz1);
                return src1;
            }
		    }
            // The same array instance is returned, not a copy.
            return inBuff;
	    }

        static unsafe void ptree(byte* pBuffer, int pSize, byte[] xorData)
	    {
            // At most the first 160 bytes change, each XORed with the table entry at its index
            // modulo the table length, so byte 20 uses entry 4 of a 16-byte table.
            int sz = pSize > 160 ? 160 : pSize;
            for (int i = 0; i < sz; i++)
            {
                pBuffer[i] = (byte)(pBuffer[i] ^ xorData[i % xorData.Length]);
            }
	    }

        static uint UnPackBuffer(byte[] DstBuf, byte[] SrcBuf)
	    {
            // A zero first Int16 marks stored data: the remaining bytes are copied as they are and
            // their count is returned.
            if (System.BitConverter.ToInt16(SrcBuf, 0) == (short)0)
            {
                System.Buffer.BlockCopy(SrcBuf, 2, DstBuf, 0, SrcBuf.Length - 2);
                return (uint)(SrcBuf.Length - 2);
            }

            using (var stm = new System.IO.MemoryStream(DstBuf.Length))
            {
                Inflater inflater = new Inflater(true); //Indicates wrap == true, which means Zlib header and trailer will be skipped.
                byte[] buffer = new byte[1024];

                inflater.SetInput(SrcBuf, 2, SrcBuf.Length - 2);//Skip 2 bytes to remove Zip header. 

                while (!inflater.IsFinished)
                {
                    // The loop also ends when Inflate yields nothing, so input that runs out early
                    // returns the bytes produced so far without an error.
                    int count = inflater.Inflate(buffer);
                    if (count <= 0)
                        break;

                    if (stm.Length + count > DstBuf.Length)
                        throw new InvalidDataException("Unpacked data exceeds the destination buffer size.");

                    stm.Write(buffer, 0, count);
                }

                var dSz = stm.Length;

                // DstBuf stays larger than the data, and the returned count tells UnpackEx how
                // many leading bytes to keep.
                System.Buffer.BlockCopy(stm.ToArray(), 0, DstBuf, 0, (int)dSz);

                return (uint)dSz;
            }

	    }



    }
}
