// Stand-in for the page reader's low-level SDK: camera, signals and imaging over the simulated
// reader folder (see Modules.cs). There is no sound device: signals go to the log.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TORRADOR.Readers.Modules;

namespace TORRADOR.Readers.FullPage.LowLevel
{
  public static class Camera
  {
    static string prDocumentDir;

    public static ErrorCode Initialise(ref CameraSettings aSettings, string aReaderDir, bool aReinitialise)
    {
      if (aReaderDir == null) return Reader.Fail(ErrorCode.ERROR_INVALID_PARAMETER, "Camera.Initialise: no reader folder");
      prDocumentDir = Path.Combine(aReaderDir, "document");
      Reader.Log("Camera.Initialise " + aReaderDir);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode Shutdown()
    {
      prDocumentDir = null;
      Reader.Log("Camera.Shutdown");
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    /// <summary>
    /// Finds the document in the visible image: aPosition is set to the box of what differs from
    /// the background (the top left pixel), and aDetectCallback gets COMPLETE; with no document,
    /// NO_DOCUMENT.
    /// </summary>
    public static ErrorCode DetectDocument(bool aWait, bool aContinuous, bool aAbandonImages, ref Box aPosition,
      ref CameraSettings aCameraSettings, ref OcrUserSettings aOcrUserSettings, ref DocDetectSettings aDocDetectSettings,
      EventDelegate aDetectCallback, EventDelegate aEventCallback, DataDelegate aDataCallback, IntPtr aParam,
      WaitHandle aWaitHandle, ref DocumentPositionSettings aPositionSettings, ref ImageSettings aImageSettings, int aTimeout)
    {
      if (prDocumentDir == null) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "Camera.DetectDocument: the camera is not initialised");
      string visible = Path.Combine(prDocumentDir, aCameraSettings.vis.puImageFile);
      EventCode outcome = EventCode.NO_DOCUMENT;
      if (File.Exists(visible))
      {
        using (Bitmap image = new Bitmap(new MemoryStream(File.ReadAllBytes(visible))))
          aPosition = Imaging.FindDocument(image);
        outcome = EventCode.COMPLETE;
      }
      Reader.Log("Camera.DetectDocument " + outcome);
      return Reader.Queue(aWait, aWaitHandle, () => { if (aDetectCallback != null) aDetectCallback(aParam, outcome); });
    }

    /// <summary>
    /// The document's image under that light, to aCallback with aSequenceNum.
    /// </summary>
    public static ErrorCode TakeSnapshot(bool aWait, int aSequenceNum, int aBoxes, ref LightSettings aLight,
      ref CameraSettings aCameraSettings, DataDelegate aCallback, IntPtr aParam, int aPostProcessSequence, WaitHandle aWaitHandle)
    {
      if (prDocumentDir == null) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "Camera.TakeSnapshot: the camera is not initialised");
      string file = Path.Combine(prDocumentDir, aLight.puImageFile);
      if (!File.Exists(file)) return Reader.Fail(ErrorCode.ERROR_NO_DOCUMENT, "Camera.TakeSnapshot: no document on the reader");
      Reader.Log("Camera.TakeSnapshot " + aSequenceNum + " " + aLight.puImageFile);
      return Reader.Queue(aWait, aWaitHandle, () => Imaging.Hand(aCallback, aParam, aSequenceNum, File.ReadAllBytes(file)));
    }
  }

  public static class Signals
  {
    static bool prInitialised;

    public static ErrorCode Initialise(string aReaderDir, string aCfgDir)
    {
      if (aReaderDir == null) return Reader.Fail(ErrorCode.ERROR_INVALID_PARAMETER, "Signals.Initialise: no reader folder");
      prInitialised = true;
      Reader.Log("Signals.Initialise " + aCfgDir);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode SignalEvent(SoundSettings aSoundSettings, Signal aSignal)
    {
      if (!prInitialised) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "Signals.SignalEvent: signals are not initialised");
      Reader.Log("signal " + aSignal);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode Shutdown()
    {
      prInitialised = false;
      Reader.Log("Signals.Shutdown");
      return ErrorCode.NO_ERROR_OCCURRED;
    }
  }

