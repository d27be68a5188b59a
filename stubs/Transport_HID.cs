// Stand-in for the HID transport library, which can't be had here: only the members that
// VHub_Download calls. Instead of a USB bus it carries reports to the VHub unit stand-in
// (VHubUnit.Attached) in this process.
using System;
using System.Collections.Generic;

namespace MIRORIA_Transports
{
  public static class Transport_HID
  {
    public class VIDPIDPair
    {
      public readonly int VID;
      public readonly int PID;

      public VIDPIDPair(int nVID, int nPID)
      {
        VID = nVID;
        PID = nPID;
      }
    }

    private const int m_nReportBytes = 64;

    private static VHubUnit m_unitOpen;
    private static int m_nBootsAtOpen;
    private static readonly Queue<byte[]> m_qINReports = new Queue<byte[]>();

    // Opens the attached unit if its VID/PID is among the first nPairs of aAllowed.
    public static bool Open(VIDPIDPair[] aAllowed, int nPairs, out int nWriteBytes)
    {
      Close();
      nWriteBytes = 0;

      VHubUnit unit = VHubUnit.Attached;
      if (unit == null)
        return false;

      for (int i = 0; i < nPairs && i < aAllowed.Length; i++)
      {
        if (aAllowed[i].VID == VHubUnit.VID && aAllowed[i].PID == VHubUnit.PID)
        {
          m_unitOpen = unit;
          m_nBootsAtOpen = unit.Boots;
          nWriteBytes = m_nReportBytes;
          return true;
        }
      }

      return false;
    }

    public static void Close()
    {
      m_unitOpen = null;
      m_qINReports.Clear();
    }

    public static void ClearINBuffers()
    {
      m_qINReports.Clear();
    }

    // A unit that rebooted, or was detached, since the open has dropped off the bus.
    public static bool WriteReport(byte[] abReport)
    {
      if (m_unitOpen == null || m_unitOpen != VHubUnit.Attached || m_unitOpen.Boots != m_nBootsAtOpen)
        return false;

      byte[] abReply = m_unitOpen.Command(abReport);

      // IN report: bytes 0-1 the reply bytes still to come (big-endian), byte 2 the data bytes in
      // this report, the data from byte 3. A 5-byte reply fits in one report.
      byte[] abIN = new byte[m_nReportBytes];
      abIN[1] = (byte)abReply.Length;
      abIN[2] = (byte)abReply.Length;
      Array.Copy(abReply, 0, abIN, 3, abReply.Length);
      m_qINReports.Enqueue(abIN);

      return true;
    }

    public static bool ReadNextReport(byte[] abReport)
    {
      if (m_unitOpen == null || m_qINReports.Count == 0)
        return false;

      byte[] abIN = m_qINReports.Dequeue();
      Array.Copy(abIN, abReport, Math.Min(abIN.Length, abReport.Length));
      return true;
    }
  }
}
