namespace TORRADOR.Readers
{
  /// <summary>
  /// The result of a reader call; zero is success. Shared by every reader library.
  /// </summary>
  public enum ErrorCode : int
  {
    NO_ERROR_OCCURRED = 0,
    ERROR_STRING_BUFFER_TOO_SMALL,
    ERROR_FILE_NOT_FOUND,
    ERROR_NOT_INITIALISED,
    ERROR_NO_DOCUMENT,
    ERROR_INVALID_PARAMETER,
    ERROR_IMAGE_CONVERSION_FAILED
  }

  /// <summary>
  /// Receives the errors a reader reports.
  /// </summary>
  public delegate void ErrorDelegate(ErrorCode aErrorCode, string aErrorMessage);
}
