using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MIRORIA_Transports;
using VHub_Download;
using Xunit;

// The program and the transport are static: one run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateTests
{
  // Runs the program's own Main on a thread of its own, as its process runs it. Mono's Windows
  // Forms keeps to the first thread that runs a window, so every run takes that same thread.
  private static readonly BlockingCollection<Action> s_qRuns = new BlockingCollection<Action>();

  static UpdateTests()
  {
    // The loop takes the next run only after the current Main returns, so a run whose window never
    // closes holds up every later run.
    Thread thread = new Thread(() => { foreach (Action run in s_qRuns.GetConsumingEnumerable()) run(); });
    thread.IsBackground = true;
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }

  private sealed class Run
  {
    private readonly ManualResetEventSlim m_evEnded = new ManualResetEventSlim();
    /// <summary>
    /// Stays -1 until the queued action stores Main's return value.
    /// </summary>
    private int m_nExitCode = -1;

    public Run(params string[] args)
    {
      // Main is non-public, so reflection finds it, and args goes in as its single argument.
      MethodInfo miMain = typeof(Executable).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      s_qRuns.Add(() => { m_nExitCode = (int)miMain.Invoke(null, new object[] { args }); m_evEnded.Set(); });
    }

    public int ExitCode()
    {
      // Fails the test after 60 seconds instead of waiting forever on a run that never ends.
      Assert.True(m_evEnded.Wait(TimeSpan.FromSeconds(60)), "the program did not end");
      return m_nExitCode;
    }

    public bool Ended => m_evEnded.IsSet;

    // Runs fn on the window's own thread, once the window is shown.
    public T OnForm<T>(Func<Executable, T> fn)
    {
      // Polls every 100 ms for up to 60 seconds until a form exists with a window handle, which
      // Invoke needs.
      for (int i = 0; i < 600 && (Application.OpenForms.Count == 0 || Application.OpenForms[0].IsHandleCreated == false); i++)
        Thread.Sleep(100);
      Executable form = (Executable)Application.OpenForms[0];
      return (T)form.Invoke((Func<T>)(() => fn(form)));
    }

    public void WaitForPicture(string strImageField)
    {
      // Before OnLoad the picture and the images are all still null.
      for (int i = 0; i < 600 && OnForm(f => Picture(f) == null || Picture(f) != Field(f, strImageField)); i++)
        Thread.Sleep(100);
      Assert.Same(OnForm(f => Field(f, strImageField)), OnForm(Picture));
    }
  }

  private static object Field(Executable form, string strName)
  {
    // A field name that is not found yields null here, and GetValue then throws.
    return typeof(Executable).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
  }

  private static object Picture(Executable form)
  {
    return ((Panel)Field(form, "pImage")).BackgroundImage;
  }

  private static byte[] EmbeddedResource()
  {
    Assembly asm = typeof(Executable).Assembly;
    // Single throws unless exactly one resource name ends in ".bin".
    using (Stream str = asm.GetManifestResourceStream(asm.GetManifestResourceNames().Single(s => s.EndsWith(".bin"))))
    using (MemoryStream ms = new MemoryStream())
    {
      str.CopyTo(ms);
      return ms.ToArray();
    }
  }

  private static void AssertImageInFlash(VHubUnit unit)
  {
    byte[] abResource = EmbeddedResource();
    // The first 4 bytes, read in the machine's byte order, give the flash address, and the rest is
    // the image expected there.
    byte[] abImage = abResource.Skip(4).ToArray();
    Assert.Equal(abImage, unit.ReadFlash(BitConverter.ToUInt32(abResource, 0), abImage.Length));
  }

  [Fact]
  public void UpdatesUnitRunningMainFirmware()
  {
    VHubUnit unit = VHubUnit.Attached = new VHubUnit();

    Assert.Equal(0, new Run("close").ExitCode());

    AssertImageInFlash(unit);
    Assert.False(unit.InBootloader);
    Assert.NotNull(unit.Clock);
    // The unit's clock must lie from 1 second ahead of now to 10 seconds behind it.
    Assert.InRange((DateTime.Now - unit.Clock.Value).TotalSeconds, -1, 10);
  }

  [Fact]
  public void UpdatesUnitAlreadyInBootloaderWithoutRebootingIt()
  {
    VHubUnit unit = VHubUnit.Attached = new VHubUnit { InBootloader = true };

    Assert.Equal(0, new Run("close").ExitCode());

    AssertImageInFlash(unit);
    Assert.False(unit.InBootloader);
    Assert.DoesNotContain("reboot into bootloader", unit.Log);
  }

  [Fact]
  public void RefusesUnitWithAnotherID()
  {
    VHubUnit unit = VHubUnit.Attached = new VHubUnit { UnitID = 99 };

    Assert.Equal(1, new Run("close").ExitCode());

    // Even the ID query adds no log line, so the empty log means nothing was rebooted, erased,
    // written or set.
    Assert.Empty(unit.Log);
  }

  [Fact]
  public void ChecksumMismatchLeavesUnitInBootloaderWithClockUnset()
  {
    // The stuck cell keeps its erased value, so the unit's session checksum no longer matches what
    // the program expects.
    VHubUnit unit = VHubUnit.Attached = new VHubUnit { StuckCell = 0x1D001234 };

    Assert.Equal(1, new Run("close").ExitCode());

    Assert.True(unit.InBootloader);
    Assert.Null(unit.Clock);
  }

  [Fact]
  public void ClosingWindowWhileWaitingForUnitEndsIt()
  {
    VHubUnit.Attached = null;
    Run run = new Run();

    run.WaitForPicture("m_imgConnect");
    Thread.Sleep(500);
    run.OnForm(f => { f.Close(); return 0; });

    Assert.Equal(1, run.ExitCode());
  }

  [Fact]
  public void ClickOnPictureRetriesAfterFailure()
  {
    VHubUnit unit = VHubUnit.Attached = new VHubUnit { UnitID = 99 };
    Run run = new Run();

    run.WaitForPicture("m_imgFail");
    // The ID is corrected only after the failure picture shows, so the click's retry is the
    // attempt that succeeds.
    unit.UnitID = 35;
    run.OnForm(f => typeof(Executable).GetMethod("pImage_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
      .Invoke(f, new object[] { Field(f, "pImage"), new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) }));
    run.WaitForPicture("m_imgOK");

    AssertImageInFlash(unit);
    Thread.Sleep(500);
    // After a successful update, the program keeps running until its window is closed.
    Assert.False(run.Ended);
    run.OnForm(f => { f.Close(); return 0; });
    run.ExitCode();
  }
}
