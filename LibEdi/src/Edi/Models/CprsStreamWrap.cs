using System.IO;

namespace Edi.Models
{
	/// <summary>
	/// A stream handed to the LZMA library's stream calls (MakeEncode/MakeDecode): reads, writes
	/// and seeks go to the wrapped stream, which stays open when the wrap is disposed.
	/// </summary>
	public class CprsStreamWrap : Stream
	{
		readonly Stream _Inner;

		public CprsStreamWrap(Stream inner) { _Inner = inner; }

		public override bool CanRead { get { return _Inner.CanRead; } }
		public override bool CanSeek { get { return _Inner.CanSeek; } }
		public override bool CanWrite { get { return _Inner.CanWrite; } }
		public override long Length { get { return _Inner.Length; } }
		public override long Position { get { return _Inner.Position; } set { _Inner.Position = value; } }
		public override void Flush() { _Inner.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return _Inner.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return _Inner.Seek(offset, origin); }
		public override void SetLength(long value) { _Inner.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { _Inner.Write(buffer, offset, count); }
	}
}
