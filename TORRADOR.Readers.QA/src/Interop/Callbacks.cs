using System;
using System.Runtime.InteropServices;

namespace TORRADOR.Readers.QA.Interop
{
  /// <summary>
  /// The callbacks as the native library calls them.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void DataDelegate(IntPtr aParam, FullPage.DataType aDataType, int aDataLen, IntPtr aDataPtr);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void EventDelegate(IntPtr aParam, FullPage.EventType aEventType);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void ErrorDelegate(ErrorCode aErrorCode, [MarshalAs(UnmanagedType.LPStr)] string aErrorMsg);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate void ProgressDelegate(IntPtr aParam, float aProgressPercentage);

  /// <summary>
  /// A codeline's value as the native side lays it out: the codeline's number and a pointer to
  /// the value.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct MRZCodelineData
  {
    public Int32 puCodelineNum;
    public IntPtr puData;
  }
}
