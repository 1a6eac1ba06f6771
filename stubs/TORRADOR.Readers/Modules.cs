// Stand-in for the page reader's low-level SDK: the reader, its command thread and the UHF RFID
// module. The simulated reader is the folder named by the environment variable
// TORRADOR_READER_DIR: the document lying on it is document/ (ir.bmp, vis.bmp, codeline.txt) and
// the UHF tags in its field are tags.txt, one tag a line: EPC, TID, user memory and (optionally)
// reserved memory, each in hex, separated by spaces. Commands are queued to the reader's own
// thread, which makes every callback, as a real reader does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TORRADOR.Readers.FullPage;

namespace TORRADOR.Readers.Modules
{
  public static class Reader
  {
    static readonly object prLogLock = new object();
    static StreamWriter prLog;
    static ErrorDelegate prErrorHandler;
    static readonly BlockingCollection<Action> prQueue = new BlockingCollection<Action>();

    static Reader()
    {
      Thread thread = new Thread(() =>
      {
        foreach (Action job in prQueue.GetConsumingEnumerable())
        {
          try { job(); }
          catch (Exception ex) { Log("callback failed: " + ex.Message); }
        }
      });
      thread.IsBackground = true;
      thread.Name = "Reader";
      thread.Start();
    }

    public static ErrorCode InitialiseLogging(bool aEnabled, int aLogLevel, int aLogMask, string aFileName)
    {
      lock (prLogLock)
      {
        if (prLog != null) prLog.Dispose();
        prLog = aEnabled ? new StreamWriter(aFileName, true) { AutoFlush = true } : null;
      }
      Log("logging on, level " + aLogLevel + ", mask " + aLogMask);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode ShutdownLogging()
    {
      Log("logging off");
      return InitialiseLogging(false, 0, 0, null);
    }

    public static ErrorCode LoadSettings(out ReaderSettings aSettings)
    {
      aSettings = new ReaderSettings();
      string dir = Environment.GetEnvironmentVariable("TORRADOR_READER_DIR");
      if (dir == null || !Directory.Exists(dir))
        return Fail(ErrorCode.ERROR_FILE_NOT_FOUND, "Reader folder not found: " + dir);
      aSettings.puReaderDir = dir;
      aSettings.puCfgDir = dir;
      aSettings.puCameraSettings.ir = new LightSettings { cmatrix = 0, gamma = 1.0f, puImageFile = "ir.bmp" };
      aSettings.puCameraSettings.vis = new LightSettings { cmatrix = 1, gamma = 1.0f, puImageFile = "vis.bmp" };
      aSettings.puCameraSettings.puUseTrueColour = true;
      aSettings.puUHFSettings.puTagFile = Path.Combine(dir, "tags.txt");
      Log("settings loaded from " + dir);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode SetErrorHandler(ErrorDelegate aErrorHandler, IntPtr aParam)
    {
      prErrorHandler = aErrorHandler;
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    internal static void Log(string aLine)
    {
      lock (prLogLock)
        if (prLog != null) prLog.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + aLine);
    }

    /// <summary>
    /// Logs the error, hands it to the error handler from the reader's thread, and gives it back.
    /// </summary>
    internal static ErrorCode Fail(ErrorCode aErrorCode, string aMessage)
    {
      Log("error " + aErrorCode + ": " + aMessage);
      ErrorDelegate handler = prErrorHandler;
      if (handler != null) prQueue.Add(() => handler(aErrorCode, aMessage));
      return aErrorCode;
    }

    /// <summary>
    /// Queues a command to the reader's thread; aWait makes the caller wait until it has run, and
    /// aWaitHandle, when given, is set then.
    /// </summary>
    internal static ErrorCode Queue(bool aWait, WaitHandle aWaitHandle, Action aJob)
    {
      ManualResetEvent done = aWait ? new ManualResetEvent(false) : null;
      prQueue.Add(() =>
      {
        try { aJob(); }
        finally
        {
          EventWaitHandle handle = aWaitHandle as EventWaitHandle;
          if (handle != null) handle.Set();
          if (done != null) done.Set();
        }
      });
      if (done != null)
        using (done) done.WaitOne();
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    /// <summary>
    /// Hands the bytes to the data callback in memory of the reader's own, freed once it returns.
    /// No bytes make an empty reply.
    /// </summary>
    internal static void Reply(DataDelegate aCallback, IntPtr aParam, int aSequenceNum, DataFormat aFormat, byte[] aData)
    {
      if (aCallback == null) return;
      IntPtr ptr = IntPtr.Zero;
      if (aData != null && aData.Length > 0)
      {
        ptr = Marshal.AllocHGlobal(aData.Length);
        Marshal.Copy(aData, 0, ptr, aData.Length);
      }
      try { aCallback(aParam, aSequenceNum, aFormat, aData == null ? 0 : aData.Length, ptr); }
      finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }
    }
  }

  public struct UHFSettings
  {
    public string puTagFile;
  }

  public static class UHF
  {
    public enum MemoryBank : int
    {
      Reserved,
      EPC,
      TID,
      User
    }

    static string prTagFile;

    public static ErrorCode Initialise(ref UHFSettings aSettings)
    {
      if (aSettings.puTagFile == null) return Reader.Fail(ErrorCode.ERROR_INVALID_PARAMETER, "UHF settings have no tag file");
      prTagFile = aSettings.puTagFile;
      Reader.Log("UHF.Initialise " + prTagFile);
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static bool IsInitialised()
    {
      return prTagFile != null;
    }

    public static ErrorCode Shutdown()
    {
      if (!IsInitialised()) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "UHF.Shutdown: UHF is not initialised");
      prTagFile = null;
      Reader.Log("UHF.Shutdown");
      return ErrorCode.NO_ERROR_OCCURRED;
    }

    public static ErrorCode GetEPC(bool aWait, DataDelegate aDataCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle, EventDelegate aEventCallback)
    {
      return Command("GetEPC", aWait, aWaitHandle, aEventCallback, aParam, tags =>
        Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, Bank(Find(tags, null), MemoryBank.EPC)));
    }

    public static ErrorCode GetTagID(bool aWait, DataDelegate aDataCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle, EventDelegate aEventCallback, byte[] aTagEPC)
    {
      return Command("GetTagID", aWait, aWaitHandle, aEventCallback, aParam, tags =>
        Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, Bank(Find(tags, aTagEPC), MemoryBank.TID)));
    }

