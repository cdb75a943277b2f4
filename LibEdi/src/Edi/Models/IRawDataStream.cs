/*
 * COM-visible raw byte stream under a fixed GUID; Read hands data back through an IntPtr, while
 * Write takes a managed array.
 */
using System;
using System.Runtime.InteropServices;

namespace Edi.Models
{
  [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6E765943-E6F8-4EB2-A227-8E569922E8BE")]
	public interface IRawDataStream
	{
    int Read(out IntPtr outBlock, int offset, int count);

    long Seek(long offset, int origin);

    void Write(byte[] array, int offset, int count);

    long GetLen();
  }

}
