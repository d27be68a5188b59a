/*
 * Flashes the firmware image embedded in the executable onto a USB HID device, and reports the
 * result through panel images, a progress bar and the process exit code. OnLoad reads the image
 * and starts a BackgroundWorker. Its DoWork waits for the device and asks which mode it is in,
 * rebooting it into the bootloader if needed. It then streams the image in 512-byte rows, compares
 * checksums, reboots into firmware and sets the device clock. Every command is built as an 8-byte
 * header in the shared m_abBuf and exchanged through Serial, which also holds the reply.
 * ProgressChanged reads negative values as stage signals, and Completed turns the outcome into the
 * exit code.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Reflection;

using MIRORIA_Transports;

namespace VHub_Download
{
  public class Executable : Form
  {
    /// <summary>
    /// Mode reported by CheckCorrectUnit; DoWork reboots into the bootloader only when the mode is
    /// not Bootloader, and after flashing it requires MainFirmware.
    /// </summary>
    private enum ComsMode
    {
      Undefined = 0,
      Bootloader,
      MainFirmware
    }

    /// <summary>
    /// Chooses whether the two-argument Serial overload reads a reply after writing.
    /// </summary>
    private enum Expect
    {
      Reply = 0,
      NoReply
    }

    /// <summary>
    /// Set by Completed and returned by Main once Application.Run exits: 0 after a full successful
    /// run, 1 after an exception, a cancel or any failed step.
    /// </summary>
    private static int m_nExitCode;
    /// <summary>
    /// First command-line argument, or null; when it is non-empty, Completed closes the form after
    /// a run so Main can return the exit code without user action.
    /// </summary>
    private static string m_strParameter;

    private System.Windows.Forms.Panel pImage;
    private System.Windows.Forms.ProgressBar pbProgress;

    private Image m_imgConnect;
    private Image m_imgTimer;
    private Image m_imgOK;
    private Image m_imgFail;

    /// <summary>
    /// Bytes after the 4-byte address header; ProgramHEX refuses to run unless the length is a
    /// multiple of 512.
    /// </summary>
    private byte[] m_abMainFirmware;
    /// <summary>
    /// Decoded by BitConverter in the machine's byte order; it is the first flash address written
    /// and the base of every erase and verify address.
    /// </summary>
    private uint m_uMainAppStartAddress;
    /// <summary>
    /// Shared command and reply buffer; each command method writes its header here and Serial
    /// overwrites the start with the reply, so every header is rebuilt before it is sent.
    /// </summary>
    private byte[] m_abBuf;
    /// <summary>
    /// Resized by ComplexOpen on every open to the device's output report length; Serial stages
    /// each outgoing and incoming report in it.
    /// </summary>
    private byte[] m_abUSBPacket;
    /// <summary>
    /// Progress bar maximum for the byte phase; it equals the firmware length, so the byte counts
    /// ProgramHEX reports map straight onto the bar.
    /// </summary>
    int m_nMaxProgressBytes;
    /// <summary>
    /// Written on the worker thread and read in Completed, which runs only after DoWork has
    /// returned.
    /// </summary>
    bool m_bProgrammedOK;

    private BackgroundWorker FlashUpdateWorker;

    private const Byte m_bIDVHubNoInt_USB = 35; // R = 0x23 = IDVHub USB No Interrupt
    private const Byte m_bIDVHubInt_USB = 38; // R = 0x26 = IDVHub USB Interrupt

    /// <summary>
    /// VID/PID pairs that Transport_HID.Open may connect to; the constructor fills in a single
    /// pair.
    /// </summary>
    private Transport_HID.VIDPIDPair[] m_aAllowedVIDPID;

    [STAThread]
    static int Main(string[] args)
    {
      if (args.Length >= 1)
        m_strParameter = args[0];
      else
        m_strParameter = null;

      m_nExitCode = 0;

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Blocks until the form closes, so m_nExitCode holds the final value when it is returned.
      Application.Run(new Executable());

      return m_nExitCode;
    }

    public Executable()
    {
      InitializeComponent();

      FlashUpdateWorker = new BackgroundWorker();
      FlashUpdateWorker.WorkerReportsProgress = true;
      // Cancellation lets OnClosing ask for a stop; DoWork checks CancellationPending only inside
      // its device-wait loops.
      FlashUpdateWorker.WorkerSupportsCancellation = true;
      FlashUpdateWorker.DoWork += new DoWorkEventHandler(FlashUpdateWorker_DoWork);
      FlashUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FlashUpdateWorker_Completed);
      FlashUpdateWorker.ProgressChanged += new ProgressChangedEventHandler(FlashUpdateWorker_ProgressChanged);

      m_aAllowedVIDPID = new Transport_HID.VIDPIDPair[1];
      m_aAllowedVIDPID[0] = new Transport_HID.VIDPIDPair(1240, 61591);

      // Six 256-byte blocks; the largest message built is 8 header bytes plus 52 data bytes, and
      // replies are copied in from index 0.
      m_abBuf = new byte[256 * 6];
    }

    private void InitializeComponent()
    {
      this.pImage = new Panel();
      this.pbProgress = new ProgressBar();
      this.SuspendLayout();

      // -pImage
      this.pImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.pImage.Location = new System.Drawing.Point(12, 12);
      this.pImage.Name = "pImage";
      this.pImage.Size = new System.Drawing.Size(600, 240);
      this.pImage.TabIndex = 0;
      this.pImage.MouseClick += new MouseEventHandler(this.pImage_MouseClick);

      // -pbProgress
      this.pbProgress.Location = new Point(12, 260);
      this.pbProgress.Name = "pbProgress";
      this.pbProgress.Size = new System.Drawing.Size(600, 23);
      this.pbProgress.TabIndex = 1;

      //
      // Executable
      //
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.Size = new System.Drawing.Size(630, 324);
      this.ClientSize = new System.Drawing.Size(624, 292);
      this.Controls.Add(this.pbProgress);
      this.Controls.Add(this.pImage);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "Executable";
      this.Text = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath);
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Loads the image and the status pictures, then starts the first run at once without waiting
    /// for a click.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      // Embedded resources
      using (Stream strHEX = OnLoad_FindResourceStream("VHub_Firmware.X.production.bin"))
      {
        using (BinaryReader br = new BinaryReader(strHEX))
        {
          // The image takes the rest of the stream after the 4-byte address; for example, a
          // 65540-byte resource gives 65536 firmware bytes, which is 128 rows of 512.
          m_uMainAppStartAddress = BitConverter.ToUInt32(br.ReadBytes(4), 0);
          m_abMainFirmware = br.ReadBytes((int)strHEX.Length - 4);
        }
      }

      m_nMaxProgressBytes = m_abMainFirmware.Length;

      m_imgConnect = new Bitmap(OnLoad_FindResourceStream("connect.jpg"));
      m_imgTimer = new Bitmap(OnLoad_FindResourceStream("timer.jpg"));
      m_imgOK = new Bitmap(OnLoad_FindResourceStream("ok.jpg"));
      m_imgFail = new Bitmap(OnLoad_FindResourceStream("fail.jpg"));

      StartBackgroundWorker();
    }

    /// <summary>
    /// Manifest names carry a namespace prefix, so matching is a case-insensitive substring test
    /// and the first match in enumeration order wins. strResource stays null when nothing matches.
    /// </summary>
    private Stream OnLoad_FindResourceStream(string strName)
    {
      Assembly myAssembly;
      string strResource = null;

      // Figure out what the internal resource name is - it's an anonymous namespace

      myAssembly = Assembly.GetExecutingAssembly();

      foreach (string strItem in myAssembly.GetManifestResourceNames())
      {
        if (strItem.ToUpper().Contains(strName.ToUpper()) == true)
        {
          strResource = strItem;
          break;
        }
      }

      return myAssembly.GetManifestResourceStream(strResource);
    }

    /// <summary>
    /// While the worker runs, this close is cancelled and only a stop is requested. If the worker
    /// is still waiting for the device, it sets Cancel and Completed calls Close again. In any
    /// other stage the run finishes and Completed treats it as a normal result.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      if (FlashUpdateWorker.IsBusy == true)
      {
        FlashUpdateWorker.CancelAsync();
        e.Cancel = true;
      }
      base.OnClosing(e);
    }

    /// <summary>
    /// A click on the image starts a new run only while the worker is idle, for example after a
    /// failure, since RunWorkerAsync throws when the worker is busy.
    /// </summary>
    void pImage_MouseClick(object sender, MouseEventArgs e)
    {
      if (FlashUpdateWorker.IsBusy == true)
        return;

      StartBackgroundWorker();
    }

    /// <summary>
    /// Resets the picture and sets the bar to marquee before the worker starts; the bar switches to
    /// blocks only when DoWork reports -3.
    /// </summary>
    private void StartBackgroundWorker()
    {
      pImage.BackgroundImage = m_imgConnect;
      pbProgress.Style = ProgressBarStyle.Marquee;
      pbProgress.MarqueeAnimationSpeed = 100;
      FlashUpdateWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Runs on the UI thread. -1 means the device was opened, -2 means the unit was identified, and
    /// -3 starts the byte phase; any other value is the number of firmware bytes written so far.
    /// </summary>
    void FlashUpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      if (e.ProgressPercentage == -1)
        pbProgress.MarqueeAnimationSpeed = 50;
      else if(e.ProgressPercentage == -2)
      {
        pbProgress.MarqueeAnimationSpeed = 25;
        pImage.BackgroundImage = m_imgTimer;
      }
      else if (e.ProgressPercentage == -3)
      {
        // Maximum must be raised before byte counts arrive, because assigning a Value above
        // Maximum throws.
        pbProgress.Maximum = m_nMaxProgressBytes;
        pbProgress.Style = ProgressBarStyle.Blocks;
        pbProgress.Value = 0;
      }
      else
        pbProgress.Value = e.ProgressPercentage;
    }

    void FlashUpdateWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      // An exception thrown in DoWork arrives here as e.Error; its message is shown and the run
      // counts as failed.
      if (e.Error != null)
      {
        MessageBox.Show(e.Error.Message);
        pImage.BackgroundImage = m_imgFail;
        m_nExitCode = 1;
      }
      else if (e.Cancelled == true)
      {
        // Cancelled is set only by the wait loops after OnClosing, so the form closes here whether
        // or not an argument was given.
        pImage.BackgroundImage = m_imgFail;
        m_nExitCode = 1;
        Close();
        return;
      }
      else
      {
        if (m_bProgrammedOK == true)
        {
          pImage.BackgroundImage = m_imgOK;
          m_nExitCode = 0;
        }
        else
        {
          pImage.BackgroundImage = m_imgFail;
          m_nExitCode = 1;
        }
      }

      pbProgress.Style = ProgressBarStyle.Blocks;
      pbProgress.Value = 0;

      // Avoid if no parameters to close
      if (string.IsNullOrEmpty(m_strParameter) == false)
      {
        // With no argument the window stays open to show the result, and a click can start another
        // run.
        Close();
      }
    }

    /// <summary>
    /// Runs on the worker thread and touches no controls; the UI learns of progress only through
    /// ReportProgress. Every failure path leaves m_bProgrammedOK false.
    /// </summary>
    void FlashUpdateWorker_DoWork(object sender, DoWorkEventArgs dwe)
    {
      BackgroundWorker bwWorker = sender as BackgroundWorker;

      m_bProgrammedOK = false;

      // Polls every 100 ms until the device is present. Cancelling here sets dwe.Cancel, so
      // Completed closes the form as for the other waits.
      while (true)
      {
        if (ComplexOpen() == true)
          break;

        if (bwWorker.CancellationPending == true)
        {
          dwe.Cancel = true;
          Transport_HID.Close();
          m_bProgrammedOK = false;
          return;
        }

        Thread.Sleep(100);
      }

      bwWorker.ReportProgress(-1);

      ComsMode nComsMode = ComsMode.Undefined;

      // A reply that does not identify a known mode falls through to the common failure exit at
      // the end.
      if (CheckCorrectUnit(out nComsMode) == true)
      {
        bwWorker.ReportProgress(-2);

        if (nComsMode != ComsMode.Bootloader)
        {
          // Command reboot of logger as bootloader

          if (RebootAsBootloader() == false)
          {
            // Returns without setting Cancel, so Completed reports this as a failed run rather
            // than closing.
            Transport_HID.Close();
            m_bProgrammedOK = false;
            return;
          }

          // Close connection

          Transport_HID.Close();

          // Give some time to reboot 2 seconds

          Thread.Sleep(2000);

          // Wait until come back as bootloader

          while (true)
          {
            if (ComplexOpen() == true)
              break;

            if (bwWorker.CancellationPending == true)
            {
              dwe.Cancel = true;
              Transport_HID.Close();
              m_bProgrammedOK = false;
              return;
            }

            Thread.Sleep(100);
          }
        }

        // programming main algorithm
        // note, progress: USB timeout or transfer problem causes program to stop with dialog on message pump

        bwWorker.ReportProgress(-3);

        int nChecksum = 0;

        // The sum of all firmware bytes sent must equal the total reported by the bootloader; any
        // mismatch skips the reboot and fails the run.
        if (ProgramHEX(out nChecksum, bwWorker) == true)
        {
          int nLoggerChecksum = 0;

          if (GetLoggerChecksum(out nLoggerChecksum) == true &&
              nChecksum == nLoggerChecksum &&
              RebootAsFirmware() == true)
          {
            Transport_HID.Close();

            Thread.Sleep(3000); // takes 3s to boot as logger

            while (true)
            {
              if (ComplexOpen() == true)
                break;

              if (bwWorker.CancellationPending == true)
              {
                dwe.Cancel = true;
                Transport_HID.Close();
                m_bProgrammedOK = false;
                return;
              }

              Thread.Sleep(100);
            }

            // time and set date

            if (CheckCorrectUnit(out nComsMode) == true &&
                nComsMode == ComsMode.MainFirmware &&
                ProgramLanguage(bwWorker) == true &&
                SetTimeAndDate() == true)
            {
              Transport_HID.Close();

              // Set only after the device has come back in MainFirmware mode and the clock has
              // been set.
              m_bProgrammedOK = true;
              return;
            }
          }
        }
      }

      Transport_HID.Close();

      m_bProgrammedOK = false;
    }

    /// <summary>
    /// Opens an allowed device; nWriteBytes is its output report length, and m_abUSBPacket is
    /// resized to it. Clearing input buffers drops stale reports, so the next read answers the next
    /// request.
    /// </summary>
    private bool ComplexOpen()
    {
      int nWriteBytes;

      if (Transport_HID.Open(m_aAllowedVIDPID, 1, out nWriteBytes) == false)
        return false;

      m_abUSBPacket = new byte[nWriteBytes];

      Transport_HID.ClearINBuffers();

      return true;
    }

    private bool CheckCorrectUnit(out ComsMode nMode)
    {
      nMode = ComsMode.Undefined;

      // Query the version string

      m_abBuf[0] = Convert.ToByte('A'); // A
      m_abBuf[1] = Convert.ToByte('A'); // A
      m_abBuf[2] = 0;
      m_abBuf[3] = 0;
      m_abBuf[4] = 0;
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      // Byte 7 is the byte sum of bytes 0 to 6, wrapping modulo 256; for 'A','A' followed by zeros
      // it is 0x41 + 0x41 = 0x82. Every header in this class uses the same rule.
      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      // Exactly 5 reply bytes must arrive; byte 2 of the reply decides the mode, and any value not
      // tested below fails.
      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      if (m_abBuf[2] == m_bIDVHubNoInt_USB || m_abBuf[2] == m_bIDVHubInt_USB)
      {
        nMode = ComsMode.MainFirmware;
        return true;
      }
      else if (m_abBuf[2] == 163)
      {
        nMode = ComsMode.Bootloader;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Only the success of the exchange is checked; the reply content is not inspected.
    /// </summary>
    private bool RebootAsBootloader()
    {
      m_abBuf[0] = Convert.ToByte('S'); // S
      m_abBuf[1] = Convert.ToByte('L'); // L = start bootloader
      m_abBuf[2] = 0;
      m_abBuf[3] = 0;
      m_abBuf[4] = 0;
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      return true;
    }

    /// <summary>
    /// Opens a session with 'F','A' sub-command 0. For each 512-byte row it sends sub-command 1 to
    /// erase at 4096-byte boundaries, ten sub-command 2 data packets, and a sub-command 3 verify at
    /// the row address. Every reply must begin with SACK.
    /// </summary>
    private bool ProgramHEX(out int nCalculatedChecksum, BackgroundWorker bwWorker)
    {
      // For checking checksum

      int nBytePointer = 0;
      nCalculatedChecksum = 0;
      int nProgBytes = m_abMainFirmware.Length;

      // Rejected before any traffic: 1000 bytes fail, while 1024 bytes make two rows.
      if (nProgBytes % 512 != 0)
        return false;

      m_abBuf[0] = Convert.ToByte('F');
      m_abBuf[1] = Convert.ToByte('A');
      m_abBuf[2] = 0;
      m_abBuf[3] = 0;
      m_abBuf[4] = 0;
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int nArrayByte = 0; nArrayByte < 7; nArrayByte++)
        m_abBuf[7] += m_abBuf[nArrayByte];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      // Response: SACK

      if (m_abBuf[0] != 'S' || m_abBuf[1] != 'A' || m_abBuf[2] != 'C' || m_abBuf[3] != 'K')
        return false;

      // Send program packets, 512 bytes per row

      for (uint nOffset = m_uMainAppStartAddress; nOffset < m_uMainAppStartAddress + nProgBytes; nOffset += 512)
      {
        // Address changed so send erase address when required

        if ((nOffset % 4096) == 0)
        {
          // Erases only where the address is a multiple of 4096; starting at 0x1000, the rows at
          // 0x1000 and 0x2000 get an erase and the seven rows between them do not.
          m_abBuf[0] = Convert.ToByte('F');
          m_abBuf[1] = Convert.ToByte('A');
          m_abBuf[2] = 1;
          // The address goes big-endian in bytes 3 to 6; for example, 0x00012000 is sent as 00 01
          // 20 00.
          m_abBuf[3] = (byte)(nOffset / 256 / 256 / 256);
          m_abBuf[4] = (byte)(nOffset / 256 / 256);
          m_abBuf[5] = (byte)(nOffset / 256);
          m_abBuf[6] = (byte)(nOffset);
          m_abBuf[7] = 0;
          for (int i = 0; i < 7; i++)
            m_abBuf[7] += m_abBuf[i];

          if (Serial(m_abBuf, 8, 5) == false)
            return false;

          // Response: SACK

          if (m_abBuf[0] != 'S' || m_abBuf[1] != 'A' || m_abBuf[2] != 'C' || m_abBuf[3] != 'K')
            return false;
        }

        // Offset within the current row, sent big-endian in bytes 3 and 4; it runs 0, 52, 104 and
        // so on up to 468, and is reset for each row.
        int nGlobalBytes = 0;

        for (int nPacket = 0; nPacket < 10; nPacket++)
        {
          // 9 packets of 52 bytes and a last packet of 44 bytes is 9 x 52 + 44 = 512

          int nDataBytesInThisPacket = 44;
          if (nPacket < 9)
            nDataBytesInThisPacket = 52;

          // 8 bytes overhead, 6th byte is the number of data bytes that follow
          m_abBuf[0] = Convert.ToByte('F');
          m_abBuf[1] = Convert.ToByte('A');
          m_abBuf[2] = 2;
          m_abBuf[3] = (byte)(nGlobalBytes / 256);
          m_abBuf[4] = (byte)(nGlobalBytes);
          // Byte 5 carries the payload size the device should read after the header.
          m_abBuf[5] = (byte)nDataBytesInThisPacket;
          m_abBuf[6] = 0;
          m_abBuf[7] = 0;
          for (int i = 0; i < 7; i++)
            m_abBuf[7] += m_abBuf[i];

          for (int j = 0; j < nDataBytesInThisPacket; j++)
          {
            // The + 65 offsets every data byte sent

            m_abBuf[8 + j] = m_abMainFirmware[nBytePointer];
            // Sums the raw byte before the +65 is applied, so the total matches the unencoded
            // image the device is expected to sum.
            nCalculatedChecksum += m_abMainFirmware[nBytePointer++];
            // Example: 0xC8 becomes (200 + 65) % 256 = 9.
            m_abBuf[8 + j] = (byte)((m_abBuf[8 + j] + 65) % 256);
          }

          if (Serial(m_abBuf, nDataBytesInThisPacket + 8, 5) == false)
            return false;

          // Response: SACK

          if (m_abBuf[0] != 'S' || m_abBuf[1] != 'A' || m_abBuf[2] != 'C' || m_abBuf[3] != 'K')
            return false;

          // After ten packets this reaches 512, while nBytePointer keeps growing across rows and
          // drives the progress value.
          nGlobalBytes += nDataBytesInThisPacket;
        }

        // Send verify for the 512 bytes sent

        m_abBuf[0] = Convert.ToByte('F');
        // Verify carries the same big-endian address as the erase, but it is sent for every row.
        m_abBuf[1] = Convert.ToByte('A');
        m_abBuf[2] = 3;
        m_abBuf[3] = (byte)(nOffset / 256 / 256 / 256);
        m_abBuf[4] = (byte)(nOffset / 256 / 256);
        m_abBuf[5] = (byte)(nOffset / 256);
        m_abBuf[6] = (byte)(nOffset);
        m_abBuf[7] = 0;
        for (int i = 0; i < 7; i++)
          m_abBuf[7] += m_abBuf[i];

        if (Serial(m_abBuf, 8, 5) == false)
          return false;

        // Response: SACK

        if (m_abBuf[0] != 'S' || m_abBuf[1] != 'A' || m_abBuf[2] != 'C' || m_abBuf[3] != 'K')
          return false;

        // Invoke updates in the interface with how many bytes have been programmed

        bwWorker.ReportProgress(nBytePointer);
      }

      return true;
    }

    /// <summary>
    /// Reply bytes 0 to 3 form a big-endian total; 00 01 86 A0 gives 100000. The arithmetic is done
    /// in int.
    /// </summary>
    private bool GetLoggerChecksum(out int nLoggerChecksum)
    {
      nLoggerChecksum = 0;

      m_abBuf[0] = Convert.ToByte('F');
      m_abBuf[1] = Convert.ToByte('B');
      m_abBuf[2] = 0;
      m_abBuf[3] = 0;
      m_abBuf[4] = 0;
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      nLoggerChecksum = m_abBuf[0] * 256 * 256 * 256 + m_abBuf[1] * 256 * 256 + m_abBuf[2] * 256 + m_abBuf[3];

      return true;
    }

    /// <summary>
    /// As with RebootAsBootloader, only the success of the transfer is checked.
    /// </summary>
    private bool RebootAsFirmware()
    {
      m_abBuf[0] = Convert.ToByte('F');
      m_abBuf[1] = Convert.ToByte('C');
      m_abBuf[2] = 0;
      m_abBuf[3] = 0;
      m_abBuf[4] = 0;
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      return true;
    }

    /// <summary>
    /// Returns true with no device traffic, so this step never stops a run.
    /// </summary>
    private bool ProgramLanguage(BackgroundWorker bwWorker)
    {
      return true;
    }

    /// <summary>
    /// Takes the PC's local time once, then sends the date with 'B','F' and the time with 'B','G',
    /// both in BCD. Each reply is checked only for a successful transfer.
    /// </summary>
    private bool SetTimeAndDate()
    {
      // Get base time for connected instrument

      DateTime dt = DateTime.Now;

      // Apply date to connected

      m_abBuf[0] = Convert.ToByte('B');
      m_abBuf[1] = Convert.ToByte('F');
      // Only the last two digits of the year are sent; month 12 becomes 0x12.
      m_abBuf[2] = (byte)ToBcd(dt.Year % 100);
      m_abBuf[3] = (byte)ToBcd(dt.Month);
      m_abBuf[4] = (byte)ToBcd(dt.Day);
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      // Apply time to connected

      m_abBuf[0] = Convert.ToByte('B');
      m_abBuf[1] = Convert.ToByte('G');
      m_abBuf[2] = (byte)ToBcd(dt.Hour);
      m_abBuf[3] = (byte)ToBcd(dt.Minute);
      m_abBuf[4] = (byte)ToBcd(dt.Second);
      m_abBuf[5] = 0;
      m_abBuf[6] = 0;
      m_abBuf[7] = 0;

      for (int i = 0; i < 7; i++)
        m_abBuf[7] += m_abBuf[i];

      if (Serial(m_abBuf, 8, 5) == false)
        return false;

      return true;
    }

    protected int ToBcd(int x)
    {
      // Correct for 0 to 99: 59 gives 5 * 16 + 9 = 0x59.
      return (x / 10) * 16 + (x % 10);
    }

    /// <summary>
    /// Uses the single-report Serial overload, where reply byte 1 must be 'O' and byte 4 set to
    /// 0x80 means boot state. When the state is missing it sets it and checks once more.
    /// </summary>
    private bool Slave_IfNotBootloaderThenRebootAsBootloader()
    {
      int nAttempt = 0;

      while (true)
      {
        m_abBuf[0] = Convert.ToByte('A');
        m_abBuf[1] = Convert.ToByte('A');
        if (Serial(m_abBuf, Executable.Expect.Reply) == false || m_abBuf[1] != 'O')
          return false;

        if (m_abBuf[4] == 0x80)
          return true;

        // The second pass without 0x80 returns false, so at most one set command is sent.
        if (nAttempt == 1)
          return false;

        m_abBuf[0] = Convert.ToByte('P'); // P and B sets boot state, 0 or 1
        m_abBuf[1] = Convert.ToByte('B');
        m_abBuf[2] = 0x80;
        if (Serial(m_abBuf, Executable.Expect.Reply) == false || m_abBuf[1] != 'O')
          return false;

        Thread.Sleep(100);

        nAttempt++;
      }
    }

    /// <summary>
    /// Clears the boot state with 'P','B' and 0, then pauses 100 ms before the caller goes on.
    /// </summary>
    private bool Slave_RebootAsFirmware()
    {
      m_abBuf[0] = Convert.ToByte('P');
      m_abBuf[1] = Convert.ToByte('B');
      m_abBuf[2] = 0;
      if (Serial(m_abBuf, Executable.Expect.Reply) == false || m_abBuf[1] != 'O')
        return false;

      Thread.Sleep(100);

      return true;
    }

    /// <summary>
    /// Byte 4 equal to 0 means the boot state has been cleared.
    /// </summary>
    private bool Slave_CheckBackAsLogger()
    {
      m_abBuf[0] = Convert.ToByte('A');
      m_abBuf[1] = Convert.ToByte('A');
      if (Serial(m_abBuf, Executable.Expect.Reply) == false || m_abBuf[1] != 'O')
        return false;

      if (m_abBuf[4] == 0)
        return true;

      return false;
    }

    /// <summary>
    /// Stages the outgoing report from the front of buf; nToReceive of 0 means write only. Each
    /// input report holds the bytes still to come in bytes 0 and 1, the payload count in byte 2,
    /// and the payload from byte 3. Payloads are appended to buf from index 0.
    /// </summary>
    private bool Serial(byte[] buf, int nSend, int nToReceive)
    {
      // Fill array, immediately dump request

      Array.Copy(buf, m_abUSBPacket, m_abUSBPacket.Length);

      if (Transport_HID.WriteReport(m_abUSBPacket) == false)
        return false;

      // Successfully just sent a HID output report, end now

      if (nToReceive == 0)
        return true;

      // Receive and wait if need be

      int nOffset = 0;
      int nRecBytes;
      int nRemainBytes;

      // Wait for all valid data to become available
      // Includes initial request and wait that ends plus all subsequent reads until an
      // HID input report is done where nRemainBytes is received and reduced until zero

      do
      {
        // Stops once the remaining count is no larger than this report's payload; with 5 remaining
        // and 5 received, one read is enough.
        if (Transport_HID.ReadNextReport(m_abUSBPacket) == false)
          return false;

        // Just received "nRecBytes" numbers of remaining data to be received in Data phase
        nRecBytes = m_abUSBPacket[2];

        // Remaining bytes to receive to absorb all messages, USB packets
        nRemainBytes = (m_abUSBPacket[0] * 256) + m_abUSBPacket[1];

        // Dump Data to parser, copy buffer data
        Array.Copy(m_abUSBPacket, 3, buf, nOffset, nRecBytes);

        // Increase pointer to fill parser input buffer by the num of packet data sent
        nOffset += nRecBytes;
      } while (nRemainBytes > nRecBytes);

      // The total must equal nToReceive exactly; more or fewer bytes fail the exchange.
      if (nOffset != nToReceive)
        return false;

      // Ok
      return true;
    }

    // Parameter: nExpect(enum type Executable.Expect)
    //         0, expect response packet received
    //         1, expect sent only and don't wait for a response

    private bool Serial(byte[] aBuf, Executable.Expect nExpect)
    {
      // Send all complete request packets

      if (Transport_HID.WriteReport(aBuf) == false)
        return false;

      // Some messages elicit no response

      if (nExpect == Executable.Expect.NoReply)
        return true;

      // Just wait until reply from single shot query

      if (Transport_HID.ReadNextReport(aBuf) == false)
        return false;

      // Specifically look for the query response

      if (aBuf[0] != 1 ||
          (aBuf[1] != Convert.ToByte('O') &&
           aBuf[1] != Convert.ToByte('M') &&
           aBuf[1] != Convert.ToByte('V')))
        return false;

      // Return ok to consider operations proceeding ok

      return true;
    }
  }
}