    /// <summary>
    /// aLength bytes of the bank from aOffset; a length of 0 reads to the bank's end.
    /// </summary>
    public static ErrorCode GetMemoryBankData(bool aWait, MemoryBank aBank, uint aOffset, uint aLength, DataDelegate aDataCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle, EventDelegate aEventCallback, byte[] aTagEPC)
    {
      if (!Enum.IsDefined(typeof(MemoryBank), aBank)) return Reader.Fail(ErrorCode.ERROR_INVALID_PARAMETER, "UHF.GetMemoryBankData: no such memory bank " + (int)aBank);
      return Command("GetMemoryBankData " + aBank + " " + aOffset + " " + aLength, aWait, aWaitHandle, aEventCallback, aParam, tags =>
      {
        byte[] bank = Bank(Find(tags, aTagEPC), aBank) ?? new byte[0];
        int offset = (int)Math.Min(aOffset, (uint)bank.Length);
        int length = aLength == 0 ? bank.Length - offset : (int)Math.Min(aLength, (uint)(bank.Length - offset));
        Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, bank.Skip(offset).Take(length).ToArray());
      });
    }

    /// <summary>
    /// One reply, the tag's EPC, for each tag in the field; an empty reply when there is none.
    /// </summary>
    public static ErrorCode GetTagsInField(bool aWait, DataDelegate aDataCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle, EventDelegate aEventCallback)
    {
      return Command("GetTagsInField", aWait, aWaitHandle, aEventCallback, aParam, tags =>
      {
        if (tags.Count == 0) Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, null);
        foreach (byte[][] tag in tags)
          Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, tag[0]);
      });
    }

    /// <summary>
    /// The tag's whole memory map: the reserved, EPC, TID and user banks in that order.
    /// </summary>
    public static ErrorCode GetTagMemoryFromMap(bool aWait, byte[] aTagEPC, DataDelegate aDataCallback, IntPtr aParam, int aSequenceNum, WaitHandle aWaitHandle, EventDelegate aEventCallback)
    {
      return Command("GetTagMemoryFromMap", aWait, aWaitHandle, aEventCallback, aParam, tags =>
      {
        byte[][] tag = Find(tags, aTagEPC);
        byte[] map = tag == null ? null : new[] { MemoryBank.Reserved, MemoryBank.EPC, MemoryBank.TID, MemoryBank.User }.SelectMany(b => Bank(tag, b)).ToArray();
        Reader.Reply(aDataCallback, aParam, aSequenceNum, DataFormat.BINARY, map);
      });
    }

    static ErrorCode Command(string aName, bool aWait, WaitHandle aWaitHandle, EventDelegate aEventCallback, IntPtr aParam, Action<List<byte[][]>> aJob)
    {
      if (!IsInitialised()) return Reader.Fail(ErrorCode.ERROR_NOT_INITIALISED, "UHF." + aName + ": UHF is not initialised");
      Reader.Log("UHF." + aName);
      string file = prTagFile;
      return Reader.Queue(aWait, aWaitHandle, () =>
      {
        aJob(TagsInField(file));
        if (aEventCallback != null) aEventCallback(aParam, EventCode.COMPLETE);
      });
    }

    /// <summary>
    /// Each tag as its banks' bytes: EPC, TID, user and reserved memory.
    /// </summary>
    static List<byte[][]> TagsInField(string aTagFile)
    {
      if (!File.Exists(aTagFile)) return new List<byte[][]>();
      return File.ReadAllLines(aTagFile).Where(l => l.Trim().Length > 0)
        .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
          .Select(hex => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()).ToArray())
        .ToList();
    }

    /// <summary>
    /// The tag with that EPC, or the first in the field when none is named.
    /// </summary>
    static byte[][] Find(List<byte[][]> aTags, byte[] aTagEPC)
    {
      return aTags.FirstOrDefault(t => aTagEPC == null || t[0].SequenceEqual(aTagEPC));
    }

    static byte[] Bank(byte[][] aTag, MemoryBank aBank)
    {
      if (aTag == null) return null;
      int field = aBank == MemoryBank.Reserved ? 3 : (int)aBank - 1;
      return field < aTag.Length ? aTag[field] : new byte[0];
    }
  }
}
