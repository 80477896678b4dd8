/*
 * Provides helpers for device setup, serial framing, printing, the main window's commands and
 * upgrades, and they share global state. That state includes the device record DI, the Table
 * array, the MDI client window, the FirstPC address list, productCode and the Modbus globals.
 * GetNextAction steps through a device's setup object addresses. ansiCRC16, CalculateANSICRC16 and
 * CalculateLRC give the checksums for framed messages. UpgradeFrames splits an upgrade record into
 * 256-byte frames and writes a countdown into header byte 8, which FrameCount reads back. The
 * command handlers act on the active MDI child, the MDI client or the shared edit window.
 */
using System.Security.Cryptography;
namespace WelriNix;

internal unsafe partial class Module1
{
    /// <summary>
    /// Returns the setup object address that follows ObjectAddr, or 0 when nothing follows. Device
    /// types 3 and 13 have a fixed table of jumps. Those jumps depend on SetptNum (below 11 or not)
    /// and on bits of paramDI-&gt;SetupCapFlags.
    /// </summary>
    internal static ushort GetNextAction(ushort SetptNum, DeviceInfo* paramDI, ushort ObjectAddr)
    {
        ushort NextAddr = 0;
        // The device type comes from the shared DI, while the capability flags used below come
        // from paramDI.
        switch (DI->deviceType)
        {
            // Device types 1 and 11 have no sequence, so they always get 0.
            case 1:
            case 11:
                return NextAddr;
            case 3:
            case 13:
                switch (ObjectAddr)
                {
                    case 0:
                        NextAddr = 4352;
                        break;
                    case 529:
                        // Bit 0x10000 picks the branch: with flags 0 the result is 41216, and with
                        // the bit set it is 47360.
                        NextAddr = (ushort)(((paramDI->SetupCapFlags & 0x10000) == 0) ? 41216 : 47360);
                        break;
                    case 4354:
                        // Mask 0x200008 tests two bits at once, and either one jumps to 42240. Bit
                        // 0x400000 is checked only when both of those bits are clear.
                        if ((paramDI->SetupCapFlags & 0x200008) != 0)
                        {
                            NextAddr = 42240;
                        }
                        else if ((paramDI->SetupCapFlags & 0x400000) != 0)
                        {
                            NextAddr = 41984;
                        }
                        else
                        {
                            // For example, with no flag bits, SetptNum 5 gives 41216 and SetptNum
                            // 12 gives 0.
                            NextAddr = (ushort)((SetptNum >= 11) ? 0 : 41216);
                        }
                        break;
                    case 7172:
                        if (SetptNum < 11)
                        {
                            NextAddr = 529;
                        }
                        else
                        {
                            // At 7172, a SetptNum of 11 or more leads to 41223 only when bit 0x10
                            // is set. Without that bit the result is 0.
                            NextAddr = (ushort)(((paramDI->SetupCapFlags & 0x10) == 0) ? 0 : 41223);
                        }
                        break;
                    case 41222:
                        if ((paramDI->SetupCapFlags & 0x10) != 0)
                        {
                            // With bit 0x10 set, the SetptNum test is the reverse of the one at
                            // 7172: below 11 gives 0 and 11 or more gives 41223.
                            NextAddr = (ushort)((SetptNum < 11) ? 0 : 41223);
                        }
                        else
                        {
                            NextAddr = 41223;
                        }
                        break;
                    case 41223:
                        NextAddr = 0;
                        break;
                    case 41991:
                        NextAddr = 7168;
                        break;
                    case 42240:
                        if ((paramDI->SetupCapFlags & 0x400000) != 0)
                        {
                            NextAddr = 41984;
                        }
                        else
                        {
                            NextAddr = (ushort)((SetptNum >= 11) ? 0 : 41216);
                        }
                        break;
                    case 47368:
                        NextAddr = 41216;
                        break;
                    default:
                        // Addresses without an entry move to the next address, so 4352 leads to
                        // 4353.
                        NextAddr = (ushort)(ObjectAddr + 1);
                        break;
                }
                break;
            default:
                // Other device types walk through addresses 0, 1, 2 and 3. From 3 upward the
                // result is 0.
                if (ObjectAddr <= 2)
                {
                    NextAddr = (ushort)(ObjectAddr + 1);
                }
                break;
        }
        return NextAddr;
    }

