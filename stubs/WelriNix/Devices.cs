// Stand-ins for the devices that Module1 talks to: the meter's packet reads (a meter memory of 256-byte items)
// and the printer (each page or printed window is written as an image file to the printer folder).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WelriNix;

internal unsafe partial class Module1
{
    /// <summary>The meter's memory: item number to its 256 bytes.</summary>
    internal static readonly Dictionary<ushort, byte[]> MeterMemory = new Dictionary<ushort, byte[]>();

    internal static string PrinterFolder => Directory.CreateDirectory(Path.Combine(Utilities.TempDirectory, "printer")).FullName;

    static int s_pageNumber;

    /// <summary>Reads one item of the meter into Buffer; returns the bytes read, 0 for an item the meter lacks.</summary>
    internal static int ReadPacket(ushort ItemNum, int Offset, int Count, sbyte* Buffer, uint Flags)
    {
        if (!MeterMemory.TryGetValue(ItemNum, out var item))
            return 0;
        Marshal.Copy(item, 0, (IntPtr)Buffer, 256);
        return 256;
    }

    /// <summary>Prints the image as one page, the file named after the job; 0 on success.</summary>
    internal static ushort PrintDIB(Bitmap hDIB, ushort fPrintOpt, ushort wXScale, ushort wYScale, sbyte* szJobName)
    {
        var job = szJobName == null ? "job" : new string(szJobName);
        hDIB.Save(Path.Combine(PrinterFolder, job + ".png"), ImageFormat.Png);
        return 0;
    }

    internal static int StartPage(HDC__* hdc)
    {
        using (var page = Graphics.FromImage(FromHandle<Bitmap>(hdc)))
            page.Clear(Color.White);
        return 1;
    }

    internal static int EndPage(HDC__* hdc)
    {
        FromHandle<Bitmap>(hdc).Save(Path.Combine(PrinterFolder, "page-" + ++s_pageNumber + ".png"), ImageFormat.Png);
        return 1;
    }
}
