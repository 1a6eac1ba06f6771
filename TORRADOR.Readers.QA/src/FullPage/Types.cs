/*
 * Defines the public side of the full-page QA reader's data. It holds the data, event and progress
 * delegates, enums whose values must match the native library's numbering, and structs laid out to
 * be marshalled straight from native memory. The interop delegates take DataType and EventType as
 * parameters, so native integers arrive as these enum values unchanged. MRZCodelineData here is
 * the managed counterpart of the interop struct, holding the value itself.
 */
using System;
using System.Runtime.InteropServices;
using TORRADOR.Readers.QA.Interop;

namespace TORRADOR.Readers.QA.FullPage
{
  /// <summary>
  /// Receives the scanner's data, already turned into a .NET value (see Reader.GetDataMarshalType).
  /// </summary>
  public delegate void DataDelegate(DataType aDataType, Object aData);
  public delegate void EventDelegate(EventType aEventType);
  public delegate void ProgressDelegate(float aProgressPercentage);

  /// <summary>
  /// The kinds of data the scanner reports; the native library numbers them in this order.
  /// </summary>
  public enum DataType : int
  {
    /// <summary>
    /// Values are implicit, counting from 0 (TRAVEL_DOC_TYPE_COUNT) to 76 (RFID_EF_CVCA_FILE);
    /// adding or moving a member shifts every value after it away from the native numbers.
    /// </summary>
    TRAVEL_DOC_TYPE_COUNT,
    TRAVEL_DOC_TYPE,
    IMAGE_VIS,
    IMAGE_IR,
    IMAGE_UV,
    IMAGE_COAX,
    IMAGE_COAXIR,
    MRZ_CODELINE_COUNT,
    MRZ_CODELINE_CHAR_COUNT,
    MRZ_CODELINE_OCR_RESULTS,
    MRZ_CHECKDIGITS_VALIDATE,
    TEST_RESULT_COUNT,
    TEST_RESULT,
    MRZ_NUM_OF_SPOTS,
    CODELINE_TEST_RESULT_COUNT,
    CODELINE_TEST_RESULT,
    MRZ_CODELINE_TOP,
    MRZ_CODELINE_BOTTOM,
    MRZ_CODELINE_LEFT,
    MRZ_CODELINE_RIGHT,
    MRZ_CODELINE_SKEW,
    MRZ_CODELINE_AVE_STROKE_WIDTH,
    MRZ_CODELINE_CHAR_HEIGHT,
    MRZ_CODELINE_WIDTH,
    MRZ_CODELINE_MIDDLE,
    MRZ_CODELINE_GAP_BELOW,
    MRZ_CODELINE_BAD_CHAR_COUNT,
    MRZ_CODELINE_BROKEN_CHAR_COUNT,
    MRZ_CODELINE_OCR_SCORES,
    MRZ_Y_OFFSET,
    MRZ_PIXEL_SIZE,
    RFID_EF_COM_FILE,
    RFID_EF_SOD_FILE,
    RFID_DG1_FILE,
    RFID_DG2_FILE,
    RFID_DG3_FILE,
    RFID_DG4_FILE,
    RFID_DG5_FILE,
    RFID_DG6_FILE,
    RFID_DG7_FILE,
    RFID_DG8_FILE,
    RFID_DG9_FILE,
    RFID_DG10_FILE,
    RFID_DG11_FILE,
    RFID_DG12_FILE,
    RFID_DG13_FILE,
    RFID_DG14_FILE,
    RFID_DG15_FILE,
    RFID_DG16_FILE,
    RFID_DECODED_DG2_PHOTO,
    RFID_DG1_VALIDATE,
    RFID_DG2_VALIDATE,
    RFID_DG3_VALIDATE,
    RFID_DG4_VALIDATE,
    RFID_DG5_VALIDATE,
    RFID_DG6_VALIDATE,
    RFID_DG7_VALIDATE,
    RFID_DG8_VALIDATE,
    RFID_DG9_VALIDATE,
    RFID_DG10_VALIDATE,
    RFID_DG11_VALIDATE,
    RFID_DG12_VALIDATE,
    RFID_DG13_VALIDATE,
    RFID_DG14_VALIDATE,
    RFID_DG15_VALIDATE,
    RFID_DG16_VALIDATE,
    RFID_SIGNEDATTRS_VALIDATE,
    RFID_SIGNATURE_VALIDATE,
    RFID_BAC_STATUS,
    RFID_ACTIVE_AUTHENTICATION,
    RFID_VALIDATE_DOC_SIGNER_CERT,
    RFID_CHIP_AUTH_STATUS,
    RFID_TERMINAL_AUTH_STATUS,
    RFID_AIRBAUD,
    RFID_CHIPID,
    RFID_DECODED_DG1_CODELINE,
    RFID_EF_CVCA_FILE
  }

  /// <summary>
  /// DOCUMENT_PLACED is 0 and QA_COMPLETE is 1, received straight from native code like DataType.
  /// </summary>
  public enum EventType : int
  {
    DOCUMENT_PLACED,
    QA_COMPLETE
  }

  /// <summary>
  /// Destination formats of Reader.ImageConvertFomat; the default, NONE, converts nothing.
  /// </summary>
  public enum ImageFormat : int
  {
    /// <summary>
    /// NONE is 0, so a zeroed or default ImageFormat asks for no conversion; the rest run from BMP
    /// 1 to TIFF 4.
    /// </summary>
    NONE,
    BMP,
    JPEG,
    PNG,
    TIFF
  }

  public enum ValidationCode : int
  {
    NOT_VALIDATED,
    VALID,
    INVALID
  }

  /// <summary>
  /// FALSE is 0, TRUE is 1 and UNKNOWN is 2, so it is not interchangeable with a bool.
  /// </summary>
  public enum TriState : int
  {
    FALSE,
    TRUE,
    UNKNOWN
  }

  /// <summary>
  /// Sequential layout with Ansi strings mirrors the native struct field by field. A ByValTStr
  /// field is an inline char buffer of SizeConst bytes, read back as a string of at most SizeConst
  /// - 1 characters.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct TravelDocType
  {
    public Int32 puDocType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_DATA_FIELD_LENGTH)]
    public string puName;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct TestResult
  {
    public Int32 puTestNum;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_DATA_FIELD_LENGTH)]
    public string puDescription;
    /// <summary>
    /// Marshalled as a 4-byte Win32 BOOL, where any nonzero value is true.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool puPassed;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct CodelineTestResult
  {
    public Int32 puCodelineNum;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_CODELINE_FIELD_LENGTH)]
    public string puFieldName;
    /// <summary>
    /// An int-sized enum, so it takes 4 bytes in the native layout.
    /// </summary>
    public ValidationCode puResult;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  public struct DecodedDG1Data
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_CODELINE_FIELD_LENGTH)]
    public string puDocumentNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_CODELINE_FIELD_LENGTH)]
    public string puName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_OPTIONAL_DATA_LENGTH)]
    public string puOptionalData;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_CODELINE_LENGTH)]
    public string puCodeline;
  }

  /// <summary>
  /// One codeline's value: an Int32, a float, an Int32[] or a char[].
  /// </summary>
  public class MRZCodelineData
  {
    /// <summary>
    /// Unlike the interop struct of the same name, this is a class whose puData holds the value
    /// itself rather than a pointer.
    /// </summary>
    public Int32 puCodelineNum;
    public Object puData;
  }
}