    /// <summary>
    /// Runs one byte through a 16-bit CRC register, least significant bit first, using the
    /// reflected polynomial 0x8408. Each data bit is shifted into bit 15 as the register shifts
    /// right. The XOR is applied when the bit shifted out at the bottom was 1.
    /// </summary>
    internal static ushort ansiCRC16(byte b, ushort CRC)
    {

        var d = (byte)8;
        do
        {
            if ((CRC & 1) == 0)
            {
                CRC = (ushort)(CRC >> 1);
                if ((b & 1) != 0)
                {
                    CRC = (ushort)(CRC | 0x8000);
                }
            }
            else
            {
                CRC = (ushort)(CRC >> 1);
                if ((b & 1) != 0)
                {
                    CRC = (ushort)(CRC | 0x8000);
                }
                // The XOR comes after the data bit is placed, so the polynomial also flips bit 15
                // when that bit is set.
                CRC = (ushort)(CRC ^ 0x8408);
            }
            b = (byte)(b >> 1);
            d = (byte)(d - 1);
        } while (d > 0);

        return CRC;
    }

    /// <summary>
    /// Loads the register from the inverted first two bytes, with Buffer[1] in the high byte. It
    /// then feeds bytes 2 to Size-1. Two zero bytes flush the last data bits through, and the
    /// result is inverted. Buffer must hold at least two bytes; if Size is 2 or less, only those
    /// two bytes count.
    /// </summary>
    internal static ushort CalculateANSICRC16(byte* Buffer, uint Size)
    {
        var CRC = (ushort)(((~(uint)(Buffer[1]) << 8) | (~(uint)(Buffer[0]) & 0xFF)));
        var i = (uint)2;
        if (2 < Size)
        {
            do
            {
                CRC = ansiCRC16(Buffer[i], CRC);
                ++i;
            } while (i < Size);
        }
        // Each data bit passes through the whole register only after 16 more shifts. The two zero
        // bytes supply those shifts, and both calls are needed.
        CRC = ansiCRC16(0, CRC);
        return (ushort)~ansiCRC16(0, CRC);
    }

    /// <summary>
    /// Adds bytes 1 to Buffer[3]+3 modulo 256 and returns the one's complement of the sum. Byte 3
    /// therefore counts the bytes after it. For example, if Buffer[3] is 2, the sum covers bytes 1
    /// to 5, and a sum of 0x10 gives 0xEF.
    /// </summary>
    internal static byte CalculateLRC(sbyte* Buffer)
    {
        var i = (byte)0;
        var j = 1;
        // Buffer[3] is read as unsigned, so a length of up to 255 covers bytes 1 to 258.
        int k = ((byte)Buffer[3] + 3);
        if (1 <= k)
        {
            do
            {
                i = (byte)(i + Buffer[j]);
                ++j;
            } while (j <= k);
        }

        return (byte)~i;
    }

    /// <summary>
    /// Message 0x0110 is WM_INITDIALOG, so the print dialog is centred once when it opens.
    /// Returning 0 leaves all other messages to the default dialog procedure.
    /// </summary>
    internal static uint MyPrintHook(HWND__* hDlg, uint msg, uint wParam, int lParam)
    {
        if (msg == 0x0110)
        {
            CenterDialog(hDlg);
        }
        return 0;
    }

    /// <summary>
    /// Returns 20 for a null window and 21 when the window can't be captured to a DIB. Otherwise it
    /// returns the code from PrintDIB.
    /// </summary>
    internal static ushort PrintDlgWindow(HWND__* hWnd, ushort fPrintArea, ushort fPrintOpt, ushort wXScale, ushort wYScale, sbyte* szJobName)
    {
        if (hWnd == null)
        {
            return 20;
        }
        var hDIB = CopyWindowToDIB(hWnd, fPrintArea);
        if (hDIB == null)
        {
            return 21;
        }
        var rc = PrintDIB(hDIB, fPrintOpt, wXScale, wYScale, szJobName);
        // The DIB is released after printing whatever PrintDIB returned, so it never outlives this
        // call.
        DestroyDIB(hDIB);
        return rc;
    }

    /// <summary>
    /// Ends the current page and starts a new one on the same device context. The results of both
    /// calls are ignored, and the method always returns 0.
    /// </summary>
    internal static int NewPage(HDC__* hdc)
    {
        EndPage(hdc);
        StartPage(hdc);
        return 0;
    }

    /// <summary>
    /// Same behaviour as MyPrintHook, but for the print setup dialog: it centres the dialog on
    /// WM_INITDIALOG.
    /// </summary>
    internal static uint MyPrintSetupHook(HWND__* hDlg, uint msg, uint wParam, int lParam)
    {
        if (msg == 0x0110)
        {
            CenterDialog(hDlg);
        }
        return 0;
    }

    internal static int MsgUser(HWND__* hwnd, uint uMessage, uint wparam, int lparam)
    {
        return 0;
    }

    internal static int MsgUser1(HWND__* hwnd, uint uMessage, uint wParam, int lParam)
    {
        return 0;
    }

