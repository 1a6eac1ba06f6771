/*
 * Declares the managed entry points into the native RTQAHighLevelAPI library, each imported with
 * the Cdecl convention and ANSI charset and returning an ErrorCode. Basic Mode calls return values
 * by filling a native pointer and length through BM_GetData and BM_GetListDataByIndex. NBM calls
 * instead take four callbacks, at initialisation and again when they are changed. File paths are
 * passed as raw IntPtr values, so callers supply addresses of pinned, null-terminated byte buffers
 * such as Marshaller builds.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using TORRADOR.Readers.QA.FullPage;

namespace TORRADOR.Readers.QA.Interop
{
	/// <summary>
	/// Each import binds by its EntryPoint string, not the C# method name, and its parameter order,
	/// sizes and calling convention must match the native export or arguments are misread.
	/// </summary>
	class HighLevelAPI
	{
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_Terminate", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode Terminate();

        /// <summary>
        /// MarshalAs I1 sends the flag as a single byte instead of the default four-byte Win32
        /// BOOL; aFilename is the address of a null-terminated ANSI buffer, or IntPtr.Zero when
        /// Marshaller's helpers are given a null string.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_EnableAuditLogging", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode EnableAuditLogging(
            [MarshalAs(UnmanagedType.I1)]
            Boolean aEnabled,
            IntPtr aFilename);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_EnableLogging", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode EnableLogging(
            [MarshalAs(UnmanagedType.I1)]
            Boolean aEnabled,
            Int32 aLogLevel,
            Int32 aLogMask,
            IntPtr aFilename);

        /// <summary>
        /// The native side writes into aErrorString, so its capacity must cover the length passed
        /// in aStrLen; aStrLen is by ref, so the native side can read the caller's value and write
        /// a new one back.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_GetErrorMessage", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode GetErrorMessage(
            ErrorCode aErrorCode,
            [MarshalAs(UnmanagedType.LPStr)]
            StringBuilder aErrorString, 
            ref Int32 aStrLen);

        /// <summary>
        /// The caller owns both buffers and passes the output capacity in aOutBufferLen, reading
        /// back whatever length the native side writes there.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_ImageConvertFormat", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode ImageConvertFormat(
            Int32 aDestinationFormat,
            IntPtr aInBuffer,
            Int32 aInBufferLen,
            IntPtr aOutBuffer,
            ref Int32 aOutBufferLen);

        #region Basic Mode Functions

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_Initialise", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_Initialise(
            IntPtr aDocTypesFilePath,
            [MarshalAs(UnmanagedType.I1)] 
            Boolean aProcessMessages,
            [MarshalAs(UnmanagedType.I1)] 
            Boolean aFilterInputMessages);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_RequestTravelDocList", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_RequestTravelDocList();

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_WaitForDocumentOnScanner", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_WaitForDocumentOnScanner(Int32 aTimeout);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_QADocumentOnScanner", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_QADocumentOnScanner(Int32 aDocumentType);

        /// <summary>
        /// On return aDataPtr and aDataLen describe unmanaged memory holding the value for
        /// aDataType; the caller copies it out with the matching Marshaller PtrTo helper.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_GetData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_GetData(
            DataType aDataType,
            ref IntPtr aDataPtr,
            ref Int32 aDataLen);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_BM_GetListDataByIndex", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode BM_GetListDataByIndex(
            DataType aDataType,
            Int32 aIndex,
            ref IntPtr aDataPtr,
            ref Int32 aDataLen);

        #endregion

        #region NBM Mode Functions

        /// <summary>
        /// The delegates are converted to native function pointers; managed code must keep
        /// references to them while native code can call them, because the garbage collector does
        /// not see references held only by native code.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_Initialise", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_Initialise(
            IntPtr aDocTypesFilePath,
            MulticastDelegate aDataCallback,
            MulticastDelegate aEventCallback,
            MulticastDelegate aErrorCallback,
            MulticastDelegate aProgressCallback,
            IntPtr aCallbackParam);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_QADocumentsPlacedOnScanner", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_QADocumentsPlacedOnScanner(Int32 aDocType);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_IgnoreDocumentsPlacedOnScanner", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_IgnoreDocumentsPlacedOnScanner();

        /// <summary>
        /// Unlike the flags above, aPass has no MarshalAs attribute, so it is marshalled as the
        /// default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_SetDocumentQAResult", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_SetDocumentQAResult(Boolean aPass);

        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_RequestTravelDocList", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_RequestTravelDocList();

        /// <summary>
        /// The same keep-alive rule applies to these replacement delegates.
        /// </summary>
        [DllImport("RTQAHighLevelAPI.dll", EntryPoint = "RTQAHL_NBM_ChangeCallbacks", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ErrorCode NBM_ChangeCallbacks(
            MulticastDelegate aDataCallback,
            MulticastDelegate aEventCallback,
            MulticastDelegate aErrorCallback,
            MulticastDelegate aProgressCallback,
            IntPtr aCallbackParam);
        #endregion
    }
}
