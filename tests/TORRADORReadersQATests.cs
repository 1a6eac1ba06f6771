/*
 * Tests the TORRADOR QA reader through its static NonBlockingReader and Reader entry points over a
 * scanner document kept as files. Initialise takes a document-types file and four callbacks, and
 * the tests record every callback into the data and calls lists so the order and values can be
 * checked. A document is "placed" by writing codeline.txt and vis.bmp into the folder that
 * RTQA_SCANNER_DOCUMENT names. Dispose calls Terminate so no state carries into the next test. The
 * last tests build native buffers by hand and pass them through MarshalReaderData to check each
 * data type's .NET result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TORRADOR.Readers;
using TORRADOR.Readers.QA;
using TORRADOR.Readers.QA.FullPage;
using Xunit;

namespace Readers.Tests
{
  // Reaches the protected conversion that the reader applies to every native buffer.
  class ReaderProbe : Reader
  {
    /// <summary>
    /// Passes its arguments straight through to MarshalReaderData.
    /// </summary>
    public static object Marshal(DataType aType, int aLength, IntPtr aData)
    {
      return MarshalReaderData(aType, aLength, aData);
    }
  }

  public class TORRADORReadersQATests : IDisposable
  {
    const string Td3Line1 = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<";
    /// <summary>
    /// Both TD3 lines are 44 characters, which is the per-line character count the QA test expects.
    /// </summary>
    const string Td3Line2 = "L898902C36UTO7408122F1204159ZE184226B<<<<<10";
    readonly string folder = Path.Combine(Path.GetTempPath(), "qa-" + Guid.NewGuid().ToString("N"));
    readonly string previousDocument = Environment.GetEnvironmentVariable("RTQA_SCANNER_DOCUMENT");
    readonly string docTypes;
    readonly string document;
    /// <summary>
    /// Holds each (DataType, value) pair from the data callback, in the order they arrive.
    /// </summary>
    readonly List<KeyValuePair<DataType, object>> data = new List<KeyValuePair<DataType, object>>();
    /// <summary>
    /// Events, errors and progress are recorded as text, in one list, so their order across kinds
    /// can be asserted.
    /// </summary>
    readonly List<string> calls = new List<string>();

    public TORRADORReadersQATests()
    {
      document = Path.Combine(folder, "document");
      Directory.CreateDirectory(document);
      docTypes = Path.Combine(folder, "doctypes.txt");
      // The line position is the document type number. The second line gets puDocType 1, and
      // NBM_QADocumentsPlacedOnScanner takes this number as the expected type.
      File.WriteAllLines(docTypes, new[] { "TD3 Passport", "TD1 Identity card" });
      Environment.SetEnvironmentVariable("RTQA_SCANNER_DOCUMENT", document);
    }

    public void Dispose()
    {
      // Reader keeps static state, so it is reset after each test, which then starts
      // uninitialised.
      Reader.Terminate();
      Directory.Delete(folder, true);
      Environment.SetEnvironmentVariable("RTQA_SCANNER_DOCUMENT", previousDocument);
    }

    ErrorCode InitialiseAll()
    {
      return NonBlockingReader.Initialise(docTypes,
        (t, d) => data.Add(new KeyValuePair<DataType, object>(t, d)),
        e => calls.Add("event " + e),
        (c, m) => calls.Add("error " + c + " " + m),
        p => calls.Add("progress " + p));
    }

    void PlaceDocument(params string[] aCodelines)
    {
      // One codeline per line, plus a 24bpp 8×6 bitmap with one coloured pixel that the QA test
      // reads back as IMAGE_VIS.
      File.WriteAllLines(Path.Combine(document, "codeline.txt"), aCodelines);
      using (Bitmap vis = new Bitmap(8, 6, PixelFormat.Format24bppRgb))
      {
        vis.SetPixel(3, 2, Color.FromArgb(10, 120, 240));
        vis.Save(Path.Combine(document, "vis.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
      }
    }

    object Only(DataType aType)
    {
      // Single throws when the type is missing or was delivered more than once, so each use also
      // asserts it arrived exactly once.
      return data.Single(d => d.Key == aType).Value;
    }

    [Fact]
    public void InitialiseNeedsTheDocumentTypesFile()
    {
      // With only the error callback given, the missing file is still reported through it, and the
      // reader stays uninitialised afterwards.
      Assert.Equal(ErrorCode.ERROR_FILE_NOT_FOUND, NonBlockingReader.Initialise(Path.Combine(folder, "missing.txt"), null, null, (c, m) => calls.Add("error " + c), null));
      Assert.Equal(new[] { "error ERROR_FILE_NOT_FOUND" }, calls);
      Assert.Equal(ErrorCode.ERROR_NOT_INITIALISED, NonBlockingReader.NBM_RequestTravelDocList());
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, InitialiseAll());
    }

    [Fact]
    public void TheTravelDocListReachesTheDataCallback()
    {
      InitialiseAll();
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, NonBlockingReader.NBM_RequestTravelDocList());
      // One TRAVEL_DOC_TYPE_COUNT entry, then one TravelDocType per line of the file, so data[2]
      // is the second type.
      Assert.Equal(3, data.Count);
      Assert.Equal(2, Only(DataType.TRAVEL_DOC_TYPE_COUNT));
      TravelDocType second = (TravelDocType)data[2].Value;
      Assert.Equal(1, second.puDocType);
      Assert.Equal("TD1 Identity card", second.puName);
    }

    [Fact]
    public void QaDeliversEventsProgressAndDataAsDotNetValues()
    {
      PlaceDocument(Td3Line1, Td3Line2);
      InitialiseAll();
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0));
      // The event, progress and completion callbacks interleave in this exact order in calls.
      Assert.Equal(new[] { "event DOCUMENT_PLACED", "progress 0", "progress 50", "progress 75", "progress 100", "event QA_COMPLETE" }, calls);
      Bitmap vis = (Bitmap)Only(DataType.IMAGE_VIS);
      Assert.Equal(new Size(8, 6), vis.Size);
      Assert.Equal(Color.FromArgb(10, 120, 240).ToArgb(), vis.GetPixel(3, 2).ToArgb());
      Assert.Equal(2, Only(DataType.MRZ_CODELINE_COUNT));
      // One character count per codeline, numbered from 1. The second TD3 line has 44.
      MRZCodelineData[] counts = data.Where(d => d.Key == DataType.MRZ_CODELINE_CHAR_COUNT).Select(d => (MRZCodelineData)d.Value).ToArray();
      Assert.Equal(new[] { 1, 2 }, counts.Select(c => c.puCodelineNum));
      Assert.Equal(44, counts[1].puData);
      MRZCodelineData ocr = (MRZCodelineData)data.Last(d => d.Key == DataType.MRZ_CODELINE_OCR_RESULTS).Value;
      // The OCR result is a fixed char array padded with '\0', hence the TrimEnd.
      Assert.Equal(Td3Line2, new string((char[])ocr.puData).TrimEnd('\0'));
      Assert.Equal(true, Only(DataType.MRZ_CHECKDIGITS_VALIDATE));
      Assert.Equal(1, Only(DataType.TEST_RESULT_COUNT));
      Assert.True(((TestResult)Only(DataType.TEST_RESULT)).puPassed);
    }

    [Fact]
    public void QaFailsOnABadCheckDigitOrTheWrongDocumentType()
    {
      // The replaced digits make the check digits fail, and the test result fails with them.
      PlaceDocument(Td3Line1, Td3Line2.Replace("7408122", "7408125"));
      InitialiseAll();
      NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0);
      Assert.Equal(false, Only(DataType.MRZ_CHECKDIGITS_VALIDATE));
      Assert.False(((TestResult)Only(DataType.TEST_RESULT)).puPassed);

      data.Clear();
      PlaceDocument(Td3Line1, Td3Line2);
      // The same valid TD3 document is checked against type 1 (the TD1 line), so the check digits
      // pass but the test result fails.
      NonBlockingReader.NBM_QADocumentsPlacedOnScanner(1);
      Assert.Equal(true, Only(DataType.MRZ_CHECKDIGITS_VALIDATE));
      Assert.False(((TestResult)Only(DataType.TEST_RESULT)).puPassed);

      data.Clear();
      // A three-line TD1 document passes against type 1.
      PlaceDocument("I<UTOD231458907<<<<<<<<<<<<<<<", "7408122F1204159UTO<<<<<<<<<<<6", "ERIKSSON<<ANNA<MARIA<<<<<<<<<<");
      NonBlockingReader.NBM_QADocumentsPlacedOnScanner(1);
      Assert.True(((TestResult)Only(DataType.TEST_RESULT)).puPassed);
    }

    [Fact]
    public void WithNoDocumentPlacedTheCallerIsTold()
    {
      InitialiseAll();
      Assert.Equal(ErrorCode.ERROR_NO_DOCUMENT, NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0));
      // The error callback gets the code name and a message, and no data is delivered.
      Assert.Equal(new[] { "error ERROR_NO_DOCUMENT No document is on the scanner" }, calls);
      Assert.Empty(data);
    }

    [Fact]
    public void NullCallbacksAreDropped()
    {
      PlaceDocument(Td3Line1, Td3Line2);
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, NonBlockingReader.Initialise(docTypes, null, e => calls.Add("event " + e), null, null));
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, NonBlockingReader.NBM_QADocumentsPlacedOnScanner(0));
      // Only the event callback was given, so progress, data and errors go nowhere and calls holds
      // just the two events.
      Assert.Equal(new[] { "event DOCUMENT_PLACED", "event QA_COMPLETE" }, calls);
    }

    [Fact]
    public void LogsTakeLinesOnlyWhileOnAndTheAuditLogTakesTheVerdicts()
    {
      string log = Path.Combine(folder, "log.txt"), audit = Path.Combine(folder, "audit.txt");
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.EnableLogging(true, 5, -1, log));
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.EnableAuditLogging(true, audit));
      InitialiseAll();
      // Only this call happens while both logs are on. The later call with false happens after
      // both were turned off and must appear in neither.
      NonBlockingReader.NBM_SetDocumentQAResult(true);
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.EnableLogging(false, 0, 0, null));
      Reader.EnableAuditLogging(false, null);
      NonBlockingReader.NBM_SetDocumentQAResult(false);
      Assert.Contains("NBM_SetDocumentQAResult 1", File.ReadAllText(log));
      Assert.DoesNotContain("NBM_SetDocumentQAResult 0", File.ReadAllText(log));
      // Turning audit logging on writes its own line, followed by the operator verdict.
      Assert.Equal(new[] { "audit logging on", "operator verdict: PASS" }, File.ReadAllLines(audit));
    }

    [Fact]
    public void GetErrorMessageGrowsItsBufferOnce()
    {
      string text;
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.GetErrorMessage(ErrorCode.ERROR_FILE_NOT_FOUND, out text));
      Assert.Equal("The file was not found", text);
      // An unknown error code gives ERROR_INVALID_PARAMETER and a null message.
      Assert.Equal(ErrorCode.ERROR_INVALID_PARAMETER, Reader.GetErrorMessage((ErrorCode)99, out text));
      Assert.Null(text);
    }

    [Fact]
    public void ImageConvertFomatConvertsToBytesAndToABitmap()
    {
      byte[] bmp;
      using (MemoryStream stream = new MemoryStream())
      using (Bitmap source = new Bitmap(5, 4, PixelFormat.Format24bppRgb))
      {
        source.SetPixel(2, 1, Color.FromArgb(200, 100, 50));
        source.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
        bmp = stream.ToArray();
      }
      byte[] png;
      // The out byte[] overload returns encoded bytes, here checked against the PNG signature 0x89
      // 'P' 'N' 'G'.
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.ImageConvertFomat(TORRADOR.Readers.QA.FullPage.ImageFormat.PNG, bmp, out png));
      Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
      Bitmap back;
      // The out Bitmap overload decodes the result, and the pixel set in the source survives the
      // round trip.
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.ImageConvertFomat(TORRADOR.Readers.QA.FullPage.ImageFormat.PNG, bmp, out back));
      Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), back.GetPixel(2, 1).ToArgb());
      // Format NONE succeeds but gives a null Bitmap.
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.ImageConvertFomat(TORRADOR.Readers.QA.FullPage.ImageFormat.NONE, png, out back));
      Assert.Null(back);
      // Input that isn't an image gives ERROR_IMAGE_CONVERSION_FAILED and a null output.
      Assert.Equal(ErrorCode.ERROR_IMAGE_CONVERSION_FAILED, Reader.ImageConvertFomat(TORRADOR.Readers.QA.FullPage.ImageFormat.PNG, new byte[] { 1, 2, 3 }, out png));
      Assert.Null(png);
    }

    [Fact]
    public void TerminateForgetsTheCallbacksAndTheDocumentTypes()
    {
      InitialiseAll();
      Assert.Equal(ErrorCode.NO_ERROR_OCCURRED, Reader.Terminate());
      // After Terminate the reader reports it is not initialised. The empty lists show this
      // request was not passed to the earlier callbacks.
      Assert.Equal(ErrorCode.ERROR_NOT_INITIALISED, NonBlockingReader.NBM_RequestTravelDocList());
      Assert.Empty(calls);
      Assert.Empty(data);
    }

    // Lays out a native buffer the way the scanner does and converts it.
    static object Convert(DataType aType, byte[] aBytes, int aLength = -1)
    {
      IntPtr p = Marshal.AllocHGlobal(aBytes.Length);
      try
      {
        Marshal.Copy(aBytes, 0, p, aBytes.Length);
        return ReaderProbe.Marshal(aType, aLength < 0 ? aBytes.Length : aLength, p);
      }
      finally
      {
        Marshal.FreeHGlobal(p);
      }
    }

    /// <summary>
    /// Builds the two-slot layout the reader expects for codeline data: the line number in the
    /// first pointer-sized slot and a pointer to the value in the second. On 64-bit that is 16
    /// bytes, with the line in bytes 0–3 and the pointer at offset 8. The value buffer is freed
    /// only after Convert returns.
    /// </summary>
    static object ConvertCodeline(DataType aType, int aLine, byte[] aValue)
    {
      IntPtr value = Marshal.AllocHGlobal(aValue.Length);
      try
      {
        Marshal.Copy(aValue, 0, value, aValue.Length);
        byte[] layout = new byte[IntPtr.Size * 2];
        BitConverter.GetBytes(aLine).CopyTo(layout, 0);
        BitConverter.GetBytes(value.ToInt64()).CopyTo(layout, IntPtr.Size);
        return Convert(aType, layout);
      }
      finally
      {
        Marshal.FreeHGlobal(value);
      }
    }

    /// <summary>
    /// Gives the bytes of a struct's marshalled layout, sized by Marshal.SizeOf, so it can be fed
    /// to Convert like a native buffer.
    /// </summary>
    static byte[] Struct<T>(T aValue)
    {
      byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
      IntPtr p = Marshal.AllocHGlobal(bytes.Length);
      Marshal.StructureToPtr(aValue, p, false);
      Marshal.Copy(p, bytes, 0, bytes.Length);
      Marshal.FreeHGlobal(p);
      return bytes;
    }

    [Fact]
    public void EachMarshalTypeGivesItsDotNetValue()
    {
      // Text is cut at the first zero byte, so "CHIP42" comes back without its padding.
      Assert.Equal("CHIP42", Convert(DataType.RFID_CHIPID, new byte[] { (byte)'C', (byte)'H', (byte)'I', (byte)'P', (byte)'4', (byte)'2', 0, 0 }));
      Assert.Equal(-7, Convert(DataType.RFID_DG3_VALIDATE, BitConverter.GetBytes(-7)));
      Assert.Equal(2.5f, Convert(DataType.MRZ_PIXEL_SIZE, BitConverter.GetBytes(2.5f)));
      Assert.Equal(false, Convert(DataType.MRZ_CHECKDIGITS_VALIDATE, new byte[] { 0 }));
      Assert.Equal(new byte[] { 9, 8, 7 }, Convert(DataType.RFID_DG1_FILE, new byte[] { 9, 8, 7 }));
      // A DataType with no conversion returns the raw bytes.
      Assert.Equal(new byte[] { 5, 6 }, Convert((DataType)999, new byte[] { 5, 6 }));
      // A length of 0 gives null even though the buffer holds a byte.
      Assert.Null(Convert(DataType.RFID_DG1_FILE, new byte[] { 1 }, 0));
      Assert.Equal(TriState.UNKNOWN, Convert(DataType.RFID_BAC_STATUS, BitConverter.GetBytes(2)));
      // Bytes that aren't an image give null. The next lines show that a valid 32bpp ARGB PNG also
      // gives null for IMAGE_UV.
      Assert.Null(Convert(DataType.IMAGE_UV, new byte[] { 1, 2, 3 }));
      using (MemoryStream argb = new MemoryStream())
      using (Bitmap image = new Bitmap(2, 2, PixelFormat.Format32bppArgb))
      {
        image.Save(argb, System.Drawing.Imaging.ImageFormat.Png);
        Assert.Null(Convert(DataType.IMAGE_UV, argb.ToArray()));
      }

      MRZCodelineData count = (MRZCodelineData)ConvertCodeline(DataType.MRZ_CODELINE_BAD_CHAR_COUNT, 3, BitConverter.GetBytes(12));
      Assert.Equal(3, count.puCodelineNum);
      Assert.Equal(12, count.puData);
      Assert.Equal(1.5f, ((MRZCodelineData)ConvertCodeline(DataType.MRZ_CODELINE_SKEW, 1, BitConverter.GetBytes(1.5f))).puData);
      byte[] scores = new byte[200 * 4];
      // The scores are 200 ints. Writing 77 at byte offset 4 sets the second score, so the first
      // three read 0, 77, 0.
      BitConverter.GetBytes(77).CopyTo(scores, 4);
      int[] marks = (int[])((MRZCodelineData)ConvertCodeline(DataType.MRZ_CODELINE_OCR_SCORES, 1, scores)).puData;
      Assert.Equal(new[] { 0, 77, 0 }, marks.Take(3));
      Assert.Equal(200, marks.Length);
      // The results are 200 two-byte chars, so bytes 0 and 2 are the low bytes of the first two
      // chars, 'P' and '<'.
      byte[] chars = new byte[200 * 2];
      chars[0] = (byte)'P';
      chars[2] = (byte)'<';
      Assert.Equal("P<", new string((char[])((MRZCodelineData)ConvertCodeline(DataType.MRZ_CODELINE_OCR_RESULTS, 1, chars)).puData).TrimEnd('\0'));

      // Each struct is marshalled out and converted back, and one field is checked to show the
      // string or flag round-trips.
      Assert.Equal("Visa", ((TravelDocType)Convert(DataType.TRAVEL_DOC_TYPE, Struct(new TravelDocType { puDocType = 4, puName = "Visa" }))).puName);
      Assert.Equal("dob", ((CodelineTestResult)Convert(DataType.CODELINE_TEST_RESULT, Struct(new CodelineTestResult { puCodelineNum = 2, puFieldName = "dob", puResult = ValidationCode.INVALID }))).puFieldName);
      TestResult result = (TestResult)Convert(DataType.TEST_RESULT, Struct(new TestResult { puTestNum = 3, puDescription = "UV", puPassed = true }));
      Assert.True(result.puPassed);
      Assert.Equal(3, result.puTestNum);
      Assert.Equal("L898902C3", ((DecodedDG1Data)Convert(DataType.RFID_DECODED_DG1_CODELINE, Struct(new DecodedDG1Data { puDocumentNumber = "L898902C3" }))).puDocumentNumber);
    }
  }
}
