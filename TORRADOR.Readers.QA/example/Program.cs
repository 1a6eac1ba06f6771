/*
 * Walks the QA reader through one session: it turns logging on, calls Initialise with four
 * callbacks, then requests the document list, runs a QA and sets both QA results. It then calls
 * Initialise again with only the event callback, looks up an error message, runs optional image
 * conversions, turns logging off and calls Terminate. Run prints each label before the call, so
 * anything the callbacks print during the call appears indented under that label, ahead of the
 * returned code. The log and audit files are printed at the end.
 */
using System;
using System.Drawing;
using System.IO;
using TORRADOR.Readers;
using TORRADOR.Readers.QA;
using TORRADOR.Readers.QA.FullPage;

namespace TORRADOR.Readers.QA.Example
{
  /// <summary>
  /// QAs the document on the scanner through NonBlockingReader and prints what the callbacks
  /// deliver. Arguments: the document types file, then a folder for the logs.
  /// </summary>
  class Program
  {
    static void Main(string[] args)
    {
      // The default paths are relative, so they resolve against the working directory.
      string docTypes = args.Length > 0 ? args[0] : "TORRADOR.Readers.QA/example/sample/doctypes.txt";
      string logDir = args.Length > 1 ? args[1] : Path.GetTempPath();
      string log = Path.Combine(logDir, "qa-example.log");
      string audit = Path.Combine(logDir, "qa-example-audit.log");
      // Both logs are deleted so the files printed at the end hold only this run; File.Delete
      // ignores a missing file.
      File.Delete(log);
      File.Delete(audit);

      Console.WriteLine("EnableLogging / EnableAuditLogging on: " + Reader.EnableLogging(true, 5, -1, log) + ", " + Reader.EnableAuditLogging(true, audit));
      Run("Initialise", () => NonBlockingReader.Initialise(docTypes, OnData, OnEvent, OnError, OnProgress));
      Run("NBM_RequestTravelDocList", () => NonBlockingReader.NBM_RequestTravelDocList());
      Run("NBM_QADocumentsPlacedOnScanner(0)", () => NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0));
      Run("NBM_SetDocumentQAResult(true)", () => NonBlockingReader.NBM_SetDocumentQAResult(true));
      Run("NBM_SetDocumentQAResult(false)", () => NonBlockingReader.NBM_SetDocumentQAResult(false));
      // The error callback is null here as well as the data and progress callbacks.
      Run("Initialise with the event callback only (data and progress are dropped)", () => NonBlockingReader.Initialise(docTypes, null, OnEvent, null, null));
      Run("NBM_QADocumentsPlacedOnScanner(0)", () => NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0));

      string message;
      ErrorCode code = Reader.GetErrorMessage(ErrorCode.ERROR_NO_DOCUMENT, out message);
      Console.WriteLine("GetErrorMessage(ERROR_NO_DOCUMENT): " + code + ", \"" + message + "\"");

      string document = Environment.GetEnvironmentVariable("RTQA_SCANNER_DOCUMENT");
      // The image block runs only when RTQA_SCANNER_DOCUMENT names a folder holding vis.bmp;
      // otherwise it is skipped.
      string image = document == null ? null : Path.Combine(document, "vis.bmp");
      if (image != null && File.Exists(image))
      {
        byte[] bmp = File.ReadAllBytes(image);
        byte[] png;
        Bitmap bitmap;
        code = Reader.ImageConvertFomat(ImageFormat.PNG, bmp, out png);
        // A PNG file starts with byte 0x89 and then the letters P, N, G, so indexes 1 to 3 are
        // checked; png.Length throws if no array came back.
        Console.WriteLine("ImageConvertFomat(PNG) to bytes: " + code + ", " + png.Length + " bytes, PNG signature " + (png[1] == 'P' && png[2] == 'N' && png[3] == 'G'));
        code = Reader.ImageConvertFomat(ImageFormat.PNG, bmp, out bitmap);
        Console.WriteLine("ImageConvertFomat(PNG) to a Bitmap: " + code + ", " + bitmap.Width + "x" + bitmap.Height + ", top left " + bitmap.GetPixel(0, 0));
        // NONE converts nothing, so the bitmap is expected to come back null, and the line says
        // so.
        code = Reader.ImageConvertFomat(ImageFormat.NONE, png, out bitmap);
        Console.WriteLine("ImageConvertFomat(NONE) to a Bitmap: " + code + ", " + (bitmap == null ? "nothing converted" : "a bitmap"));
      }

      Console.WriteLine("EnableLogging / EnableAuditLogging off: " + Reader.EnableLogging(false, 0, 0, null) + ", " + Reader.EnableAuditLogging(false, null));
      Console.WriteLine("Terminate: " + Reader.Terminate());
      Console.WriteLine("log:");
      // File.ReadAllText throws if logging never created the file.
      Console.Write(File.ReadAllText(log));
      Console.WriteLine("audit log:");
      Console.Write(File.ReadAllText(audit));
    }

    static void Run(string aLabel, Func<ErrorCode> aCall)
    {
      Console.WriteLine(aLabel);
      Console.WriteLine("   returned " + aCall());
    }

    /// <summary>
    /// Picks the text by the runtime type of aData, testing null first; a type not listed prints
    /// its type name and ToString.
    /// </summary>
    static void OnData(DataType aDataType, Object aData)
    {
      string text;
      if (aData == null)
        text = "null";
      else if (aData is Bitmap)
        text = "Bitmap " + ((Bitmap)aData).Width + "x" + ((Bitmap)aData).Height;
      else if (aData is MRZCodelineData)
      {
        MRZCodelineData line = (MRZCodelineData)aData;
        // A char[] codeline is padded with NUL characters, which are trimmed here. Int32, float
        // and Int32[] values print through ToString, so an Int32[] shows as System.Int32[].
        object value = line.puData is char[] ? new string((char[])line.puData).TrimEnd('\0') : line.puData;
        text = "codeline " + line.puCodelineNum + ": " + value;
      }
      else if (aData is TravelDocType)
        text = ((TravelDocType)aData).puDocType + " " + ((TravelDocType)aData).puName;
      else if (aData is TestResult)
        text = ((TestResult)aData).puDescription + ", passed " + ((TestResult)aData).puPassed;
      else
        text = aData.GetType().Name + " " + aData;
      Console.WriteLine("   data " + aDataType + ": " + text);
    }

    static void OnEvent(EventType aEventType)
    {
      Console.WriteLine("   event " + aEventType);
    }

    static void OnError(ErrorCode aErrorCode, string aErrorMessage)
    {
      Console.WriteLine("   error " + aErrorCode + ": " + aErrorMessage);
    }

    static void OnProgress(float aProgressPercentage)
    {
      Console.WriteLine("   progress " + aProgressPercentage + "%");
    }
  }
}