  public static class Imaging
  {
    static string prDocumentDir;
    // The images handed out, each a BMP file in memory; freed at Shutdown.
    static readonly List<IntPtr> prImages = new List<IntPtr>();

    public static ErrorCode Initialise(ref CameraSettings aSettings, string aReaderDir, ref DirtDetectSettings aDirtDetectSettings)
    {
      if (aReaderDir == null) return Reader.Fail(ErrorCode.ERROR_INVALID_PARAMETER, "Imaging.Initialise: no reader folder");
      prDocumentDir = Path.Combine(aReaderDir, "document");
      Reader.Log("Imaging.Initialise " + aReaderDir);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode Shutdown()
    {
      prDocumentDir = null;
      Reader.Log("Imaging.Shutdown");
      return Reader.Queue(false, null, () =>
      {
        lock (prImages)
        {
          prImages.ForEach(Marshal.FreeHGlobal);
          prImages.Clear();
        }
      });
    }

    public static Bitmap PtrToBitmap(IntPtr aImage)
    {
      byte[] bmp = new byte[Marshal.ReadInt32(aImage, 2)];
      Marshal.Copy(aImage, bmp, 0, bmp.Length);
      return new Bitmap(new MemoryStream(bmp));
    }

    /// <summary>
    /// Applies the options to the image (white balance, per channel with INDIVIDUAL_CORRECTION;
    /// gamma; greyscale; crop to aPosition) and hands the result to aCallback with aPostProcessSequence.
    /// </summary>
    public static ErrorCode PostProcessImage(bool aWait, IntPtr aImage, int aSequenceNum, int aBoxes, bool aVisible,
      int aOptions, int aDoubleLight, int aColourMatrix, float aGamma, ref CameraSettings aCameraSettings,
      ref DocDetectSettings aDocDetectSettings, ref Box aPosition, DataDelegate aCallback, IntPtr aParam,
      int aPostProcessSequence, WaitHandle aWaitHandle, ref DocumentPositionSettings aPositionSettings)
    {
      if (prDocumentDir == null) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "Imaging.PostProcessImage: imaging is not initialised");
      Box position = aPosition;
      Reader.Log("Imaging.PostProcessImage " + aSequenceNum + (aVisible ? " visible" : " infrared") + " options " + aOptions + " matrix " + aColourMatrix + " gamma " + aGamma);
      return Reader.Queue(aWait, aWaitHandle, () =>
      {
        using (Bitmap image = PtrToBitmap(aImage))
        using (Bitmap result = Process(image, aOptions, aGamma, position))
        using (MemoryStream bmp = new MemoryStream())
        {
          result.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
          Hand(aCallback, aParam, aPostProcessSequence, bmp.ToArray());
        }
      });
    }

    /// <summary>
    /// The document's codeline, its lines separated by '\r', to aCallback as ASCII; aThresholdUsed
    /// is the image's mean brightness.
    /// </summary>
    public static ErrorCode ReadCodeline(bool aWait, IntPtr aImage, bool aRotate, ref OcrSettings aOcrSettings,
      ref OcrUserSettings aOcrUserSettings, ref Box aPosition, ref bool aTooLight, ref bool aUpsideDown,
      ref int aThresholdUsed, DataDelegate aCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle,
      ref ImageSettings aImageSettings, ref DocumentPositionSettings aPositionSettings, ref int aDirtPosition)
    {
      if (prDocumentDir == null) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "Imaging.ReadCodeline: imaging is not initialised");
      long sum = 0;
      using (Bitmap image = PtrToBitmap(aImage))
      {
        for (int y = 0; y < image.Height; y++)
          for (int x = 0; x < image.Width; x++)
            sum += (int)(image.GetPixel(x, y).GetBrightness() * 255);
        aThresholdUsed = (int)(sum / (image.Width * image.Height));
      }
      aTooLight = aThresholdUsed > 230;
      aUpsideDown = false;
      aDirtPosition = -1;
      string file = Path.Combine(prDocumentDir, "codeline.txt");
      Reader.Log("Imaging.ReadCodeline threshold " + aThresholdUsed);
      return Reader.Queue(aWait, aWaitHandle, () =>
      {
        string codeline = File.Exists(file) ? string.Join("\r", File.ReadAllLines(file)) : "";
        Reader.Reply(aCallback, aParam, aSequenceNum, DataFormat.ASCII, Encoding.ASCII.GetBytes(codeline));
      });
    }

