// Stand-in for liblzma.dll (the LZMA SDK build the program ships): its Lzma86_* buffer calls and
// the MakeEncode/MakeDecode stream calls, handing the compression on to SharpCompress's LZMA.
// Lzma86 data: 1 byte filter (0), 5 bytes LZMA properties, 8 bytes unpacked size, LZMA data
// ending in its end marker, so data may follow it.
// MakeEncode writes "PACKED_XML\0", the 4-byte unpacked size, then the same LZMA record without
// the filter byte; MakeDecode reads that record from the stream's position.
using System;
using System.IO;
using System.Text;
using SharpCompress.Compressors.LZMA;

namespace Liblzma
{
    public static unsafe class Lzma
    {
        const int SZ_OK = 0, SZ_ERROR_DATA = 1, SZ_ERROR_INPUT_EOF = 6, SZ_ERROR_OUTPUT_EOF = 7, SZ_ERROR_FAIL = 11;
        static readonly byte[] Sign = Encoding.ASCII.GetBytes("PACKED_XML\0");

        public static int Lzma86_GetUnpackSize(byte* src, uint srcLen, out ulong unpackSize)
        {
            unpackSize = 0;
            if (srcLen < 14)
                return SZ_ERROR_INPUT_EOF;
            for (int i = 0; i < 8; i++)
                unpackSize |= (ulong)src[6 + i] << (8 * i);
            return SZ_OK;
        }

        public static int Lzma86_Encode(byte* dest, ref uint destLen, byte* src, uint srcLen, int level, uint dictSize, int filterMode)
        {
            byte[] input = new byte[srcLen];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)src, input, 0, input.Length);
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0);
                WriteRecord(new MemoryStream(input), input.Length, ms, (int)dictSize);
                packed = ms.ToArray();
            }
            if (packed.Length > destLen)
                return SZ_ERROR_OUTPUT_EOF;
            System.Runtime.InteropServices.Marshal.Copy(packed, 0, (IntPtr)dest, packed.Length);
            destLen = (uint)packed.Length;
            return SZ_OK;
        }

        public static int Lzma86_Decode(byte* dest, ref uint destLen, byte* src, ref uint srcLen)
        {
            if (srcLen < 14 || src[0] != 0)
                return SZ_ERROR_DATA;
            byte[] input = new byte[srcLen - 1];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)(src + 1), input, 0, input.Length);
            try
            {
                var ms = new MemoryStream(input);
                byte[] output = ReadRecord(ms);
                if (output.Length > destLen)
                    return SZ_ERROR_OUTPUT_EOF;
                System.Runtime.InteropServices.Marshal.Copy(output, 0, (IntPtr)dest, output.Length);
                destLen = (uint)output.Length;
                // Bytes after the LZMA data (its end marker) are not read: srcLen tells how many were.
                srcLen = (uint)(1 + ms.Position);
                return SZ_OK;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ArgumentException)
            {
                return SZ_ERROR_DATA;
            }
        }

        public static int MakeEncode(Stream inStream, Stream outStream, StringBuilder sbRes)
        {
            try
            {
                var data = new MemoryStream();
                inStream.CopyTo(data);
                outStream.Write(Sign, 0, Sign.Length);
                outStream.Write(BitConverter.GetBytes((int)data.Length), 0, 4);
                data.Position = 0;
                WriteRecord(data, data.Length, outStream, 1 << 20);
                return SZ_OK;
            }
            catch (IOException e)
            {
                sbRes.Append(e.Message);
                return SZ_ERROR_FAIL;
            }
        }

        public static int MakeDecode(Stream inStream, Stream outStream, StringBuilder sbRes)
        {
            try
            {
                byte[] output = ReadRecord(inStream);
                outStream.Write(output, 0, output.Length);
                return SZ_OK;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ArgumentException)
            {
                sbRes.Append(e.Message);
                return SZ_ERROR_DATA;
            }
        }

        static void WriteRecord(Stream input, long size, Stream output, int dictSize)
        {
            var body = new MemoryStream();
            byte[] props;
            using (var lz = new LzmaStream(new LzmaEncoderProperties(true, Math.Max(dictSize, 1 << 12)), false, body))
            {
                input.CopyTo(lz);
                props = lz.Properties;
            }
            output.Write(props, 0, 5);
            output.Write(BitConverter.GetBytes(size), 0, 8);
            byte[] b = body.ToArray();
            output.Write(b, 0, b.Length);
        }

        static byte[] ReadRecord(Stream input)
        {
            byte[] head = new byte[13];
            if (input.Read(head, 0, 13) != 13)
                throw new IOException("LZMA header is cut short");
            byte[] props = new byte[5];
            Array.Copy(head, props, 5);
            long size = BitConverter.ToInt64(head, 5);
            var output = new byte[size];
            // Not disposed: that would close the caller's stream, which stays at the end of the data.
            var lz = new LzmaStream(props, input, input.Length - input.Position, size);
            int read = 0, n;
            while (read < size && (n = lz.Read(output, read, (int)(size - read))) > 0)
                read += n;
            if (read != size)
                throw new IOException("LZMA data is cut short");
            return output;
        }
    }
}
