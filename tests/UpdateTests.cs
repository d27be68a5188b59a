using System;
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
  // Runs the program's own Main on a thread of its own, as its process runs it.
  private sealed class Run
  {
    private readonly Thread m_thread;
    private int m_nExitCode = -1;

    public Run(params string[] args)
    {
      MethodInfo miMain = typeof(Executable).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      m_thread = new Thread(() => m_nExitCode = (int)miMain.Invoke(null, new object[] { args }));
      m_thread.IsBackground = true;
      m_thread.SetApartmentState(ApartmentState.STA);
      m_thread.Start();
    }

    public int ExitCode()
    {
      Assert.True(m_thread.Join(TimeSpan.FromSeconds(60)), "the program did not end");
      return m_nExitCode;
    }
  }

  private static byte[] EmbeddedResource()
  {
    Assembly asm = typeof(Executable).Assembly;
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
    Assert.InRange((DateTime.Now - unit.Clock.Value).TotalSeconds, -1, 10);
  }
}