    internal static void Hand(DataDelegate aCallback, IntPtr aParam, int aSequenceNum, byte[] aBmp)
    {
      IntPtr image = Marshal.AllocHGlobal(aBmp.Length);
      Marshal.Copy(aBmp, 0, image, aBmp.Length);
      lock (prImages) prImages.Add(image);
      if (aCallback != null) aCallback(aParam, aSequenceNum, DataFormat.BMP, aBmp.Length, image);
    }

    internal static Box FindDocument(Bitmap aImage)
    {
      Color background = aImage.GetPixel(0, 0);
      int left = aImage.Width, top = aImage.Height, right = -1, bottom = -1;
      for (int y = 0; y < aImage.Height; y++)
        for (int x = 0; x < aImage.Width; x++)
        {
          Color c = aImage.GetPixel(x, y);
          if (Math.Abs(c.R - background.R) + Math.Abs(c.G - background.G) + Math.Abs(c.B - background.B) <= 32) continue;
          left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
        }
      if (right < 0) return new Box { puWidth = aImage.Width, puHeight = aImage.Height };
      return new Box { puLeft = left, puTop = top, puWidth = right - left + 1, puHeight = bottom - top + 1 };
    }

    static Bitmap Process(Bitmap aImage, int aOptions, float aGamma, Box aPosition)
    {
      Rectangle area = new Rectangle(0, 0, aImage.Width, aImage.Height);
      if ((aOptions & PostProcessOption.POSTPROCESS_CROP) != 0 && aPosition.puWidth > 0 && aPosition.puHeight > 0)
        area.Intersect(new Rectangle(aPosition.puLeft, aPosition.puTop, aPosition.puWidth, aPosition.puHeight));
      int[] max = { 1, 1, 1 };
      for (int y = area.Top; y < area.Bottom; y++)
        for (int x = area.Left; x < area.Right; x++)
        {
          Color c = aImage.GetPixel(x, y);
          max[0] = Math.Max(max[0], c.R); max[1] = Math.Max(max[1], c.G); max[2] = Math.Max(max[2], c.B);
        }
      if ((aOptions & PostProcessOption.POSTPROCESS_INDIVIDUAL_CORRECTION) == 0)
        max[0] = max[1] = max[2] = Math.Max(max[0], Math.Max(max[1], max[2]));
      Bitmap result = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
      for (int y = 0; y < area.Height; y++)
        for (int x = 0; x < area.Width; x++)
        {
          Color c = aImage.GetPixel(area.Left + x, area.Top + y);
          double[] v = { c.R, c.G, c.B };
          for (int i = 0; i < 3; i++)
          {
            if ((aOptions & PostProcessOption.POSTPROCESS_WHITEBALANCE) != 0) v[i] = v[i] * 255 / max[i];
            if ((aOptions & PostProcessOption.POSTPROCESS_GAMMA) != 0 && aGamma > 0) v[i] = 255 * Math.Pow(v[i] / 255, 1 / aGamma);
          }
          if ((aOptions & PostProcessOption.POSTPROCESS_GREYSCALE) != 0)
            v[0] = v[1] = v[2] = 0.299 * v[0] + 0.587 * v[1] + 0.114 * v[2];
          result.SetPixel(x, y, Color.FromArgb((int)Math.Round(v[0]), (int)Math.Round(v[1]), (int)Math.Round(v[2])));
        }
      return result;
    }
  }
}