    /// <summary>
    /// ShutDown is set before the quit message is posted, so code still running in the message loop
    /// can see that the program is closing.
    /// </summary>
    internal static int MsgDestroy(HWND__* hwnd, uint uMessage, uint wparam, int lparam)
    {

        ShutDown = 1;
        PostQuitMessage(0);
        return 0;
    }

    /// <summary>
    /// Sends WM_CLOSE (0x0010) to the active MDI child, if there is one. That child's own close
    /// handling decides what happens.
    /// </summary>
    internal static int CmdFileClose(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {

        var hActiveWindow = GetActiveMDIChild();
        if (hActiveWindow != null)
        {
            SendMessageA(hActiveWindow, 0x0010, 0, 0);
        }
        return 0;
    }

    /// <summary>
    /// Handles command 0xA042 only. It walks the MDI client's child windows in z-order to find the
    /// first one that belongs to a table entry. It then posts message 1028, with the table index in
    /// wParam, to that table's window. This happens only for device categories 1, 2 and 4, and the
    /// method returns after the first match either way.
    /// </summary>
    internal static int CmdRefresh(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        if (wCommand == 0xA042)
        {
            // GW_CHILD (5) gives the topmost child, and GW_HWNDNEXT (2) then moves down the
            // z-order.
            var hChildWnd = GetWindow(hwndMDIClient, 5);
            while (hChildWnd != null)
            {
                // The network view window is skipped here, but only when it is met before the
                // owner check.
                if (hChildWnd == hwndNetView)
                {
                    hChildWnd = GetWindow(hChildWnd, 2);
                }

                if (hChildWnd == null)
                {
                    return 0;
                }

                // Windows that have an owner (GW_OWNER, 4) are passed over until an unowned
                // sibling is found.
                while (GetWindow(hChildWnd, 4) != null)
                {
                    hChildWnd = GetWindow(hChildWnd, 2);
                    if (hChildWnd == null)
                    {
                        return 0;
                    }
                }

                if (Table != null)
                {
                    var TableNum = 0;
                    var MaxTblNum = MaxTables;
                    if (0 < MaxTblNum)
                    {
                        // Each Table entry is 0x204 bytes, with its window handle 0x100 bytes into
                        // the entry. pDT therefore moves in 0x204 steps from that field.
                        var pDT = (TableInfo*)((byte*)Table + 0x100);
                        do
                        {
                            if (hChildWnd == *(HWND__**)pDT)
                            {
                                // Entry 2 starts at Table + 0x408, and its window handle sits at
                                // Table + 0x508.
                                var pTable = (TableInfo*)((byte*)Table + (TableNum * 0x204));
                                var wDevCategory = pTable->deviceCategory;
                                if (wDevCategory > 0)
                                {
                                    // Categories 1, 2 and 4 pass. Category 3 and any other
                                    // category are ignored, but the search still stops.
                                    if ((wDevCategory <= 2) || (wDevCategory == 4))
                                    {
                                        PostMessageA(pTable->hWndTable, 1028, (uint)TableNum, 0);
                                    }
                                }

                                return 0;
                            }
                            ++TableNum;
                            pDT = (TableInfo*)((byte*)pDT + 0x204);
                        } while (TableNum < MaxTblNum);
                    }
                }

                hChildWnd = GetWindow(hChildWnd, 2);
            }
        }
        return 0;
    }

    /// <summary>
    /// Maps menu commands 40101 to 40105 onto edit messages and sends the chosen message to the
    /// edit window. 199 is EM_UNDO, 768 is WM_CUT, 769 is WM_COPY, 770 is WM_PASTE and 771 is
    /// WM_CLEAR. Any other command leaves ControlID at 0, so message 0 is sent.
    /// </summary>
    internal static int CmdClip(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {

        ushort ControlID = 0;
        switch (wCommand - 40101)
        {
            case 0:
                ControlID = 199;
                break;
            case 1:
                ControlID = 768;
                break;
            case 2:
                ControlID = 769;
                break;
            case 3:
                ControlID = 770;
                break;
            case 4:
                ControlID = 771;
                break;
        }

        var hControlWnd = GetEditWindow(0);
        SendMessageA(hControlWnd, (ushort)ControlID, 0, 0);
        return 0;
    }

    internal static int CmdWindowTile(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {

        // 550 is WM_MDITILE, which tiles the MDI children inside the MDI client.
        SendMessageA(hwndMDIClient, 550, 0, 0);
        return 0;
    }

    internal static int CmdWindowCascade(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        // 551 is WM_MDICASCADE.
        SendMessageA(hwndMDIClient, 551, 0, 0);
        return 0;
    }

    internal static int CmdWindowIcons(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        // 552 is WM_MDIICONARRANGE, which arranges the minimised MDI children.
        SendMessageA(hwndMDIClient, 552, 0, 0);
        return 0;
    }

    /// <summary>
    /// Sends each request type to its own handler. Find searches with the given direction and
    /// options. ReplaceAll searches for szFind itself.
    /// </summary>
    internal static void FindReplace(sbyte* szFind, sbyte* szReplace, FRT frt, int fDown, int fMatchCase, int fWholeWord)
    {

        switch (frt)
        {
            case FRT.Find:
                Find(szFind, fDown, fMatchCase, fWholeWord, 0);
                break;
            case FRT.Replace:
                {
                    var hEditWnd = GetEditWindow(0);
                    // 194 is EM_REPLACESEL. It overwrites the edit window's current selection with
                    // szReplace without searching for szFind, and wParam 0 means the change can't
                    // be undone.
                    SendMessageA(hEditWnd, 194, 0, (nint)szReplace);
                }
                break;
            case FRT.ReplaceAll:
                ReplaceAll(szFind, szReplace, fMatchCase, fWholeWord);
                break;
        }
    }

    /// <summary>
    /// Writes exactly 24 random printable ASCII characters, codes 33 to 126, into buffer and never
    /// writes a comma. No terminator is added, so buffer needs room for 24 bytes.
    /// </summary>
    internal static void Generate_Client_nonce(sbyte* buffer)
    {


        using (var rng = RandomNumberGenerator.Create())
        {
            var randomByte = new byte[1];
            var i = 0;
            do
            {
                rng.GetBytes(randomByte);
                // 188 is twice 94. Dropping bytes of 188 or more leaves each remainder modulo 94
                // with the same chance, so the result is uniform.
                if (randomByte[0] >= 188)
                {
                    continue;
                }
                var random_ascii_val = (byte)((randomByte[0] % 94) + 33);
                // For example, 100 gives 100 % 94 + 33 = 39, an apostrophe. Both 11 and 105 give
                // 44, a comma, and are skipped without advancing i.
                if (random_ascii_val != 44)
                {
                    buffer[i] = (sbyte)random_ascii_val;
                    ++i;
                }
            } while (i < 24);
        }

    }

    /// <summary>
    /// Converts a module offset and a setup register number into a flat offset. Offsets below 0x10
    /// go into 0x10-byte blocks per register, and larger offsets go into 0x22-byte blocks. Register
    /// 6 has its own base.
    /// </summary>
    internal static ushort GetSecuritySetupOffset(int moduleOffset, int SetupReg)
    {
        if (SetupReg != 6)
        {
            if (moduleOffset < 0x10)
            {
                return (ushort)((SetupReg * 0x10) + moduleOffset);
            }
            // For example, with SetupReg 2 and offset 0x14, the result is 0x14 + 0x44 - 0x10 =
            // 0x48.
            moduleOffset += (SetupReg * 0x22) - 0x10;
        }
        else
        {
            if (moduleOffset < 0x10)
            {
                return (ushort)moduleOffset;
            }
            // With register 6, offset 0x12 becomes 0xCE. Offsets below 0x10 are returned
            // unchanged.
            moduleOffset += 0xBC;
        }

        return (ushort)moduleOffset;
    }

    /// <summary>
    /// The node is updated before any of its children, so each child is handled after its parent's
    /// right is already set.
    /// </summary>
    internal static void UpdateAllRights(HWND__* hTreeCtrl, _TREEITEM* hti)
    {
        UpdateSecurityRight(hTreeCtrl, hti);
        // TVGN_CHILD gets the first child and TVGN_NEXT the next sibling, so the whole subtree is
        // updated depth-first, with recursion as deep as the tree.
        var hItem = (_TREEITEM*)SendMessageA(hTreeCtrl, TVM_GETNEXTITEM, TVGN_CHILD, (int)hti);
        if (hItem != null)
        {
            do
            {
                UpdateAllRights(hTreeCtrl, hItem);
                hItem = (_TREEITEM*)SendMessageA(hTreeCtrl, TVM_GETNEXTITEM, TVGN_NEXT, (int)hItem);
            } while (hItem != null);
        }
    }

    /// <summary>
    /// Returns 0 when the address clashes with any PC, service or site in the FirstPC list, and 1
    /// when it is free. The walk stops at the first clash.
    /// </summary>
    internal static int UniqueAddress(ushort Node, ushort Station, ushort Domain)
    {
        var pPC = FirstPC;
        while (pPC != null)
        {
            if ((Node == pPC->Node) && (Station == pPC->Station) && (Domain == pPC->Domain))
            {
                return 0;
            }

            var pService = pPC->pService;
            while (pService != null)
            {
                if ((Node == pService->Node) && (Station == pService->Station) && (Domain == pService->Domain))
                {
                    return 0;
                }
                pService = pService->pNext;
            }

            var pSite = pPC->pSite;
            while (pSite != null)
            {
                // A site clashes in two ways. The first is when the node equals the site's node,
                // or the site's node plus 0x100, together with the PC's station and the site's
                // domain. The second is the site's own station and domain, whatever the node. For
                // example, a site with node 5 and domain 1 under a PC at station 3 blocks (5,3,1)
                // and (261,3,1).
                if (((Node == pSite->Node) && (Station == pPC->Station) && (Domain == pSite->Domain)) ||
                    ((Node == (pSite->Node + 0x100)) && (Station == pPC->Station) && (Domain == pSite->Domain)) ||
                    ((Station == pSite->Station) && (Domain == pSite->Domain)))
                {
                    return 0;
                }
                pSite = pSite->pNext;
            }
            pPC = pPC->pNext;
        }
        return 1;
    }

    /// <summary>
    /// Returns a pointer into FullPathName just past its last backslash, so "C:\dir\a.txt" gives
    /// "a.txt". A path without a backslash gives null, not the whole string.
    /// </summary>
    internal static sbyte* GetFileNameOnly(sbyte* FullPathName)
    {
        sbyte* poiDest;
        if (FullPathName == null)
        {
            return null;
        }
        if ((poiDest = strrchr(FullPathName, 0x5c)) != null)
        {
            return poiDest + 1;
        }
        return null;
    }

    /// <summary>
    /// Sets the text of control 1258 at once. Message 1034, which is WM_USER+10, is posted, so the
    /// dialog handles it later from its message queue.
    /// </summary>
    internal static void UpdateFirmwareCopyText(HWND__* hDlg, sbyte* String)
    {
        SetWindowTextA(GetDlgItem(hDlg, 1258), String);
        PostMessageA(hDlg, 1034, 0, 0);
    }

    /// <summary>
    /// Splits Length bytes from srecBuffer into frames in pktBuffer, 256 bytes apart, using the
    /// header already in frame 0. The return value is 1 when one frame is enough and 0 for an
    /// unknown FormatType. Otherwise it is the number of frames built. Format 0 puts data at byte
    /// 36, leaving room for 206 bytes in frame 0, and format 1 puts data at byte 39, leaving room
    /// for 203.
    /// </summary>
    internal static ushort UpgradeFrames(ushort FormatType, sbyte* pktBuffer, sbyte* srecBuffer, ushort Length)
    {
        ushort offset = 0, pktCount, pktLen, frLen, srevOffset = 0, total;
        byte lsbPktLen, msbPktLen;
        sbyte* frame;
        switch (FormatType)
        {
            case 0:
                pktLen = (ushort)(Length + 7);
                pktCount = (ushort)(pktLen + 19);
                total = (ushort)(pktCount + 7);
                // Frame 0's header keeps the 16-bit counts big-endian: pktCount in bytes 10 and
                // 11, and pktLen twice in bytes 27 to 30.
                pktBuffer[8] = 0x40;
                pktBuffer[10] = (sbyte)(pktCount >> 8);
                pktBuffer[11] = (sbyte)(pktCount % 256);
                msbPktLen = (byte)(pktLen >> 8);
                pktBuffer[27] = (sbyte)msbPktLen;
                lsbPktLen = (byte)(pktLen % 256);
                pktBuffer[28] = (sbyte)lsbPktLen;
                pktBuffer[29] = (sbyte)msbPktLen;
                pktBuffer[30] = (sbyte)lsbPktLen;
                // With Length 100, pktLen is 107, pktCount 126 and total 133, which fits in one
                // frame; up to 206 bytes of data fit.
                if (Length <= 206)
                {
                    MemoryCopy(pktBuffer + 36, srecBuffer, Length);
                    pktBuffer[3] = (sbyte)total;
                    return 1;
                }
                MemoryCopy(pktBuffer + 36, srecBuffer, 206);
                // -17 is 0xEF, which is 239: the total for a full first frame, since 206 + 33 =
                // 239.
                pktBuffer[3] = -17;
                offset = 1;
                srevOffset = 206;
                if (206 < Length)
                {
                    do
                    {
                        // For example, with Length 500, frame 0 takes 206 bytes, frame 1 takes 240
                        // and frame 2 takes the last 54, so the method returns 3.
                        var frOffset = (ushort)(offset * 0x100);
                        frame = &pktBuffer[frOffset];
                        // Each continuation frame reuses frame 0's first 10 bytes as its header
                        // and carries up to 240 data bytes from byte 10.
                        MemoryCopy(frame, pktBuffer, 10);
                        frLen = (ushort)(Length - srevOffset);
                        if (frLen > 240)
                        {
                            MemoryCopy(frame + 10, srecBuffer + srevOffset, 240);
                            // -9 is 0xF7, which is 247. In every continuation frame byte 3 is the
                            // data length plus 7, so the last frame of the example gets 61.
                            frame[3] = -9;
                            srevOffset = (ushort)(srevOffset + 240);
                        }
                        else
                        {
                            MemoryCopy(frame + 10, srecBuffer + srevOffset, frLen);
                            // Only the last continuation frame clears bit 0x20 of byte 2. The
                            // other frames keep frame 0's value of that bit.
                            frame[2] = (sbyte)(frame[2] & 0xDF);
                            frame[3] = (sbyte)(frLen + 7);
                            srevOffset = (ushort)(frLen + srevOffset);
                        }
                        // The new frame starts its byte 8 at 0, and each earlier frame's byte 8
                        // goes up by one. In the end every continuation frame holds the number of
                        // frames after it. Frame 0 holds 0x40 plus that number: in the 3-frame
                        // example, 0x42, 1 and 0.
                        frame[8] = 0;
                        var datag = pktBuffer + 8;
                        var i = offset;
                        // Every earlier frame is raised again each time a new frame is added, so
                        // the whole loop does quadratic work in the number of frames.
                        while (i > 0)
                        {
                            *datag = (sbyte)(*datag + 1);
                            datag += 256;
                            i = (ushort)(i - 1);
                        }
                        offset = (ushort)(offset + 1);
                    } while (srevOffset < Length);
                }
                break;

            // Same layout as format 0, except that the header is 3 bytes longer. Data starts at
            // byte 39, pktLen is Length + 10, and frame 0 holds 203 bytes, which gives the same
            // total of 239.
            case 1:
                pktLen = (ushort)(Length + 10);
                pktCount = (ushort)(pktLen + 19);
                total = (ushort)(pktCount + 7);
                pktBuffer[8] = 0x40;
                pktBuffer[10] = (sbyte)(pktCount >> 8);
                pktBuffer[11] = (sbyte)(pktCount % 256);
                msbPktLen = (byte)(pktLen >> 8);
                pktBuffer[27] = (sbyte)msbPktLen;
                lsbPktLen = (byte)(pktLen % 256);
                pktBuffer[28] = (sbyte)lsbPktLen;
                pktBuffer[29] = (sbyte)msbPktLen;
                pktBuffer[30] = (sbyte)lsbPktLen;
                if (Length <= 203)
                {
                    MemoryCopy(pktBuffer + 39, srecBuffer, Length);
                    pktBuffer[3] = (sbyte)total;
                    return 1;
                }
                MemoryCopy(pktBuffer + 39, srecBuffer, 203);
                pktBuffer[3] = -17;
                offset = 1;
                srevOffset = 203;
                if (203 < Length)
                {
                    do
                    {
                        var frOffset = (ushort)(offset * 0x100);
                        frame = &pktBuffer[frOffset];
                        MemoryCopy(frame, pktBuffer, 10);
                        frLen = (ushort)(Length - srevOffset);
                        if (frLen > 240)
                        {
                            MemoryCopy(frame + 10, srecBuffer + srevOffset, 240);
                            frame[3] = -9;
                            srevOffset = (ushort)(srevOffset + 240);
                        }
                        else
                        {
                            MemoryCopy(frame + 10, srecBuffer + srevOffset, frLen);
                            frame[2] = (sbyte)(frame[2] & 0xDF);
                            frame[3] = (sbyte)(frLen + 7);
                            srevOffset = (ushort)(frLen + srevOffset);
                        }
                        frame[8] = 0;
                        var datag = pktBuffer + 8;
                        var i = offset;
                        while (i > 0)
                        {
                            *datag = (sbyte)(*datag + 1);
                            datag += 256;
                            i = (ushort)(i - 1);
                        }
                        offset = (ushort)(offset + 1);
                    } while (srevOffset < Length);
                }
                break;
            default:
                break;
        }
        // On the multi-frame path offset has been raised once per continuation frame. pktBuffer
        // must therefore hold offset * 256 bytes.
        return offset;
    }

    /// <summary>
    /// Copies source up to its 4 terminator into dest. Each 5,4 pair becomes a single 4, and a 5
    /// that isn't followed by 4 is copied as it is. A 4 terminator is then written, and the number
    /// of pairs collapsed is returned. For example, 1,5,4,2,4 becomes 1,4,2,4 and returns 1.
    /// </summary>
    internal static ushort RemoveEscapeChars(sbyte* source, sbyte* dest)
    {
        var curSouChar = *source;
        var CharToSkip = 0;
        var curDesIndex = 0;
        ushort totalNewLen = 0;

        while (curSouChar != 4)
        {
            // The pair check reads the next source byte, and CharToSkip moves on twice on this
            // path. The escaped 4 therefore never ends the loop.
            if ((curSouChar == 5) && (source[CharToSkip + 1] == 4))
            {
                CharToSkip++;
                dest[curDesIndex] = 4;
                curDesIndex++;
                totalNewLen = (ushort)(totalNewLen + 1);
            }
            else
            {
                dest[curDesIndex] = curSouChar;
                curDesIndex++;
            }

            CharToSkip++;
            curSouChar = source[CharToSkip];
        }

        dest[curDesIndex] = 4;
        return totalNewLen;
    }

    /// <summary>
    /// Returns a pointer into the same string at its first digit, or at its terminator when there
    /// are no digits. A null input returns null.
    /// </summary>
    internal static sbyte* FindNumber(sbyte* @string)
    {
        sbyte* str = @string;

        if (@string != null)
        {
            // The terminator is tested before the scan moves on, so an empty string gives its
            // terminator.
            while (IsDigitChar((byte)*str) == 0)
            {
                if (*str == 0)
                    return str;
                str = str + 1;
            }
        }

        return str;
    }

    /// <summary>
    /// Returns 1 when an upgrade for UpgDeviceType may be applied to a device of
    /// WelriNixDeviceType, and 0 when it may not. Groups of related types are accepted only when
    /// productCode is 0x12D; otherwise the types must match exactly.
    /// </summary>
    internal static int IsCompatibleDeviceTypes(ushort UpgDeviceType, ushort WelriNixDeviceType)
    {
        if (productCode == 0x12D)
        {
            switch (UpgDeviceType)
            {
                case 0x6:
                case 0x16:
                    if ((WelriNixDeviceType == 0x6) || (WelriNixDeviceType == 0x16))
                        return 1;
                    break;
                case 0x7:
                case 0x19:
                    if ((WelriNixDeviceType == 0x7) || (WelriNixDeviceType == 0x19))
                        return 1;
                    break;
                case 0xE:
                case 0x11:
                case 0x18:
                case 0x1D:
                    if ((WelriNixDeviceType == 0xE) || (WelriNixDeviceType == 0x11) ||
                        (WelriNixDeviceType == 0x18) || (WelriNixDeviceType == 0x1D))
                        return 1;
                    break;
                case 0xF:
                case 0x15:
                case 0x17:
                case 0x1C:
                    if ((WelriNixDeviceType == 0xF) || (WelriNixDeviceType == 0x15) ||
                        (WelriNixDeviceType == 0x17) || (WelriNixDeviceType == 0x1C))
                        return 1;
                    break;
                case 0x1E:
                case 0x1F:
                    // This check isn't symmetric. An upgrade for 0x1E or 0x1F is accepted by types
                    // 0xE, 0x11, 0x18 and 0x1D, but an upgrade for those types is not accepted by
                    // 0x1E or 0x1F.
                    if ((WelriNixDeviceType == 0xE) || (WelriNixDeviceType == 0x11) ||
                        (WelriNixDeviceType == 0x18) || (WelriNixDeviceType == 0x1D) ||
                        (WelriNixDeviceType == 0x1E) || (WelriNixDeviceType == 0x1F))
                        return 1;
                    break;
                case 0x20:
                case 0x21:
                case 0x22:
                case 0x23:
                    if ((uint)(WelriNixDeviceType - 0x20) <= 3)
                        return 1;
                    break;
                case 0x24:
                case 0x25:
                    if ((uint)(WelriNixDeviceType - 0x20) <= 5)
                        return 1;
                    break;
                case 0x3C:
                case 0x42:
                case 0x45:
                    if ((WelriNixDeviceType == 0x3C) || (WelriNixDeviceType == 0x42) || (WelriNixDeviceType == 0x45))
                        return 1;
                    break;
                case 0x46:
                case 0x49:
                    if ((WelriNixDeviceType == 0x46) || (WelriNixDeviceType == 0x49))
                        return 1;
                    break;
            }
        }
        // Types outside every group, and any type when productCode is not 0x12D, fall through to
        // an exact match.
        return (UpgDeviceType == WelriNixDeviceType) ? 1 : 0;
    }


    /// <summary>
    /// Returns -1 when lParam1 is less than lParam2 and 1 otherwise. It never returns 0, so equal
    /// keys compare as greater.
    /// </summary>
    internal static int SortList(int lParam1, int lParam2, int lParamSort)
    {
        var lResult = -1;
        if (lParam1 >= lParam2)
        {
            lResult = -lResult;
        }
        return lResult;
    }

    /// <summary>
    /// Parses a decimal string of up to 20 characters into a 64-bit value. The high 32 bits go to
    /// uValue64[0] and the low 32 bits to uValue64[1]. It returns 1 on success and 0 when the value
    /// is too long or above 18446744073709551615. An empty string gives 0 and returns 1.
    /// </summary>
    internal static int ConvertToUINT64(sbyte* Value, uint* uValue64)
    {
        var wValueLength = (ushort)GetStringLength(Value);

        if (wValueLength > 20)
        {
            return 0;
        }
        // A 20-digit value fits only if it starts with '0', or with '1' and the other 19 digits
        // are at most 8446744073709551615. Together that is the largest unsigned 64-bit value.
        if (wValueLength == 20)
        {
            var firstDigit = *Value;
            if (firstDigit != 0x30)
            {
                if (firstDigit != 0x31)
                {
                    return 0;
                }
                ulong lowDigits = 0;
                var digitIndex = 1;
                do
                {
                    lowDigits = (ulong)(Value[digitIndex] - 0x30) + (lowDigits * 10);
                    digitIndex++;
                } while (digitIndex < 20);
                if (lowDigits > 8446744073709551615UL) return 0;
            }
        }
        ulong result = 0;
        var index = 0;
        var length = wValueLength;
        if (0 < length)
        {
            do
            {
                // The length and range checks above keep result from overflowing. For example,
                // "4294967296" gives a high word of 1 and a low word of 0.
                result = (ulong)(Value[index] - 0x30) + (result * 10);
                index++;
            } while (index < length);
        }
        uValue64[0] = (uint)(result >> 32);
        uValue64[1] = (uint)(result);
        return 1;
    }

    /// <summary>
    /// Reads the low 5 bits of header byte 8 and adds 1. For frame 0 built by UpgradeFrames this
    /// gives the total frame count, so 0x42 gives 3.
    /// </summary>
    internal static int FrameCount(sbyte* Buffer)
    {
        return (Buffer[8] & 0x1F) + 1;
    }

    /// <summary>
    /// Returns how many I/O setup items the current Modbus device type has. The count is based on
    /// ModbusDeviceType, ModbusIOFeatures and module fields of DI. Any type or feature value
    /// without a case gives 0.
    /// </summary>
    internal static int GetIOSetupCount(ushort* AssocBuffer)
    {
        int count = 0;
        // The case labels are offsets from 40, so case 8 is device type 48 and case 42 is type 82.
        switch (ModbusDeviceType - 40)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                count = 2;
                // Types 40 to 43 start at 2 and add 4 for each module of kind 2 and 8 for each of
                // kind 3 or 4. For example, modules 2 and 3 give 2 + 4 + 8 = 14.
                int MappedIO_1 = DI->IOModule1;
                switch (MappedIO_1)
                {
                    case 2:
                        count += 0x04;
                        break;
                    case 3:
                    case 4:
                        count += 0x08;
                        break;

                }
                int MappedIO_2 = DI->IOModule2;
                switch (MappedIO_2)
                {
                    case 2:
                        count += 0x04;
                        break;
                    case 3:
                    case 4:
                        count += 0x08;
                        break;
                }
                break;
            case 8:
            case 9:
                count = 1;
                int DevFW = *(ushort*)((byte*)DI + 678);
                if ((DevFW > 0) && ((DevFW <= 2) || (DevFW == 4)))
                {
                    count += 8;
                }
                int DevIO = (ushort)*(int*)((byte*)DI + 676);
                if ((DevIO > 0) && ((DevIO <= 2) || (DevIO == 4)))
                {
                    count += 8;
                }
                if (ModbusIOFeatures == 5)
                {
                    count += 8;
                }
                break;

            case 10:
                // Type 50 has one more item when an association buffer is supplied.
                count = (AssocBuffer == null) ? 8 : 9;
                break;

            case 15:
                // For type 55, feature values 1, 15 and 19 give 2, and 2, 6, 26 and 30 give 4. Any
                // other value gives 0.
                switch (ModbusIOFeatures)
                {
                    case 0:
                        count = 0;
                        break;
                    case 1:
                    case 15:
                    case 19:
                        count = 2;
                        break;
                    case 2:
                    case 6:
                    case 26:
                    case 30:
                        count = 4;
                        break;
                }
                break;

            case 17:
            case 18:
            case 42:
                count = 4;
                break;

            case 22:
                count = 11;
                break;

            case 27:
                // For type 67, feature codes 0x0422 and 0x0122 give 4 and 0x0111 gives 2. Both
                // 0xFFFF and unlisted codes give 0.
                switch (ModbusIOFeatures)
                {
                    case 0x0422:
                        count = 4;
                        break;
                    case 0x0111:
                        count = 2;
                        break;
                    case 0x0122:
                        count = 4;
                        break;
                    case 0xFFFF:
                        count = 0;
                        break;
                }
                break;
        }
        return count;
    }
}
