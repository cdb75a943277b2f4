/*
 * Dual COM interfaces for byte transfer; Read and Write pass data as object, and dual interfaces
 * allow both vtable and IDispatch calls.
 */
using System.Runtime.InteropServices;

namespace LibEdi
{
  [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
  public interface IInputStream
  {
    [DispId(1)]
    int Size { get; }
    [DispId(2)]
    object Read(int numOfBytes);
  }
  
  [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
  public interface IOutputStream
	{
		void SetSize(int numOfBytes);
		void Write(int numOfBytes, object data);
	}
}
