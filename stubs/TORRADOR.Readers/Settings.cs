// Stand-in for the page reader's low-level SDK (camera and lights, signals, imaging and OCR, the
// UHF RFID module): the types its calls take. See Modules.cs for how the simulated reader works.
using System;

namespace TORRADOR.Readers.FullPage
{
  public delegate void DataDelegate(IntPtr aParam, Int32 aSequenceNum, DataFormat aDataFormat, Int32 aDataLen, IntPtr aDataPtr);
  public delegate void EventDelegate(IntPtr aParam, EventCode aEventCode);

  public enum EventCode : int
  {
    COMPLETE,
    NO_DOCUMENT
  }

  /// <summary>
  /// BMP: a pointer to a whole BMP file in memory; ASCII: text bytes; BINARY: raw bytes.
  /// </summary>
  public enum DataFormat : int
  {
    BMP,
    ASCII,
    BINARY
  }

  public enum Signal : int
  {
    READY,
    DONE
  }

  public enum SnapshotSequence : int
  {
    SNAP_VIS_TRUECOLOR = 25
  }

  /// <summary>
  /// Flags for Imaging.PostProcessImage, and ENHANCE_SINGLE_SIDE, a double light filter type.
  /// </summary>
  public static class PostProcessOption
  {
    public const int POSTPROCESS_NONE = 0;
    public const int POSTPROCESS_WHITEBALANCE = 1;
    public const int POSTPROCESS_GREYSCALE = 2;
    public const int POSTPROCESS_COLOUR = 4;
    public const int POSTPROCESS_GAMMA = 8;
    public const int POSTPROCESS_CROP = 16;
    public const int POSTPROCESS_INDIVIDUAL_CORRECTION = 32;
    public const int POSTPROCESS_ENHANCE_SINGLE_SIDE = 64;
  }

  /// <summary>
  /// Where the document lies in the camera's image, in pixels.
  /// </summary>
  public struct Box
  {
    public int puLeft;
    public int puTop;
    public int puWidth;
    public int puHeight;
  }

  public struct LightSettings
  {
    public int cmatrix;
    public float gamma;
    public int puHardwareWBG;
    /// <summary>The document's image file taken under this light.</summary>
    public string puImageFile;
  }

  public struct CameraSettings
  {
    public LightSettings ir;
    public LightSettings vis;
    public bool puUseTrueColour;
  }

  public struct SoundSettings { }
  public struct DirtDetectSettings { }
  public struct OcrSettings { }
  public struct OcrUserSettings { }
  public struct DocDetectSettings { }
  public struct DocumentPositionSettings { }
  public struct ImageSettings { }

  public struct ReaderSettings
  {
    public string puReaderDir;
    public string puCfgDir;
    public CameraSettings puCameraSettings;
    public SoundSettings puSoundSettings;
    public DirtDetectSettings puDirtDetectSettings;
    public OcrSettings puOcrSettings;
    public OcrUserSettings puOcrUserSettings;
    public DocDetectSettings puDocDetectSettings;
    public DocumentPositionSettings puDocumentPositionSettings;
    public ImageSettings puImageSettings;
    public Modules.UHFSettings puUHFSettings;
  }
}
