/*
 * Each test starts MainForm the way its private static Main does, on an STA thread of its own,
 * over a temporary reader folder that holds a document's two BMP images, its codeline and a tags
 * file. The tests touch the window only through form.Invoke, and they read and click its private
 * controls by reflection. They check three things: the text the window shows, the message boxes it
 * opens, and the reader's log file, which is read from the length it had when the test began. The
 * reader's modules are static and outlive a window, so the constructor shuts each one before the
 * new window starts.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LowLevelExample.NET;
using TORRADOR.Readers.FullPage;
using TORRADOR.Readers.FullPage.LowLevel;
using TORRADOR.Readers.Modules;
using Xunit;

namespace Readers.Tests
{
  // Each test starts the window as its Main does, on a UI thread of its own, over a reader folder
  // the test makes, and presses its buttons.
  public class LowLevelExampleTests : IDisposable
  {
    const string Codeline1 = "P<UTOERIKSSON<<ANNA<MARIA<<<<<<<<<<<<<<<<<<<";
    const string Codeline2 = "L898902C36UTO7408122F1204159ZE184226B<<<<<10";
    /// <summary>
    /// Every control and handler the tests use is a private instance member of MainForm or of a
    /// message box.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Each test gets its own folder, so no file left by another test is read.
    /// </summary>
    readonly string reader = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
    readonly string previousReader = Environment.GetEnvironmentVariable("TORRADOR_READER_DIR");
    readonly string log = Path.GetFullPath("LowLevelExample.Net.log");
    /// <summary>
    /// The log's length before this test starts, or 0 when there is no log yet, so LogSinceStart
    /// returns only this test's lines.
    /// </summary>
    readonly long logStart;
    readonly Thread ui;
    readonly MainForm form;

    public LowLevelExampleTests()
    {
      // The reader's modules outlive a window: start each test with them shut.
      Reader.SetErrorHandler(null, IntPtr.Zero);
      if (UHF.IsInitialised()) UHF.Shutdown();
      Camera.Shutdown();
      Signals.Shutdown();
      Imaging.Shutdown();

      Directory.CreateDirectory(Path.Combine(reader, "document"));
      using (Bitmap vis = new Bitmap(20, 12, PixelFormat.Format24bppRgb))
      using (Bitmap ir = new Bitmap(20, 12, PixelFormat.Format24bppRgb))
      {
        // The document fills x 3..16 and y 2..9 of the 20 by 12 image, which is the 14 by 8 size
        // the read test expects to see.
        for (int y = 2; y < 10; y++)
          for (int x = 3; x < 17; x++)
          {
            vis.SetPixel(x, y, Color.FromArgb(250, 100, 50));
            ir.SetPixel(x, y, Color.FromArgb(120, 120, 120));
          }
        // This corner is the brightest pixel in each channel, so white balancing the body pixel
        // (250, 100, 50) gives 250*255/255 = 250, 100*255/200 = 127.5 and 50*255/100 = 127.5, and
        // both halves round to 128.
        vis.SetPixel(3, 2, Color.FromArgb(255, 200, 100));
        vis.Save(Path.Combine(reader, "document", "vis.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        ir.Save(Path.Combine(reader, "document", "ir.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
      }
      File.WriteAllLines(Path.Combine(reader, "document", "codeline.txt"), new[] { Codeline1, Codeline2 });
      // Fields per tag are EPC, TID, user and reserved memory; the second tag has no reserved
      // field, so that bank reads as empty.
      File.WriteAllLines(Path.Combine(reader, "tags.txt"), new[] { "0A0B0C E200 00112233445566 AABB", "FF01 E201 77" });
      // The variable is set only after the files exist, so LoadSettings finds a complete folder.
      Environment.SetEnvironmentVariable("TORRADOR_READER_DIR", reader);
      logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

      MethodInfo main = typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      ui = new Thread(() => main.Invoke(null, null));
      // WinForms windows need a single-threaded apartment.
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
      Wait(() => Application.OpenForms.OfType<MainForm>().Any(f => f.IsHandleCreated && f.Visible));
      form = Application.OpenForms.OfType<MainForm>().Single();
    }

    public void Dispose()
    {
      // The window is closed on its own thread, and the UI thread gets up to 10 seconds to end.
      OnUi(() => { form.Close(); return 0; });
      ui.Join(10000);
      Directory.Delete(reader, true);
      Environment.SetEnvironmentVariable("TORRADOR_READER_DIR", previousReader);
    }

    static void Wait(Func<bool> aCondition)
    {
      // Polls for up to 200 * 50 ms, about 10 seconds, then asserts, so a condition that never
      // holds fails the test instead of hanging it.
      for (int i = 0; i < 200 && !aCondition(); i++)
        Thread.Sleep(50);
      Assert.True(aCondition());
    }

    T OnUi<T>(Func<T> aCall)
    {
      // Invoke runs the call on the UI thread and blocks until it returns its value.
      return (T)form.Invoke(aCall);
    }

    T Control<T>(string aName)
    {
      return (T)typeof(MainForm).GetField(aName, Private).GetValue(form);
    }

    void Click(string aButton)
    {
      OnUi(() =>
      {
        Button button = Control<Button>(aButton);
        // The button's tab page is selected first, so the button is on screen when PerformClick
        // runs.
        Control<TabControl>("tabControlMain").SelectedTab = (TabPage)button.Parent;
        button.PerformClick();
        return 0;
      });
    }

    string Output()
    {
      return OnUi(() => Control<TextBox>("txtUHFOutput").Text);
    }

    string LogSinceStart()
    {
      // FileShare.ReadWrite is needed because the reader keeps its log open for writing; AutoFlush
      // on that writer means the lines are already on disk.
      using (FileStream f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        f.Seek(logStart, SeekOrigin.Begin);
        return new StreamReader(f).ReadToEnd();
      }
    }

    // The message boxes open over the window: their texts, and they are closed.
    string[] CloseMessageBoxes(int aCount)
    {
      // Any open form other than the main window counts as a message box.
      Wait(() => OnUi(() => Application.OpenForms.Cast<Form>().Count(f => f != form)) >= aCount);
      return OnUi(() =>
      {
        Form[] boxes = Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray();
        // The text is read from the box's private field by reflection.
        string[] texts = boxes.Select(b => (string)b.GetType().GetField("msgbox_text", Private).GetValue(b)).ToArray();
        foreach (Form box in boxes) box.Close();
        return texts;
      });
    }

    [Fact]
    public void DocReadInitialiseStartsEveryModuleAndSignalsReady()
    {
      Click("Initialise");
      string text = LogSinceStart();
      Assert.Contains("settings loaded from " + reader, text);
      int camera = text.IndexOf("Camera.Initialise"), signals = text.IndexOf("Signals.Initialise"), imaging = text.IndexOf("Imaging.Initialise"), ready = text.IndexOf("signal READY");
      // Each index must be found and must follow the one before it, and the settings line must
      // come before the camera line.
      Assert.True(0 < camera && camera < signals && signals < imaging && imaging < ready);
      Assert.True(OnUi(() => Control<Button>("ReadDocument").Enabled && Control<Button>("buttonGetEPC").Enabled));
    }

    [Fact]
    public void ReadDocumentShowsTheVisibleImageAndTheCodeline()
    {
      Click("Initialise");
      Click("ReadDocument");
      // The codeline's two lines come back joined by a single newline.
      Wait(() => OnUi(() => Control<Label>("Codeline").Text) == Codeline1 + "\n" + Codeline2);
      Wait(() => OnUi(() => Control<PictureBox>("VisibleImage").Image != null));
      Bitmap shown = OnUi(() => new Bitmap(Control<PictureBox>("VisibleImage").Image));
      Assert.Equal(new Size(14, 8), shown.Size);
      // White balanced channel by channel, in colour: the brightest of each channel becomes 255.
      Assert.Equal(Color.FromArgb(250, 128, 128).ToArgb(), shown.GetPixel(5, 5).ToArgb());

      // Without the document folder, detection reports NO_DOCUMENT. The pause then lets any late
      // callback run before the test checks that the label kept its text.
      Directory.Delete(Path.Combine(reader, "document"), true);
      OnUi(() => { Control<Label>("Codeline").Text = "before"; return 0; });
      Click("ReadDocument");
      Wait(() => LogSinceStart().Contains("Camera.DetectDocument NO_DOCUMENT"));
      Thread.Sleep(300);
      Assert.Equal("before", OnUi(() => Control<Label>("Codeline").Text));
    }

    [Fact]
    public void DocReadShutdownSignalsDoneThenClosesModulesAndLogging()
    {
      Click("Initialise");
      Click("Shutdown");
      string text = LogSinceStart();
      string[] order = { "signal DONE", "Imaging.Shutdown", "Signals.Shutdown", "Camera.Shutdown", "logging off" };
      // Each search starts at READY, so shutdown lines logged before Initialise are not counted; a
      // line that is missing gives -1 and breaks the increasing order.
      int[] at = order.Select(o => text.IndexOf(o, text.IndexOf("signal READY"))).ToArray();
      Assert.True(at[0] > 0 && at.Zip(at.Skip(1), (a, b) => a < b).All(x => x));
    }

    [Fact]
    public void UhfInitialiseSucceedsOrShowsTheErrorCode()
    {
      Click("buttonInitUHF");
      Assert.Equal("Initialising UHF...\r\nInitialise success\r\n", Output());
      Click("buttonShutdownUHF");
      Assert.EndsWith("Shutdown success\r\n", Output());
      // Shutting down again adds no line to the output.
      Click("buttonShutdownUHF");
      Assert.EndsWith("Initialise success\r\nShutdown success\r\n", Output());
    }

    [Fact]
    public void InitialiseWithNoReaderFolderShowsTheErrorCode()
    {
      Environment.SetEnvironmentVariable("TORRADOR_READER_DIR", Path.Combine(reader, "missing"));
      // The click runs on its own thread because the modal box would block Invoke until the box is
      // closed.
      new Thread(() => Click("buttonInitUHF")).Start();
      Assert.Equal(new[] { "Unable to initialise - ErrorCode [ERROR_FILE_NOT_FOUND]" }, CloseMessageBoxes(1));
      Assert.False(UHF.IsInitialised());
      new Thread(() => Click("Initialise")).Start();
      Assert.Equal(new[] { "Unable to initialise - ErrorCode [ERROR_FILE_NOT_FOUND]" }, CloseMessageBoxes(1));
      Assert.DoesNotContain("signal READY", LogSinceStart());
    }

    [Fact]
    public void UhfCommandsWriteTheirRepliesFromTheTagsInTheField()
    {
      Click("buttonInitUHF");
      Click("buttonGetEPC");
      Wait(() => Output().Contains("EPC Data: 0A 0B 0C\r\n"));
      Click("buttonGetTID");
      Wait(() => Output().Contains("TagID Data received \r\n"));
      OnUi(() =>
      {
        // Bank index 3 with offset 2 and length 3; the log line below confirms the window sent
        // User 2 3, which reads 22 33 44 from the first tag.
        Control<ComboBox>("comboUHFMemoryBank").SelectedIndex = 3;
        Control<NumericUpDown>("numudUHFOffset").Value = 2;
        Control<NumericUpDown>("numudUHFLength").Value = 3;
        return 0;
      });
      Click("buttonGetMemoryBank");
      Wait(() => Output().Contains("UHFTagMemoryData received from GetMemoryBankData \r\n"));
      Assert.Contains("UHF.GetMemoryBankData User 2 3", LogSinceStart());
      Click("buttonGetTagsInField");
      Wait(() => Output().Contains("Tag found: 0A 0B 0C\r\nTag found: FF 01\r\n"));
      Click("buttonGetMemoryFromMap");
      Wait(() => Output().Contains("UHFTagMemoryData received from GetTagMemoryFromMap \r\n"));
      // The last element is empty because the output ends with CRLF.
      Assert.Equal(new[] { "Initialising UHF...", "Initialise success", "GetEPC command queued", "EPC Data: 0A 0B 0C", "GetTID command queued", "TagID Data received ",
        "GetMemoryBank command queued", "UHFTagMemoryData received from GetMemoryBankData ", "GetTagsInField command queued", "Tag found: 0A 0B 0C", "Tag found: FF 01",
        "GetTagMemoryFromMap command queued", "UHFTagMemoryData received from GetTagMemoryFromMap ", "" }, Output().Split(new[] { "\r\n" }, StringSplitOptions.None));
    }

    [Fact]
    public void UhfCommandsWithNoTagInTheFieldReceiveNoData()
    {
      // An empty tags file gives no tags, so each of the five commands gets one empty reply;
      // splitting the output on the phrase then yields six pieces.
      File.WriteAllText(Path.Combine(reader, "tags.txt"), "");
      OnUi(() => Control<ComboBox>("comboUHFMemoryBank").SelectedIndex = 1);
      Click("buttonInitUHF");
      foreach (string button in new[] { "buttonGetEPC", "buttonGetTID", "buttonGetMemoryBank", "buttonGetTagsInField", "buttonGetMemoryFromMap" })
        Click(button);
      Wait(() => Output().Split(new[] { "No data received" }, StringSplitOptions.None).Length == 6);
    }

    [Fact]
    public void AReaderErrorShowsInAMessageBox()
    {
      Click("buttonInitUHF");
      Click("ReadDocument");
      Assert.Equal(new[] { "Camera.DetectDocument: the camera is not initialised" }, CloseMessageBoxes(1));
    }

    [Fact]
    public void DataCallbackTellsRepliesApartBySequenceNumber()
    {
      MethodInfo callback = typeof(MainForm).GetMethod("DataCallback", Private);
      IntPtr data = Marshal.AllocHGlobal(2);
      Marshal.Copy(new byte[] { 0x0F, 0xA5 }, 0, data, 2);
      OnUi(() =>
      {
        // Sequence numbers 1 to 5 each give their own line, and 99 adds nothing. A zero length and
        // a null pointer each give "No data received".
        foreach (int seq in new[] { 1, 2, 3, 4, 5, 99 })
          callback.Invoke(form, new object[] { IntPtr.Zero, seq, DataFormat.BINARY, 2, data });
        callback.Invoke(form, new object[] { IntPtr.Zero, 1, DataFormat.BINARY, 0, data });
        callback.Invoke(form, new object[] { IntPtr.Zero, 1, DataFormat.BINARY, 2, IntPtr.Zero });
        return 0;
      });
      Marshal.FreeHGlobal(data);
      Assert.Equal("EPC Data: 0F A5\r\nTagID Data received \r\nUHFTagMemoryData received from GetMemoryBankData \r\nTag found: 0F A5\r\n" +
        "UHFTagMemoryData received from GetTagMemoryFromMap \r\nNo data received\r\nNo data received\r\n", Output());

      MethodInfo hex = typeof(MainForm).GetMethod("ConvertBufferToHex", Private);
      // Bytes come out as two upper-case hex digits joined by spaces; no bytes give an empty
      // string.
      Assert.Equal("00 09 0A 5F F0", hex.Invoke(form, new object[] { new byte[] { 0x00, 0x09, 0x0A, 0x5F, 0xF0 } }));
      Assert.Equal("", hex.Invoke(form, new object[] { new byte[0] }));
    }

    [Fact]
    public void TakeSnapshotCallbackChoosesVisibleOrInfraredProcessing()
    {
      Click("Initialise");
      MethodInfo callback = typeof(MainForm).GetMethod("TakeSnapshotCallback", Private);
      byte[] bmp = File.ReadAllBytes(Path.Combine(reader, "document", "ir.bmp"));
      IntPtr image = Marshal.AllocHGlobal(bmp.Length);
      Marshal.Copy(bmp, 0, image, bmp.Length);
      OnUi(() =>
      {
        // Any sequence other than SNAP_VIS_TRUECOLOR takes the infrared path.
        callback.Invoke(form, new object[] { IntPtr.Zero, 24, DataFormat.BMP, bmp.Length, image });
        callback.Invoke(form, new object[] { IntPtr.Zero, (int)SnapshotSequence.SNAP_VIS_TRUECOLOR, DataFormat.BMP, bmp.Length, image });
        return 0;
      });
      string text = LogSinceStart();
      // Options 27 = 1 + 2 + 8 + 16: white balance, greyscale, gamma and crop, with the infrared
      // matrix 0.
      Assert.Contains("Imaging.PostProcessImage 24 infrared options 27 matrix 0 gamma 1", text);
      // Options 61 = 1 + 4 + 8 + 16 + 32: white balance, colour, gamma, crop and individual
      // correction, with the visible matrix 1.
      Assert.Contains("Imaging.PostProcessImage 25 visible options 61 matrix 1 gamma 1", text);
      Wait(() => OnUi(() => Control<Label>("Codeline").Text).Length > 0);
      // The pause comes before freeing the unmanaged copy whose pointer both callbacks were
      // handed.
      Thread.Sleep(300);
      Marshal.FreeHGlobal(image);
    }
  }
}
