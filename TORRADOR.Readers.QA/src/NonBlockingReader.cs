/*
 * Starts and drives the non-blocking reader API. Initialise stores the caller's data, event, error
 * and progress callbacks in static fields inherited from Reader. For each callback that is not
 * null, it gives the native layer Reader's fixed forwarding delegate, along with a pinned copy of
 * the document-types path that stays pinned only for that call. Results then reach the caller
 * through those forwarding delegates, so the callbacks stored last are the ones invoked. The other
 * static methods pass a document type, a pass/fail verdict or a travel-document-list request to
 * the native API and return its error code.
 */
using System;

using TORRADOR.Readers.QA;
using TORRADOR.Readers.QA.FullPage;
using TORRADOR.Readers.QA.Interop;
using System.Runtime.InteropServices;

namespace TORRADOR.Readers.QA
{
  /// <summary>
  /// The class used to access the non-blocking high level API.
  /// </summary>
  /// <remarks>
  /// Includes functionality for initialisation, document quality checks and responding to scanner events.
  /// </remarks>
  public class NonBlockingReader : Reader
  {
    public NonBlockingReader()
    {
    }
    /// <summary>
    /// Calling this again replaces the stored callbacks for every Reader and NonBlockingReader,
    /// because they live in static fields shared with the base class.
    /// </summary>
    public static ErrorCode Initialise(string aDocTypesFilePath, 
                                       FullPage.DataDelegate aDataCallback, 
                                       FullPage.EventDelegate aEventCallback, 
                                       ErrorDelegate aErrorCallback,
                                       FullPage.ProgressDelegate aProgressCallback)
    {
      // The user callbacks are stored before the native call, so a callback raised while
      // NBM_Initialise is still running already finds them set.
      realDataCallback = aDataCallback;
      realEventCallback = aEventCallback;
      realErrorCallback = aErrorCallback;
      realProgressCallback = aProgressCallback;

      Interop.DataDelegate i_data_cb = null;
      Interop.EventDelegate i_event_cb = null;
      Interop.ErrorDelegate i_error_cb = null;
      Interop.ProgressDelegate i_progress_cb = null;

      GCHandle pin_path;

      // these are needed to prevent them from being garbage collected while outside of managed control
      if (realDataCallback != null)
      {
        // Reader's static delegate is passed rather than a new one, so it stays reachable while
        // native code holds it. A null user callback leaves null here, so nothing is registered
        // natively for that kind of notification.
        i_data_cb = internalDataCallback;
      }
      if (realEventCallback != null)
      {
        i_event_cb = internalEventCallback;
      }
      if (realErrorCallback != null)
      {
        i_error_cb = internalErrorCallback;
      }
      if (realProgressCallback != null)
      {
        i_progress_cb = internalProgressCallback;
      }

      // The pinned path is valid only during NBM_Initialise, and the finally block releases the
      // handle even if the call throws.
      pin_path = Marshaller.CreatePinnedAnsiString(aDocTypesFilePath);
      try
      {
        return HighLevelAPI.NBM_Initialise(Marshaller.GetAddressOfPinnedObject(pin_path),
                                           i_data_cb,
                                           i_event_cb,
                                           i_error_cb,
                                           i_progress_cb,
                                           System.IntPtr.Zero);
      }
      finally
      {
        Marshaller.FreeGCHandles(pin_path);
      }
    }
    /// <summary>
    /// These three wrappers forward their argument to the matching native call and return its error
    /// code unchanged.
    /// </summary>
    public static ErrorCode NBM_QADocumentsPlacedOnScanner(int aDocType)
    {
      return HighLevelAPI.NBM_QADocumentsPlacedOnScanner(aDocType);
    }
    public static ErrorCode NBM_SetDocumentQAResult(bool aPass)
    {
      return HighLevelAPI.NBM_SetDocumentQAResult(aPass);
    }
    public static ErrorCode NBM_RequestTravelDocList()
    {
      return HighLevelAPI.NBM_RequestTravelDocList();
    }
    /// <summary>
    /// Uses the same null-to-null callback selection as Initialise, but swaps the callbacks without
    /// supplying the document-types path again.
    /// </summary>
    private ErrorCode NBM_ChangeCallbacks(FullPage.DataDelegate aDataCallback,
                                          FullPage.EventDelegate aEventCallback,
                                          ErrorDelegate aErrorCallback,
                                          FullPage.ProgressDelegate aProgressCallback)

    {
      realDataCallback = aDataCallback;
      realEventCallback = aEventCallback;
      realErrorCallback = aErrorCallback;
      realProgressCallback = aProgressCallback;

      Interop.DataDelegate i_data_cb = null;
      Interop.EventDelegate i_event_cb = null;
      Interop.ErrorDelegate i_error_cb = null;
      Interop.ProgressDelegate i_progress_cb = null;

      // these are needed to prevent them from being garbage collected while outside of managed control
      if (realDataCallback != null)
      {
        i_data_cb = internalDataCallback;
      }
      if (realEventCallback != null)
      {
        i_event_cb = internalEventCallback;
      }
      if (realErrorCallback != null)
      {
        i_error_cb = internalErrorCallback;
      }
      if (realProgressCallback != null)
      {
        i_progress_cb = internalProgressCallback;
      }

      return HighLevelAPI.NBM_ChangeCallbacks(i_data_cb,
                                              i_event_cb,
                                              i_error_cb,
                                              i_progress_cb,
                                              IntPtr.Zero);
    }
  }

  /// <summary>
  /// A plain day, month and year container whose fields are not range-checked.
  /// </summary>
  public struct Date
  {
    public int Day;
    public int Month;
    public int Year;
  }
}
