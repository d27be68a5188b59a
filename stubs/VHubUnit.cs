// Stand-in for the VHub unit, a USB HID device that these machines lack. It speaks the unit's
// command protocol for real, with its flash kept in memory: in its main firmware it reports its
// unit ID, reboots into its bootloader and sets its clock; in its bootloader it erases, programs
// rows, sums what it programmed and reboots into its main firmware. Transport_HID carries the
// reports to the unit in VHubUnit.Attached.
//
// VHUB_STANDIN, read once at start, picks the unit: unset for a unit running its main firmware
// with ID 35; "none" for no unit; "bootloader" for one that starts in its bootloader; "id=N" for
// unit ID N; "stuck" for one whose flash cell at 0x1D001234 won't program.
using System;
using System.Collections.Generic;

namespace MIRORIA_Transports
{
  public class VHubUnit
  {
    public const int VID = 1240;
    public const int PID = 61591;

    public static VHubUnit Attached = FromSetting(Environment.GetEnvironmentVariable("VHUB_STANDIN"));

    public byte UnitID = 35;
    public bool InBootloader;
    public uint StuckCell; // address of a flash cell that won't program; 0 for none
    public DateTime? Clock;
    public int Boots;
    public readonly List<string> Log = new List<string>();

    // Programmed cells; a cell that is not here reads as erased (0xFF).
    private readonly Dictionary<uint, byte> m_dFlash = new Dictionary<uint, byte>();
    private readonly byte[] m_abRow = new byte[512];
    private int m_nSessionSum;

    public static VHubUnit FromSetting(string strSetting)
    {
      VHubUnit unit = new VHubUnit();

      if (strSetting == "none")
        return null;
      if (strSetting == "bootloader")
        unit.InBootloader = true;
      else if (strSetting == "stuck")
        unit.StuckCell = 0x1D001234;
      else if (strSetting != null && strSetting.StartsWith("id="))
        unit.UnitID = byte.Parse(strSetting.Substring(3));

      return unit;
    }

    public byte[] ReadFlash(uint uAddress, int nCount)
    {
      byte[] abData = new byte[nCount];
      for (int i = 0; i < nCount; i++)
        abData[i] = ReadCell(uAddress + (uint)i);
      return abData;
    }

    // Takes one command (8 bytes, byte 7 the byte sum of bytes 0-6, then any data) and returns
    // its 5-byte reply.
    public byte[] Command(byte[] abCmd)
    {
      byte bSum = 0;
      for (int i = 0; i < 7; i++)
        bSum += abCmd[i];
      if (bSum != abCmd[7])
        return Reply("NACK");

      string strCmd = "" + (char)abCmd[0] + (char)abCmd[1];

      if (strCmd == "AA")
        return new byte[] { abCmd[0], abCmd[1], InBootloader ? (byte)163 : UnitID, 0, 0 };

      if (InBootloader == false)
      {
        switch (strCmd)
        {
          case "SL":
            Reboot(true);
            return Reply("SACK");
          case "BF":
            Clock = new DateTime(2000 + FromBcd(abCmd[2]), FromBcd(abCmd[3]), FromBcd(abCmd[4])) + (Clock ?? DateTime.MinValue).TimeOfDay;
            Note("date " + Clock.Value.ToString("yyyy-MM-dd"));
            return Reply("SACK");
          case "BG":
            Clock = (Clock ?? DateTime.MinValue).Date + new TimeSpan(FromBcd(abCmd[2]), FromBcd(abCmd[3]), FromBcd(abCmd[4]));
            Note("time " + Clock.Value.ToString("HH:mm:ss"));
            return Reply("SACK");
        }
      }
      else
      {
        switch (strCmd)
        {
          case "FA":
            return Program(abCmd);
          case "FB":
            Note("session checksum " + m_nSessionSum);
            return new byte[] { (byte)(m_nSessionSum >> 24), (byte)(m_nSessionSum >> 16), (byte)(m_nSessionSum >> 8), (byte)m_nSessionSum, 0 };
          case "FC":
            Reboot(false);
            return Reply("SACK");
        }
      }

      return Reply("NACK");
    }

    private byte[] Program(byte[] abCmd)
    {
      uint uAddress = (uint)(abCmd[3] << 24 | abCmd[4] << 16 | abCmd[5] << 8 | abCmd[6]);

      switch (abCmd[2])
      {
        case 0: // start a programming session
          m_nSessionSum = 0;
          return Reply("SACK");

        case 1: // erase the 4096-byte block at the address
          uint uBlock = uAddress - uAddress % 4096;
          for (uint u = uBlock; u < uBlock + 4096; u++)
            m_dFlash.Remove(u);
          Note("erase " + uAddress.ToString("X8"));
          return Reply("SACK");

        case 2: // fill the row buffer: 2-byte offset, count, data sent as value + 65
          int nOffset = abCmd[3] * 256 + abCmd[4];
          int nCount = abCmd[5];
          if (nOffset + nCount > m_abRow.Length || 8 + nCount > abCmd.Length)
            return Reply("NACK");
          for (int j = 0; j < nCount; j++)
            m_abRow[nOffset + j] = (byte)(abCmd[8 + j] - 65);
          return Reply("SACK");

        case 3: // write the row buffer at the address; programming only clears bits
          for (int i = 0; i < m_abRow.Length; i++)
          {
            uint uCell = uAddress + (uint)i;
            if (uCell != StuckCell)
              m_dFlash[uCell] = (byte)(ReadCell(uCell) & m_abRow[i]);
            m_nSessionSum += ReadCell(uCell);
          }
          Note("row written at " + uAddress.ToString("X8"));
          return Reply("SACK");
      }

      return Reply("NACK");
    }

    private byte ReadCell(uint uAddress)
    {
      byte bValue;
      return m_dFlash.TryGetValue(uAddress, out bValue) ? bValue : (byte)0xFF;
    }

    private void Reboot(bool bIntoBootloader)
    {
      InBootloader = bIntoBootloader;
      Boots++;
      Note(bIntoBootloader ? "reboot into bootloader" : "reboot into main firmware");
    }

    private void Note(string strLine)
    {
      Log.Add(strLine);
      Console.WriteLine("VHub stand-in: " + strLine);
    }

    private static int FromBcd(byte b)
    {
      return (b >> 4) * 10 + (b & 0x0F);
    }

    private static byte[] Reply(string strReply)
    {
      byte[] abReply = new byte[5];
      for (int i = 0; i < strReply.Length; i++)
        abReply[i] = (byte)strReply[i];
      return abReply;
    }
  }
}
