/*
 * Bridges the native high-level reader API to managed code. Native code calls four static
 * forwarding delegates, and each one passes its arguments on to the caller's matching callback if
 * one is stored. For data, the raw pointer and length are first turned into a managed object: the
 * reported data type is mapped to a marshalling kind, and that kind picks a Marshaller routine.
 * The remaining methods wrap native calls that need pinned strings or buffers: logging setup,
 * error text lookup with a growing buffer, and two-pass image conversion. All state is static and
 * shared by every instance.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using TORRADOR.Readers.QA;
using TORRADOR.Readers.QA.FullPage;
using TORRADOR.Readers.QA.Interop;

namespace TORRADOR.Readers.QA
{
  /// <summary>
  /// The class used to access the high level API.
  /// </summary>
  /// <remarks>
  /// Includes functionality for logging, image conversion and responding to scanner events.
  /// </remarks>
  public class Reader
  {
    /// <summary>
    /// These are the caller-supplied callbacks, set by the subclass initialisation. When one is
    /// null, the forwarding methods below drop that kind of notification.
    /// </summary>
    protected static FullPage.DataDelegate realDataCallback = null;
    protected static FullPage.EventDelegate realEventCallback = null;
    protected static ErrorDelegate realErrorCallback = null;
    protected static FullPage.ProgressDelegate realProgressCallback = null;

    /// <summary>
    /// These are created once at type initialisation and handed to native code. Holding them in
    /// static fields keeps them reachable, so the garbage collector does not reclaim a delegate
    /// that native code may still call.
    /// </summary>
    internal static Interop.DataDelegate internalDataCallback =
        new Interop.DataDelegate(Reader.MarshalledDataCallback);
    internal static Interop.EventDelegate internalEventCallback =
        new Interop.EventDelegate(Reader.MarshalledEventCallback);
    internal static Interop.ErrorDelegate internalErrorCallback =
        new Interop.ErrorDelegate(Reader.MarshalledErrorCallback);
    internal static Interop.ProgressDelegate internalProgressCallback =
        new Interop.ProgressDelegate(Reader.MarshalledProgressCallback);

    /// <summary>
    /// Constructor
    /// </summary>
    public Reader()
    {
    }

    #region Callback Delegation and Helpers
    /// <summary>
    /// Forwards a native error report to the caller's handler if one is stored; otherwise the
    /// report is ignored.
    /// </summary>
    protected internal static void MarshalledErrorCallback(ErrorCode aErrorCode, string aErrorMsg)
    {
      if (realErrorCallback != null)
      {
        realErrorCallback(aErrorCode, aErrorMsg);
      }
    }
    /// <summary>
    /// The native aParam is not passed on, so the caller's callback receives only the event type.
    /// </summary>
    protected internal static void MarshalledEventCallback(IntPtr aParam, FullPage.EventType aEventType)
    {
      if (realEventCallback != null)
      {
        realEventCallback(aEventType);
      }
    }
    protected internal static void MarshalledProgressCallback(IntPtr aParam, float aProgressPercentage)
    {
      if (realProgressCallback != null)
      {
        realProgressCallback(aProgressPercentage);
      }
    }
    /// <summary>
    /// Converts the native payload with MarshalReaderData so the caller gets a typed object, such
    /// as a Bitmap, byte array or number, instead of a raw pointer. When no data callback is
    /// stored, the payload is not converted at all.
    /// </summary>
    protected internal static void MarshalledDataCallback(IntPtr aParam, FullPage.DataType aDataType, int aDataLen, IntPtr aDataPtr)
    {
      if (realDataCallback != null)
      {
        Object marshalled_data = MarshalReaderData(aDataType, aDataLen, aDataPtr);
        realDataCallback(aDataType, marshalled_data);
        // When the payload became a StringBuilder, the text the callback left in it is encoded as
        // ASCII and copied back over the native buffer at aDataPtr, so edits made by the callback
        // reach the native side.
        if (marshalled_data is StringBuilder)
        {
          StringBuilder asb = (StringBuilder)marshalled_data;
          ASCIIEncoding asciiEnc = new ASCIIEncoding();
          byte[] ascii_bytes = asciiEnc.GetBytes(asb.ToString());
          System.Runtime.InteropServices.Marshal.Copy(ascii_bytes, 0, aDataPtr, ascii_bytes.Length);
        }
      }
    }
    /// <summary>
    /// This is an intermediate classification between the reported data type and the conversion
    /// routine. Unknown is the first value, so it is also the enum's default.
    /// </summary>
    protected internal enum DataMarshalType : int
    {
      Unknown,
      AsciiString,
      Int32,
      Float,
      Bool,
      RawImage,
      BinaryData,
      ValidationCode,
      TriState,
      AsciiStringBuilder,
      MrzCodelineDataInt,
      MrzCodelineDataFloat,
      MrzCodelineDataIntArray,
      MrzCodelineDataCharArray,
      CodelineTestResult,
      QATravelDocType,
      QATestResult,
      DecodedDG1Data 
    }
    /// <summary>
    /// Maps each reported data type to how its bytes are read. Any type not listed keeps the
    /// initial Unknown, which MarshalReaderData decodes as a plain byte array. For example,
    /// IMAGE_UV maps to RawImage and becomes a bitmap, while RFID_DG3_VALIDATE maps to Int32.
    /// </summary>
    protected internal static DataMarshalType GetDataMarshalType(FullPage.DataType aDataType)
    {
      DataMarshalType return_type = DataMarshalType.Unknown;
      switch (aDataType)
      {
        // Count values are read as plain integers.
        case FullPage.DataType.TRAVEL_DOC_TYPE_COUNT:
        case FullPage.DataType.MRZ_CODELINE_COUNT:
        case FullPage.DataType.MRZ_NUM_OF_SPOTS:
        case FullPage.DataType.CODELINE_TEST_RESULT_COUNT:
        case FullPage.DataType.TEST_RESULT_COUNT:
        {
          return_type = DataMarshalType.Int32;
          break;
        }
        case FullPage.DataType.CODELINE_TEST_RESULT:
        {
          return_type = DataMarshalType.CodelineTestResult;
          break;
        }
        case FullPage.DataType.IMAGE_IR:
        case FullPage.DataType.IMAGE_VIS:
        case FullPage.DataType.IMAGE_UV:
        case FullPage.DataType.IMAGE_COAX:
        case FullPage.DataType.IMAGE_COAXIR:
        {
          return_type = DataMarshalType.RawImage;
          break;
        }
        // Per-codeline measurements use the codeline float form, while the character counts below
        // use the codeline integer form.
        case FullPage.DataType.MRZ_CODELINE_TOP:
        case FullPage.DataType.MRZ_CODELINE_BOTTOM:
        case FullPage.DataType.MRZ_CODELINE_LEFT:
        case FullPage.DataType.MRZ_CODELINE_RIGHT:
        case FullPage.DataType.MRZ_CODELINE_SKEW:
        case FullPage.DataType.MRZ_CODELINE_AVE_STROKE_WIDTH:
        case FullPage.DataType.MRZ_CODELINE_CHAR_HEIGHT:
        case FullPage.DataType.MRZ_CODELINE_WIDTH:
        case FullPage.DataType.MRZ_CODELINE_MIDDLE:
        case FullPage.DataType.MRZ_CODELINE_GAP_BELOW:
        {
          return_type = DataMarshalType.MrzCodelineDataFloat;
          break;
        }
        case FullPage.DataType.MRZ_CODELINE_CHAR_COUNT:
        case FullPage.DataType.MRZ_CODELINE_BAD_CHAR_COUNT:
        case FullPage.DataType.MRZ_CODELINE_BROKEN_CHAR_COUNT:
        {
            return_type = DataMarshalType.MrzCodelineDataInt;
            break;
        }
        case FullPage.DataType.MRZ_CODELINE_OCR_RESULTS:
        {
            return_type = DataMarshalType.MrzCodelineDataCharArray;
            break;
        }
        case FullPage.DataType.MRZ_CODELINE_OCR_SCORES:
        {
            return_type = DataMarshalType.MrzCodelineDataIntArray;
            break;
        }
        case FullPage.DataType.TRAVEL_DOC_TYPE:
        {
            return_type = DataMarshalType.QATravelDocType;
            break;
        }
        case FullPage.DataType.MRZ_CHECKDIGITS_VALIDATE:
        {
            return_type = DataMarshalType.Bool;
            break;
        }
        case FullPage.DataType.MRZ_Y_OFFSET:
        case FullPage.DataType.MRZ_PIXEL_SIZE:
        {
            return_type = DataMarshalType.Float;
            break;
        }
        case FullPage.DataType.TEST_RESULT:
        {
            return_type = DataMarshalType.QATestResult;
            break;
        }
        // Raw RFID data group files and the decoded DG2 photo are handed over as byte arrays, and
        // RFID_EF_CVCA_FILE at the end is treated the same way.
        case FullPage.DataType.RFID_EF_COM_FILE:
        case FullPage.DataType.RFID_EF_SOD_FILE:
        case FullPage.DataType.RFID_DG1_FILE:
        case FullPage.DataType.RFID_DG2_FILE:
        case FullPage.DataType.RFID_DG3_FILE:
        case FullPage.DataType.RFID_DG4_FILE:
        case FullPage.DataType.RFID_DG5_FILE:
        case FullPage.DataType.RFID_DG6_FILE:
        case FullPage.DataType.RFID_DG7_FILE:
        case FullPage.DataType.RFID_DG8_FILE:
        case FullPage.DataType.RFID_DG9_FILE:
        case FullPage.DataType.RFID_DG10_FILE:
        case FullPage.DataType.RFID_DG11_FILE:
        case FullPage.DataType.RFID_DG12_FILE:
        case FullPage.DataType.RFID_DG13_FILE:
        case FullPage.DataType.RFID_DG14_FILE:
        case FullPage.DataType.RFID_DG15_FILE:
        case FullPage.DataType.RFID_DG16_FILE:
        case FullPage.DataType.RFID_DECODED_DG2_PHOTO:
        { 
          return_type = DataMarshalType.BinaryData;
          break;
        }
        // Validation results for the data groups and signatures are read as 32-bit integers, not
        // as bools.
        case FullPage.DataType.RFID_DG1_VALIDATE:
        case FullPage.DataType.RFID_DG2_VALIDATE:
        case FullPage.DataType.RFID_DG3_VALIDATE:
        case FullPage.DataType.RFID_DG4_VALIDATE:
        case FullPage.DataType.RFID_DG5_VALIDATE:
        case FullPage.DataType.RFID_DG6_VALIDATE:
        case FullPage.DataType.RFID_DG7_VALIDATE:
        case FullPage.DataType.RFID_DG8_VALIDATE:
        case FullPage.DataType.RFID_DG9_VALIDATE:
        case FullPage.DataType.RFID_DG10_VALIDATE:
        case FullPage.DataType.RFID_DG11_VALIDATE:
        case FullPage.DataType.RFID_DG12_VALIDATE:
        case FullPage.DataType.RFID_DG13_VALIDATE:
        case FullPage.DataType.RFID_DG14_VALIDATE:
        case FullPage.DataType.RFID_DG15_VALIDATE:
        case FullPage.DataType.RFID_DG16_VALIDATE:
        case FullPage.DataType.RFID_SIGNEDATTRS_VALIDATE:
        case FullPage.DataType.RFID_SIGNATURE_VALIDATE:
        {
          return_type = DataMarshalType.Int32;
          break;
        }
        // These statuses use the tri-state form rather than a bool.
        case FullPage.DataType.RFID_BAC_STATUS:
        case FullPage.DataType.RFID_ACTIVE_AUTHENTICATION:
        case FullPage.DataType.RFID_VALIDATE_DOC_SIGNER_CERT:
        case FullPage.DataType.RFID_CHIP_AUTH_STATUS:
        case FullPage.DataType.RFID_TERMINAL_AUTH_STATUS:
        {
          return_type = DataMarshalType.TriState;
          break;
        }
        case FullPage.DataType.RFID_AIRBAUD:
        case FullPage.DataType.RFID_CHIPID:
        {
          return_type = DataMarshalType.AsciiString;
          break;
        }
        case FullPage.DataType.RFID_DECODED_DG1_CODELINE:
        {
            return_type = DataMarshalType.DecodedDG1Data;
            break;
        }
        case FullPage.DataType.RFID_EF_CVCA_FILE:
        {
            return_type = DataMarshalType.BinaryData;
          break;
        }
      }
      return return_type;
    }
    /// <summary>
    /// Passes aDataPtr and aDataLength to the Marshaller routine chosen by the marshalling kind.
    /// The type of the returned object depends on that kind, so callers test it at run time, as
    /// MarshalledDataCallback does for StringBuilder.
    /// </summary>
    protected internal static Object MarshalReaderData(FullPage.DataType aDataType, Int32 aDataLength, IntPtr aDataPtr)
    {
      Object return_data = null;
      DataMarshalType data_type = Reader.GetDataMarshalType(aDataType);
      switch (data_type)
      {
        case DataMarshalType.AsciiString:
        {
          return_data = Marshaller.PtrToAsciiString(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.Int32:
        {
          return_data = Marshaller.PtrToInt32(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.Float:
        {
          return_data = Marshaller.PtrToFloat(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.Bool:
        {
          return_data = Marshaller.PtrToBool(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.RawImage:
        {
          return_data = Marshaller.PtrToBitmap(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.BinaryData:
        {
          return_data = Marshaller.PtrToByteArray(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.ValidationCode:
        {
          return_data = Marshaller.PtrToValidationCode(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.TriState:
        {
          return_data = Marshaller.PtrToTriState(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.AsciiStringBuilder:
        {
          return_data = Marshaller.PtrToAsciiStringBuilder(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.MrzCodelineDataInt:
        {
          return_data = Marshaller.PtrToCodelineDataInt(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.MrzCodelineDataFloat:
        {
          return_data = Marshaller.PtrToCodelineDataFloat(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.MrzCodelineDataIntArray:
        {
          return_data = Marshaller.PtrToCodelineDataIntArray(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.MrzCodelineDataCharArray:
        {
          return_data = Marshaller.PtrToCodelineDataCharArray(aDataPtr, aDataLength);
          break;
        }
        case DataMarshalType.QATravelDocType:
        {
            return_data = Marshaller.PtrToQATravelDocType(aDataPtr, aDataLength);
            break;
        }
        case DataMarshalType.CodelineTestResult:
        {
            return_data = Marshaller.PtrToQACodelineResult(aDataPtr, aDataLength);
            break;
        }
        case DataMarshalType.QATestResult:
        {
            return_data = Marshaller.PtrToTestResult(aDataPtr, aDataLength);
            break;
        }
        case DataMarshalType.DecodedDG1Data:
        {
            return_data = Marshaller.PtrToDG1Data(aDataPtr, aDataLength);
            break;
          }
        // Unknown, and any kind without its own branch, falls back to a byte array, so unmapped
        // data types still reach the caller as raw bytes.
        case DataMarshalType.Unknown:
        default:
        {
          return_data = Marshaller.PtrToByteArray(aDataPtr, aDataLength);
          break;
        }
      }
      return return_data;
    }
    #endregion Helper

    #region Base class methods
    #region HighLevelAPI
    /// <summary>
    /// Passes straight through to the native API and returns its error code.
    /// </summary>
    public static ErrorCode Terminate()
    {
      return HighLevelAPI.Terminate();
    }

    /**
     * Enables or disables audit logging.
     *
     * @param aEnabled Sets whether audit file logging is enabled or disabled.
     * @param aFilename The name of the audit file to be used.
     */
    public static ErrorCode EnableAuditLogging(bool aEnabled, string aFilename)
    {
      // The filename is pinned as an ANSI string only for the native call, and the handle is freed
      // in finally even if the call throws. The pointer is therefore not valid once this method
      // returns.
      ErrorCode error_code = ErrorCode.NO_ERROR_OCCURRED;
      GCHandle pinned_aFilename = Marshaller.CreatePinnedAnsiString(aFilename);
      IntPtr p_aFilename = Marshaller.GetAddressOfPinnedObject(pinned_aFilename);
      try
      {
        error_code = HighLevelAPI.EnableAuditLogging(aEnabled, p_aFilename);
      }
      finally
      {
        Marshaller.FreeGCHandles(pinned_aFilename);
      }
      return error_code;
    }

    /**
    * Enables or disables internal package logging.
    *
    * @param aEnabled Sets whether file logging is enabled or disabled.
    * @param aLogLevel The log level as defined in DebugLogLevel.
    * @param aLogMask The log mask as defined in DebugLogType.
    * @param aFilename The name of the log file to be used.
    */
    public static ErrorCode EnableLogging(bool aEnabled, int aLogLevel, int aLogMask, string aFilename)
    {
      // Uses the same pinning pattern as EnableAuditLogging; aLogLevel and aLogMask are passed
      // through unchecked.
      ErrorCode error_code = ErrorCode.NO_ERROR_OCCURRED;
      GCHandle pinned_aFilename = Marshaller.CreatePinnedAnsiString(aFilename);
      IntPtr p_aFilename = Marshaller.GetAddressOfPinnedObject(pinned_aFilename);
      try
      {
        error_code = HighLevelAPI.EnableLogging(aEnabled, aLogLevel, aLogMask, p_aFilename);
      }
      finally
      {
        Marshaller.FreeGCHandles(pinned_aFilename);
      }
      return error_code;
    }

    /// <summary>
    /// Fetches the text for an error code using a buffer that grows on demand. Suppose the first
    /// pass, with capacity 0, gets ERROR_STRING_BUFFER_TOO_SMALL and a required size of 40:
    /// buffer_size becomes 41 and the call is retried. If a retry still reports too small and the
    /// required size is not above the buffer already used, the loop stops. Any error other than too
    /// small also ends the loop, and in either case that code is returned with aErrorString null.
    /// </summary>
    public static ErrorCode GetErrorMessage(ErrorCode aErrorCode, out string aErrorString)
    {
      Int32 max_error_string_size = 0;
      Int32 buffer_size = 0;
      ErrorCode error_code = ErrorCode.NO_ERROR_OCCURRED;
      StringBuilder asb;
      aErrorString = null;
      bool looping;
      do
      {
        // A fresh StringBuilder is made on every pass so its capacity matches the latest
        // buffer_size.
        asb = new StringBuilder(buffer_size);
        looping = false;
        error_code = HighLevelAPI.GetErrorMessage(aErrorCode, asb, ref max_error_string_size);
        if (error_code == ErrorCode.NO_ERROR_OCCURRED)
        {
          aErrorString = asb.ToString();
        }
        else if (error_code == ErrorCode.ERROR_STRING_BUFFER_TOO_SMALL)
        {
          // only try again if the required size is larger than the buffer used
          looping = buffer_size < max_error_string_size;
          // add 1 to the required size for NULL terminated
          buffer_size = max_error_string_size + 1;
        }
      } while (looping);
      return error_code;
    }
    /// <summary>
    /// Converts image bytes in two native calls. The first passes a zero output pointer so that
    /// only the required length comes back in outBufferLen, and the second fills a buffer of
    /// exactly that length. aOutBuffer is null whenever the first call fails.
    /// </summary>
    public static ErrorCode ImageConvertFomat(FullPage.ImageFormat aDestinationFormat, byte[] aInBuffer, out byte[] aOutBuffer)
    {
      ErrorCode return_code = ErrorCode.NO_ERROR_OCCURRED;
      GCHandle p_inbuffer;
      GCHandle p_outbuffer;
      int outBufferLen = 0;

      // Pinned so the garbage collector cannot move the array while native code reads it; the
      // handle is released in finally.
      p_inbuffer = GCHandle.Alloc(aInBuffer, GCHandleType.Pinned);

      try
      {
        return_code = HighLevelAPI.ImageConvertFormat((Int32)aDestinationFormat, Marshaller.GetAddressOfPinnedObject(p_inbuffer), aInBuffer.Length, IntPtr.Zero, ref outBufferLen);
      }
      finally
      {
        Marshaller.FreeGCHandles(p_inbuffer);
      }

      if (return_code == ErrorCode.NO_ERROR_OCCURRED)
      {
        // If the second call fails, aOutBuffer is still returned allocated, so the returned code
        // must be checked before using it.
        aOutBuffer = new byte[outBufferLen];
        // The input is pinned again because the handle from the sizing call was already freed.
        p_inbuffer = GCHandle.Alloc(aInBuffer, GCHandleType.Pinned);
        p_outbuffer = GCHandle.Alloc(aOutBuffer, GCHandleType.Pinned);
        try
        {
          return_code = HighLevelAPI.ImageConvertFormat((Int32)aDestinationFormat, Marshaller.GetAddressOfPinnedObject(p_inbuffer), aInBuffer.Length, Marshaller.GetAddressOfPinnedObject(p_outbuffer), ref outBufferLen);
        }
        finally
        {
          Marshaller.FreeGCHandles(p_inbuffer);
          Marshaller.FreeGCHandles(p_outbuffer);
        }
      }
      else
      {
        aOutBuffer = null;
      }
      return return_code;
    }
    /// <summary>
    /// Calls the byte overload and turns its output into a Bitmap. When aDestinationFormat is the
    /// enum's default value, no conversion is attempted: NO_ERROR_OCCURRED is returned and
    /// aOutBitmap stays null.
    /// </summary>
    public static ErrorCode ImageConvertFomat(FullPage.ImageFormat aDestinationFormat, byte[] aInBuffer, out Bitmap aOutBitmap)
    {
      ErrorCode return_code = ErrorCode.NO_ERROR_OCCURRED;
      aOutBitmap = null;
      if (aDestinationFormat != default(FullPage.ImageFormat))
      {
        byte[] out_buffer;
        return_code = Reader.ImageConvertFomat(aDestinationFormat, aInBuffer, out out_buffer);
        if (return_code == ErrorCode.NO_ERROR_OCCURRED)
        {
          aOutBitmap = Marshaller.PtrToBitmap(out_buffer, out_buffer.Length);
        }
      }
      return return_code;
    }
    #endregion HighLevelAPI
    #endregion Base class methods


  }
}
