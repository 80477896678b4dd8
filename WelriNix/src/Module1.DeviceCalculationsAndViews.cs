/*
 * Helpers that work on shared module state: unit-code grouping, power-of-ten scale factors,
 * waveform segment and cycle sizing from the current Modbus settings, and upgrade and log-delete
 * time estimates. The rest are Win32 glue: progress bar, status bar and toolbar updates, list-view
 * sort comparers, small dialog procedures and the view commands. CalculateMaximumCycles calls
 * CalculateTotalSegments repeatedly. Both read ModbusDeviceType, ModbusNomFreq, ModbusFileNum and
 * ModbusFileAddr, which must be set before either is called. Each view command sets ViewBy or
 * ViewType first, then refreshes the menu checks and tree view and saves the INI file.
 * UpdateToolbar and UpdateMenuCheck read the same two fields.
 */
#pragma warning disable 0162

using System;
using System.Windows.Forms;
using std;
namespace WelriNix;

internal partial class Module1
{
    /// <summary>
    /// Maps both codes through the same table into groups 0 to 14 and returns 1 when they land in
    /// the same group, else 0. For example, 20 and 76 both map to group 1 and give 1, while 20 and
    /// 23 map to groups 1 and 2 and give 0. Any unlisted code falls into group 14, so two different
    /// unlisted codes, such as 5 and 6, also count as compatible.
    /// </summary>
    internal static int CompatibleUnitCode(ushort chUnits, ushort inputUnits)
    {
        ushort targetUnits;
        switch (inputUnits)
        {
            case 0:
                targetUnits = 0;
                break;
            case 20:
            case 21:
            case 22:
            case 76:
                targetUnits = 1;
                break;
            case 23:
            case 24:
            case 25:
            case 77:
                targetUnits = 2;
                break;
            case 26:
            case 27:
            case 28:
            case 78:
                targetUnits = 3;
                break;
            case 35:
                targetUnits = 4;
                break;
            case 40:
                targetUnits = 5;
                break;
            case 41:
                targetUnits = 6;
                break;
            case 42:
                targetUnits = 7;
                break;
            case 47:
                targetUnits = 8;
                break;
            case 58:
            case 82:
            case 83:
                targetUnits = 9;
                break;
            case 59:
                targetUnits = 10;
                break;
            case 62:
            case 64:
                targetUnits = 11;
                break;
            case 63:
                targetUnits = 12;
                break;
            case 79:
            case 80:
                targetUnits = 13;
                break;
            // Every code not listed above, including 1 to 19, lands here.
            default:
                targetUnits = 14;
                break;
        }
        // chUnits is overwritten with its group number, so after this switch it no longer holds
        // the caller's code. This table must stay identical to the one above, or equal codes could
        // stop matching.
        switch (chUnits)
        {
            case 0:
                chUnits = 0;
                break;
            case 20:
            case 21:
            case 22:
            case 76:
                chUnits = 1;
                break;
            case 23:
            case 24:
            case 25:
            case 77:
                chUnits = 2;
                break;
            case 26:
            case 27:
            case 28:
            case 78:
                chUnits = 3;
                break;
            case 35:
                chUnits = 4;
                break;
            case 40:
                chUnits = 5;
                break;
            case 41:
                chUnits = 6;
                break;
            case 42:
                chUnits = 7;
                break;
            case 47:
                chUnits = 8;
                break;
            case 58:
            case 82:
            case 83:
                chUnits = 9;
                break;
            case 59:
                chUnits = 10;
                break;
            case 62:
            case 64:
                chUnits = 11;
                break;
            case 63:
                chUnits = 12;
                break;
            case 79:
            case 80:
                chUnits = 13;
                break;
            default:
                chUnits = 14;
                break;
        }
        if (targetUnits == chUnits) return 1;
        return 0;
    }
    /// <summary>
    /// Returns 10 raised to PowerTen for -3 to 3. The +3 offset moves -3 to case 0, so PowerTen =
    /// -2 gives case 1 and returns 0.01. PowerTen = 0 reaches case 3, which breaks to the final
    /// return of 1, and any value outside the range also returns 1; for example, 5 gives 1.
    /// </summary>
    internal static double GetModbusScaleValue(int PowerTen)
    {
        switch (PowerTen + 3)
        {
            case 0:
                return 0.001;
            case 1:
                return 0.01;
            case 2:
                return 0.1;
            case 3:
                break;
            case 4:
                return 10L;
            case 5:
                return 100L;
            case 6:
                return 1000L;
        }
        return 1L;
    }
    /// <summary>
    /// Counts the 2976-unit blocks needed for a capture. Sampling 1 to 6 selects 512, 256, 128, 64,
    /// 32 or 16 samples per segment, and any other Sampling returns 65535 at once. The segment
    /// count is chosen by device type. Then samples × segments × channels is divided by 2976,
    /// rounding up.
    /// </summary>
    internal static ushort CalculateTotalSegments(int WFCtype, ushort Duration, ushort Sampling, ushort Channels)
    {
        ushort numSamples;
        ushort numSegments = 0;
        switch (Sampling - 1)
        {
            case 0:
                numSamples = 512;
                break;
            case 1:
                numSamples = 256;
                break;
            case 2:
                numSamples = 128;
                break;
            case 3:
                numSamples = 64;
                break;
            case 4:
                numSamples = 32;
                break;
            case 5:
                numSamples = 16;
                break;
            default:
                return 65535;
        }
        // Device types 48 and 49: WFCtype 23 derives the count from the channel count, 24 uses
        // Duration as it is, and 25 uses nominal frequency × Duration. Any other WFCtype leaves
        // numSegments at 0, so the result is 0.
        if (ModbusDeviceType >= 48 && ModbusDeviceType <= 49)
        {
            switch (WFCtype)
            {
                case 23:
                    // Integer division runs left to right. With 3 channels and 128 samples, 2976 /
                    // 3 = 992, × 3 = 2976, and / 128 = 23. Zero channels gives 0 segments instead
                    // of dividing by zero.
                    if (Channels != 0 && numSamples != 0)
                        numSegments = (ushort)(2976u / Channels * 3u / numSamples);
                    else
                        numSegments = 0;
                    break;
                default:
                    if (WFCtype == 24)
                    {
                        numSegments = Duration;
                    }
                    else if (WFCtype == 25)
                    {
                        numSegments = (ushort)((uint)ModbusNomFreq * Duration);
                    }
                    break;
            }
        }
        else if (ModbusDeviceType == 55)
        {
            // Device type 55 produces segments only for file 15 or 16. There it uses Duration × 4
            // segments and replaces the caller's sampling and channel values with 16 samples and 6
            // channels. Other files keep 0 segments and return 0.
            if (ModbusFileNum == 15 || ModbusFileNum == 16)
            {
                numSegments = (ushort)(Duration << 2);
                numSamples = 16;
                Channels = 6;
            }
        }
        else
        {
            // For every other device type, nominal frequency × Duration is truncated to 16 bits.
            numSegments = (ushort)((uint)ModbusNomFreq * Duration);
        }
        // Example: 128 samples × 60 segments × 3 channels = 23040. That is 7 full blocks of 2976
        // with 2208 left over, so the next step gives 8.
        uint totalSegments = (uint)numSamples * numSegments * Channels;

        // A partial block counts as a whole one. An exact multiple of 2976 is not bumped.
        if (totalSegments % 2976 != 0)
        {
            totalSegments = totalSegments / 2976 + 1;
        }
        else
        {
            totalSegments /= 2976;
        }
        // Totals above 65535 lose their high bits in this cast.
        return (ushort)totalSegments;
    }
    /// <summary>
    /// The packet budget is ModbusFileAddr shifted right by 5, divided by Captures; zero captures
    /// gives a budget of 0. The result is the first Duration whose segment count reaches the
    /// budget, not the last one below it. For example, ModbusFileAddr 3200 gives 100, and with 2
    /// captures the budget is 50. If Duration 0 already meets the budget, the result is 0. That
    /// includes an invalid Sampling, whose 65535 exceeds any budget.
    /// </summary>
    internal static ushort CalculateMaximumCycles(int WFCtype, ushort Captures, ushort Sampling, ushort Channels)
    {
        ushort maxCycles;
        uint numPackets;
        if (Captures != 0)
            numPackets = ((uint)ModbusFileAddr >> 5) / Captures;
        else
            numPackets = 0;
        maxCycles = 0;
        // Duration is raised one cycle at a time until the segment count reaches the packet
        // budget. If the count stays below numPackets, for example when it returns 0, the loop
        // stops at the largest ushort, 65535.
        if (CalculateTotalSegments(WFCtype, 0, Sampling, Channels) < numPackets)
        {
            do
            {
                maxCycles++;
            } while (maxCycles < ushort.MaxValue && CalculateTotalSegments(WFCtype, maxCycles, Sampling, Channels) < numPackets);
        }
        return maxCycles;
    }
    /// <summary>
    /// Acts only on message 272, where it checks the controls and centres the dialog. It returns 0
    /// for every message.
    /// </summary>
    internal static unsafe int DDD_Setup_Proc1(HWND__* hDlg, uint uMessage, uint wParam, int lParam)
    {
        if (uMessage == 272L)
        {
            CheckControls(hDlg);
            CenterDialog(hDlg);
        }
        return 0;
    }
    /// <summary>
    /// Handles no message and returns 0 for all of them; Proc3 below behaves the same way.
    /// </summary>
    internal static unsafe int DDD_Setup_Proc2(HWND__* hDlg, uint uMessage, uint wParam, int lParam)
    {
        return 0;
    }
    internal static unsafe int DDD_Setup_Proc3(HWND__* hDlg, uint uMessage, uint wParam, int lParam)
    {
        return 0;
    }
    /// <summary>
    /// Writes exactly three bytes into String, taken from the same offsets in Buffer, and appends
    /// no terminator. Codes 58 and 59 become 32, 63 becomes 43 and 64 becomes 45. Other codes from
    /// 48 to 90 are copied as they are, and anything else becomes 32. For example, bytes 49, 63,
    /// 100 produce 49, 43, 32.
    /// </summary>
    internal static unsafe void GetDisplayID(sbyte* String, sbyte* Buffer)
    {
        sbyte* i = String;
        uint j = 3;
        sbyte ch;
        do
        {
            // The output pointer's offset from String indexes Buffer, so the input and output
            // positions advance together.
            ch = Buffer[i - String];
            switch (ch - 58)
            {
                case 0:
                case 1:
                    *i = 32;
                    break;
                case 5:
                    *i = 43;
                    break;
                case 6:
                    *i = 45;
                    break;
                default:
                    if (ch >= 48 && ch <= 90)
                        *i = ch;
                    else
                        *i = 32;
                    break;
            }
            i++;
            j = j - 1;
        } while (j > 0);
        return;
    }
    /// <summary>
    /// Reads the first pointer-sized field of the holder as the raw ModuleInfo pointer. Ownership
    /// does not change.
    /// </summary>
    internal static unsafe ModuleInfo* GetModuleInfo(std.unique_ptr<ModuleInfo>* holder)
    {
        return *(ModuleInfo**)holder;
    }
    /// <summary>
    /// Deletes the held object with size 25836 when the pointer is non-null. The holder still
    /// contains the old pointer afterwards.
    /// </summary>
    internal static unsafe void FreeModuleInfo(std.unique_ptr<ModuleInfo>* holder)
    {
        ModuleInfo* _Ptr = *(ModuleInfo**)holder;
        if (_Ptr != null)
            delete((nint)_Ptr, 25836u);
        return;
    }
    /// <summary>
    /// Overwrites the stored pointer without deleting the one it held before, then returns the same
    /// holder.
    /// </summary>
    internal static unsafe std.unique_ptr<ModuleInfo>* SetModuleInfo(std.unique_ptr<ModuleInfo>* holder, ModuleInfo* _Ptr)
    {
        *(ModuleInfo**)holder = _Ptr;
        return holder;
    }
    /// <summary>
    /// Timer callback that restores the default status text and kills timer 701 on hwndMain. Its
    /// own hwnd argument is ignored.
    /// </summary>
    internal static unsafe int MsgTimer(HWND__* hwnd, uint uMessage, uint wparam, int lparam)
    {
        UpdateStatusBar(DefaultStatusMessage(), 0, 256);
        KillTimer(hwndMain, 701u);
        return 0;
    }
    internal static unsafe void ResetStatusBar()
    {
        UpdateStatusBar(DefaultStatusMessage(), 0, 256);
    }
    /// <summary>
    /// Reads the current position with message 1032 and the upper bound with 1031. If the bar is
    /// already at the bound, it is reset to 0 and newPos is not applied. Otherwise the position is
    /// set to newPos + 1 and then to newPos, so the bar finishes on newPos. The longer 500 ms pause
    /// applies only when newPos reaches the bound.
    /// </summary>
    internal static unsafe void UpdateProgressBarPos(HWND__* hProgressBar, ushort newPos)
    {
        uint curPos = (uint)SendMessageA(hProgressBar, 1032u, 0u, 0);
        uint maxPos = (uint)SendMessageA(hProgressBar, 1031u, 0u, 0);

        if (curPos == maxPos)
        {
            SendMessageA(hProgressBar, 1026u, 0u, 0);
        }
        else if (newPos >= maxPos)
        {
            // The range message carries the upper bound in the high 16 bits. It is raised to
            // maxPos + 1 around the two position messages and set back to maxPos after them.
            SendMessageA(hProgressBar, 1025u, 0u, (ushort)(maxPos + 1) << 16);
            SendMessageA(hProgressBar, 1026u, (uint)(newPos + 1), 0);
            SendMessageA(hProgressBar, 1026u, (uint)newPos, 0);
            SendMessageA(hProgressBar, 1025u, 0u, (ushort)maxPos << 16);
            Pause(500u);
        }
        else
        {
            SendMessageA(hProgressBar, 1026u, (uint)(newPos + 1), 0);
            SendMessageA(hProgressBar, 1026u, (uint)newPos, 0);
            Pause(5u);
        }
        RefreshWindow(hProgressBar);
    }
    /// <summary>
    /// Steps the bar by one from its current position and wraps to 0 when it is already at the
    /// bound. For example, at 9 of 10 the new position 10 reaches the bound, so it takes the
    /// widened-range path: it sends 11, then 10, and pauses 500 ms.
    /// </summary>
    internal static unsafe void UpdateProgressBar(HWND__* hProgressBar)
    {
        uint curPos = (uint)SendMessageA(hProgressBar, 1032u, 0u, 0);
        uint maxPos = (uint)SendMessageA(hProgressBar, 1031u, 0u, 0);

        if (curPos == maxPos)
        {
            SendMessageA(hProgressBar, 1026u, 0u, 0);
        }
        else
        {
            uint newPos = curPos + 1;
            if (newPos >= maxPos)
            {
                SendMessageA(hProgressBar, 1025u, 0u, (ushort)(maxPos + 1) << 16);
                SendMessageA(hProgressBar, 1026u, curPos + 2, 0);
                SendMessageA(hProgressBar, 1026u, newPos, 0);
                SendMessageA(hProgressBar, 1025u, 0u, (ushort)maxPos << 16);
                Pause(500u);
            }
            else
            {
                SendMessageA(hProgressBar, 1026u, curPos + 2, 0);
                SendMessageA(hProgressBar, 1026u, newPos, 0);
            }
        }
        RefreshWindow(hProgressBar);
        // Once the bar has been redrawn, message 1034 is posted to workerDlg when one exists.
        // PostMessageA does not wait for it to be handled.
        if (workerDlg != null)
        {
            PostMessageA(workerDlg, 1034u, 0u, 0);
        }
        return;
    }
    /// <summary>
    /// A NaN input fails the comparison and comes back unchanged.
    /// </summary>
    internal static double double_abs(double dValue)
    {
        if (dValue < 0.0)
            return -dValue;
        return dValue;
    }
    /// <summary>
    /// Converts a log number into a handle for base addresses 3968 and 3988. Base 4096 and every
    /// other base are returned unchanged. With base 3968, log 5 gives 3972, log 21 gives 4002 and
    /// log 51 gives 4039. With base 3988, log 14 gives 4001 and log 15 gives 4032. Large log
    /// numbers wrap in the ushort cast.
    /// </summary>
    internal static ushort GetIONLogHandle(ushort BaseAddr, ushort LogNumber)
    {
        ushort result = BaseAddr;

        switch (BaseAddr)
        {
            case 3968:
                if (LogNumber <= 50)
                {
                    if (LogNumber > 20)
                        result = (ushort)(LogNumber + 3981);
                    else
                        result = (ushort)(LogNumber + 3967);
                }
                else
                {
                    result = (ushort)(LogNumber + 3988);
                }
                break;
            case 3988:
                if (LogNumber <= 14)
                    result = (ushort)(LogNumber + 3987);
                else
                    result = (ushort)(LogNumber + 4017);
                break;
            case 4096:
                result = 4096;
                break;
        }

        return result;
    }
    /// <summary>
    /// Removes column 0 with message 4124 until GetNumColumns reports none left. It returns 1
    /// whatever happens.
    /// </summary>
    internal static unsafe int DeleteAllListColumns(HWND__* hList)
    {
        if (GetNumColumns(hList) != 0)
        {
            do
            {
                SendMessageA(hList, 4124u, 0u, 0);
            } while (GetNumColumns(hList) != 0);
        }
        return 1;
    }
    /// <summary>
    /// Rewrites String in place, re-reading its length on every pass. Byte 9 becomes 44 when ForCSV
    /// is 0. With ForCSV set, byte 9 becomes 44 for CSVSeparator 0 and 59 for 1, and any other
    /// separator value leaves it alone. Byte 46 becomes 44 only when ForCSV is set and CSVSeparator
    /// is 1.
    /// </summary>
    internal static unsafe void TabsToCommas(sbyte* String, int ForCSV)
    {
        ushort i = 0;
        if (GetStringLength(String) > 0)
        {
            do
            {
                sbyte* currentChar = String + i;
                switch (*currentChar)
                {
                    case 9:
                        if (ForCSV != 0)
                        {
                            switch (CSVSeparator)
                            {
                                case 0:
                                    *currentChar = 44;
                                    break;
                                case 1:
                                    *currentChar = 59;
                                    break;
                            }
                        }
                        else
                        {
                            *currentChar = 44;
                        }
                        break;
                    case 46:
                        if (ForCSV != 0 && CSVSeparator == 1)
                            *currentChar = 44;
                        break;
                }
                i++;
            } while (i < GetStringLength(String));
        }
    }
    /// <summary>
    /// Above 1024, only message 1025 acts: it activates the dialog, brings it to the top and ends
    /// it with 0, then returns 0. Messages 1024 and 273 destroy the window and return 1. Message
    /// 272 checks and centres the controls, uses lParam as the window title, focuses control 2 and
    /// returns 1. Every other message returns 0.
    /// </summary>
    internal static unsafe int HHFAbortDlg(HWND__* hDlg, uint msg, uint wParam, int lParam)
    {
        if (msg > 1024L)
        {
            if (msg == 1025L)
            {
                SetActiveWindow(hDlg);
                BringWindowToTop(hDlg);
                EndDialog(hDlg, 0);
            }
        }
        else switch (msg)
            {
                case 1024:
                    DestroyWindow(hDlg);
                    return 1;
                case 272:
                    CheckControls(hDlg);
                    CenterDialog(hDlg);
                    SetWindowTextA(hDlg, lParam);
                    SetFocus(GetDlgItem(hDlg, 2));
                    return 1;
                case 273:
                    DestroyWindow(hDlg);
                    return 1;
            }
        return 0;
    }
    /// <summary>
    /// Deletes the held buffer with size 24864 when it is non-null. The holder is not cleared.
    /// </summary>
    internal static unsafe void FreeTextBuffer(std.unique_ptr<sbyte>* holder)
    {
        sbyte* _Ptr = *(sbyte**)holder;
        if (_Ptr != null)
            delete((nint)_Ptr, 24864u);
        return;
    }
    /// <summary>
    /// Queries the button's current state with message 1042. If bit 2 is set there, it is kept by
    /// ORing it into the new flags. The flags are then applied with message 1041 after truncation
    /// to 16 bits.
    /// </summary>
    internal static unsafe void UpdateButton(uint iID, uint iFlags)
    {
        if ((SendMessageA(hWndToolbar, 1042u, iID, 0) & 2) != 0)
            iFlags = iFlags | 2;
        SendMessageA(hWndToolbar, 1041u, iID, (ushort)iFlags);
        return;
    }
    /// <summary>
    /// Each menu-backed button gets flag 4 when bit 1 of its menu state is clear, and 0x10 when it
    /// is set. Within each view group, exactly one button gets 5 (flag 4 plus bit 1), chosen by
    /// ViewBy or ViewType, and the others get 4. Values outside 0 to 2 for ViewBy, or 0 to 1 for
    /// ViewType, leave that group untouched.
    /// </summary>
    internal static unsafe void UpdateToolbar()
    {
        HMENU__* menu = GetMenu(hwndMain);
        UpdateButton(40008u, (GetMenuState(menu, 40008u, 0u) & 1u) == 0u ? 4u : 0x10u);
        UpdateButton(40103u, (GetMenuState(menu, 40103u, 0u) & 1u) == 0u ? 4u : 0x10u);
        UpdateButton(40108u, (GetMenuState(menu, 40108u, 0u) & 1u) == 0u ? 4u : 0x10u);

        switch (ViewBy)
        {
            case 0:
                UpdateButton(40203u, 5u);
                UpdateButton(40204u, 4u);
                UpdateButton(40205u, 4u);
                break;
            case 1:
                UpdateButton(40204u, 5u);
                UpdateButton(40203u, 4u);
                UpdateButton(40205u, 4u);
                break;
            case 2:
                UpdateButton(40205u, 5u);
                UpdateButton(40203u, 4u);
                UpdateButton(40204u, 4u);
                break;
        }
        switch (ViewType)
        {
            case 0:
                UpdateButton(40206u, 5u);
                UpdateButton(40207u, 4u);
                break;
            case 1:
                UpdateButton(40207u, 5u);
                UpdateButton(40206u, 4u);
                break;
        }
        // Button 40301 gets flag 4 only when SecurityLevel is at least 4, no edit window is open
        // and OperationMode is 0.
        UpdateButton(40301u, SecurityLevel >= 4 && GetEditWindow(0) == null && OperationMode == 0 ? 4u : 0x10u);
        UpdateButton(40302u, (GetMenuState(menu, 40302u, 0u) & 1u) == 0u ? 4u : 0x10u);
        UpdateButton(40401u, (GetMenuState(menu, 40401u, 0u) & 1u) == 0u ? 4u : 0x10u);
        UpdateButton(40402u, (GetMenuState(menu, 40402u, 0u) & 1u) == 0u ? 4u : 0x10u);
        UpdateButton(40403u, 4u);
        UpdateButton(40404u, 4u);
        return;
    }
    internal static unsafe int CmdToolsTestSsh(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        // Asks for the server and the account, connects, shows the connected folder or the error, then disconnects.
        using (var dialog = new Form { Text = "Test SSH", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ClientSize = new System.Drawing.Size(300, 150) })
        {
            // Creates one label and one text box per name, stacked 26 pixels apart. Only the
            // fourth box, index 3, masks its input.
            var labels = new[] { "Host", "Port", "User", "Password" };
            var fields = new TextBox[labels.Length];
            for (var i = 0; i < labels.Length; i++)
            {
                dialog.Controls.Add(new Label { Text = labels[i], Location = new System.Drawing.Point(10, 13 + i * 26), Width = 70 });
                dialog.Controls.Add(fields[i] = new TextBox { Name = labels[i], Location = new System.Drawing.Point(85, 10 + i * 26), Width = 200, UseSystemPasswordChar = i == 3 });
            }
            fields[1].Text = "22";
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(130, 115) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(210, 115) };
            dialog.Controls.AddRange(new Control[] { ok, cancel });
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            // Cancelling or closing the dialog returns before any connection is attempted.
            if (dialog.ShowDialog(FromHandle<Form>(hwndMain)) != DialogResult.OK)
                return 0;
            // Port text that is not an integer falls back to 22.
            var session = SshAgency.ConnectSftp(fields[0].Text, int.TryParse(fields[1].Text, out var port) ? port : 22, fields[2].Text, fields[3].Text);
            // The success text is built before DisconnectSftp is called. On failure,
            // LastErrorMessage is shown instead. The method returns 0 on both paths.
            var result = session != null ? "Connected to " + session + ", folder " + SshAgency.CurrentSftpDirectory : SshAgency.LastErrorMessage;
            if (session != null)
                SshAgency.DisconnectSftp(session);
            MessageBox.Show(FromHandle<Form>(hwndMain), result, "Test SSH");
        }
        return 0;
    }
    /// <summary>
    /// Estimates the upgrade time. A null device leaves every term at 0, so the result is 3, or 5
    /// with SaveRestore. baudRateScalar is numerator divided by divisor, or 15 when the divisor is
    /// 0; only the amount above 15 adds time. For example, at CommBaud 19200 the base is 1024 and a
    /// 128000-byte file gives transferpass 125, so without SaveRestore the result is 125 / 60 + 3 =
    /// 5.
    /// </summary>
    internal static unsafe uint GetDeviceUpgradeTime(DeviceStruct* DevicePtr, uint FileSize, int SaveRestore)
    {
        uint bufferxfertime = 0;
        uint transferpass = 0;
        uint totalPackets = 0;
        uint restorePackets = 0;
        int flashloaderused = 0;

        if (DevicePtr != null)
        {
            uint baudRateScalar;
            if (DevicePtr->BaudRateDivisor != 0)
                baudRateScalar = DevicePtr->BaudRateNumerator / DevicePtr->BaudRateDivisor;
            else
                baudRateScalar = 15;
            ushort modbusGroup = DevicePtr->ModbusGroup;
            SiteStruct* siteInfo = DevicePtr->pSite;
            ushort modbusSlaveID = siteInfo->ModbusSlaveID;
            uint commBaud = siteInfo->CommBaud;
            uint @base;
            switch (commBaud)
            {
                case 300:
                    @base = 48;
                    break;
                case 1200:
                    @base = 160;
                    break;
                case 2400:
                    @base = 256;
                    break;
                case 4800:
                    @base = 384;
                    break;
                case 19200:
                    @base = 1024;
                    break;
                case 38400:
                    @base = 1792;
                    break;
                case 57600:
                    @base = 2304;
                    break;
                case 115200:
                    @base = 3072;
                    break;
                default:
                    @base = 640;
                    break;
            }
            // Listed device codes keep the baud-derived base unless the slave ID is 65535, which
            // replaces it with a fixed base. Every group except the first two also sets
            // flashloaderused, and so does the default case.
            switch (DevicePtr->DeviceCode)
            {
                case 6:
                case 15:
                case 21:
                case 22:
                case 23:
                case 28:
                    break;
                case 7:
                case 25:
                    if (modbusSlaveID == 65535)
                        @base = 15000;
                    break;
                case 14:
                case 16:
                case 17:
                case 18:
                case 24:
                case 26:
                case 29:
                case 30:
                case 31:
                case 32:
                case 33:
                case 34:
                case 35:
                case 36:
                case 37:
                case 38:
                case 39:
                case 53:
                    if (modbusSlaveID == 65535)
                        @base = 30000;
                    flashloaderused = 1;
                    break;
                case 60:
                case 66:
                case 69:
                case 70:
                case 73:
                    if (modbusSlaveID == 65535)
                        @base = 60000;
                    flashloaderused = 1;
                    break;
                default:
                    if (modbusSlaveID == 65535)
                        @base = 20000;
                    flashloaderused = 1;
                    break;
            }
            // Example with ModbusGroup 10 and base 1024: totalSize is 15360 and bufferxfertime is
            // 15. totalPackets is 20 + 15 = 35 and restorePackets is 1 + 15 = 16. Without the
            // flash loader, totalPackets then becomes 52.
            uint totalSize = modbusGroup * 1536u;
            if (@base != 0)
            {
                bufferxfertime = totalSize / @base;
                totalPackets = (uint)(modbusGroup * 20 / 10) + bufferxfertime;
                if (baudRateScalar > 15)
                    totalPackets += totalSize / 250 * (baudRateScalar - 15) / 1000;
                if (FileTypeIndex == 1)
                    totalPackets = totalPackets * 3 >> 1;
                transferpass = FileSize / @base;
                if (baudRateScalar > 15)
                    transferpass += (baudRateScalar - 15) * (FileSize >> 12) / 1000;
                restorePackets = (uint)(modbusGroup / 10) + bufferxfertime;
                if (flashloaderused != 0)
                {
                    if (baudRateScalar > 15)
                        restorePackets += (baudRateScalar - 15) * (totalSize >> 12) / 1000;
                }
                else
                {
                    totalPackets = totalPackets * 3 >> 1;
                    if (baudRateScalar > 15)
                        restorePackets += totalSize / 250 * (baudRateScalar - 15) / 1000;
                }
            }
        }
        // Each term is divided by 60 separately, so each one loses its own remainder. With
        // transferpass 125, restorePackets 16 and totalPackets 52, SaveRestore gives 2 + 3 + 0 + 0
        // + 2 = 7.
        uint result;
        if (SaveRestore != 0)
            result = (transferpass / 60) + 3 + (restorePackets / 60) + (totalPackets / 60) + 2;
        else
            result = (transferpass / 60) + 3;
        return result;
    }
    /// <summary>
    /// Compares the low 16 bits as unsigned values. It returns -1 when the first is smaller and 1
    /// otherwise, so equal keys give 1, never 0. lParamSort is ignored.
    /// </summary>
    internal static int SortByModuleAddr(int lParam1, int lParam2, int lParamSort)
    {
        int result = -1;
        if ((ushort)lParam1 >= (ushort)lParam2)
            result = -result;
        return result;
    }
    /// <summary>
    /// Sends message 384 with the string to control 1184 and drops the return value.
    /// </summary>
    internal static unsafe void AddToDiagList(HWND__* hDlg, sbyte* String)
    {
        SendDlgItemMessageA(hDlg, 1184, 384u, 0u, String);
    }
    /// <summary>
    /// Adds the string to control 1243, then sends message 407 with the index that came back. The
    /// dialog is redrawn at once only while it is visible.
    /// </summary>
    internal static unsafe void AddToScriptList(HWND__* hDlg, sbyte* String)
    {
        int iIndex = SendDlgItemMessageA(hDlg, 1243, 384u, 0u, String);
        SendDlgItemMessageA(hDlg, 1243, 407u, (uint)iIndex, 0);
        if (IsWindowVisible(hDlg) != 0)
            UpdateWindow(hDlg);
        return;
    }
    /// <summary>
    /// Reads items 4500 to 4505 into slices starting 256 bytes apart, then reads item 4500 again
    /// into a seventh slice at offset 1536. The returned counts are summed and truncated to 16
    /// bits.
    /// </summary>
    internal static unsafe ushort Read_ANSI_Table(sbyte* Buffer, ushort ANSI_Table)
    {
        ushort ReadTotal = 0;
        int i = 0;
        int ItemNum = 4500;
        uint j = 6;
        do
        {
            ReadTotal = (ushort)(ReadPacket((ushort)ItemNum, 0, 0, Buffer + i, 0u) + ReadTotal);
            // After item 4505 is read, byte 9 of its slice is overwritten with the low byte of
            // ANSI_Table.
            if (ItemNum == 4505)
                *(Buffer + i + 9) = (sbyte)ANSI_Table;
            i = i + 256;
            ItemNum = ItemNum + 1;
            j = j - 1;
        } while (j > 0);
        return (ushort)(ReadPacket(4500, 0, 0, Buffer + i, 0u) + ReadTotal);
    }
    /// <summary>
    /// Scans item params in list order and stops at the first param larger than Addr. It therefore
    /// finds a match only when the list is in ascending order, which is the order SortByModuleAddr
    /// produces. Returns 1 for a match and 0 otherwise, including for an empty list.
    /// </summary>
    internal static unsafe int FindMatchingModuleAddr(ushort Addr, HWND__* hList)
    {
        int i;
        ushort Param;
        int iCount = SendMessageA(hList, LVM_GETITEMCOUNT, 0u, 0);
        i = 0;
        if (0 < iCount)
        {
            do
            {
                Param = (ushort)ListView_GetItemParam(hList, i);
                if (Param == Addr)
                    return 1;
                if (Param > Addr)
                    return 0;
                i = i + 1;
            } while (i < iCount);

        }
        return 0;
    }
    /// <summary>
    /// Waits in 100 ms steps until StopTerminal is signalled, when WaitForSingleObject returns 0.
    /// It then resets terminalThread and ends the calling thread, so nothing after _endthread runs.
    /// hDlg is not used.
    /// </summary>
    internal static unsafe void MonitorPort(HWND__* hDlg)
    {
        while (WaitForSingleObject(StopTerminal, 100u) != 0)
        {
        }
        terminalThread = ResetThread(terminalThread);
        _endthread();
    }
    internal static unsafe void FreeLargeBuffer(std.unique_ptr<sbyte>* holder)
    {
        sbyte* _Ptr = *(sbyte**)holder;
        if (_Ptr != null)
            delete((nint)_Ptr, 65556u);
        return;
    }
    /// <summary>
    /// ViewBy 0 sets both bits (3), 1 sets bit 0 and 2 sets bit 1. Any other value gives 0.
    /// </summary>
    internal static int GetViewMask(int viewBy)
    {
        switch (viewBy)
        {
            case 0:
                return 3;
            case 1:
                return 1;
            case 2:
                return 2;
        }
        return 0;
    }
    /// <summary>
    /// Each view command sets its field before UpdateMenuCheck and UpdateTreeView run, because both
    /// read it. The choice is then saved with WriteINIFile(1).
    /// </summary>
    internal static unsafe int CmdViewBoth(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        ViewBy = 0;
        UpdateMenuCheck(hwnd);
        UpdateTreeView(0, 0);
        WriteINIFile(1);
        return 0;
    }
    internal static unsafe int CmdViewSites(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        // UpdateTreeView gets 1 only when switching straight from the groups view to the sites
        // view. CmdViewGroups passes 1 for the reverse switch.
        bool OldViewByGroups = (ViewBy == 2);
        ViewBy = 1;
        UpdateMenuCheck(hwnd);
        UpdateTreeView(OldViewByGroups ? 1 : 0, 0);
        WriteINIFile(1);
        return 0;
    }
    internal static unsafe int CmdViewGroups(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        bool OldViewBySite = (ViewBy == 1);
        ViewBy = 2;
        UpdateMenuCheck(hwnd);
        UpdateTreeView(OldViewBySite ? 1 : 0, 0);
        WriteINIFile(1);
        return 0;
    }
    internal static unsafe int CmdViewSetup(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        ViewType = 0;
        // All windows are closed before the menu and tree are refreshed for the setup view.
        // CmdViewData does not close them.
        CmdWindowCloseAll(hwnd, wCommand, wNotify, hwndCtrl);
        UpdateMenuCheck(hwnd);
        UpdateTreeView(0, 0);
        WriteINIFile(1);
        return 0;
    }
    internal static unsafe int CmdViewData(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        ViewType = 1;
        UpdateMenuCheck(hwnd);
        UpdateTreeView(0, 0);
        WriteINIFile(1);
        return 0;
    }
    /// <summary>
    /// Messages 512 and 514 drive the drag image only while g_fDragging is nonzero, and message
    /// 1024 refreshes the list view. Message 78 goes to ProcessNotify, and a nonzero result returns
    /// 1. Every other path returns 0.
    /// </summary>
    internal static unsafe int NetworkViewer(HWND__* hDlg, uint uMessage, uint wParam, int lParam)
    {
        ushort y;
        uint x;

        if (uMessage > 512)
        {
            if (uMessage == 514)
            {
                if (g_fDragging != 0)
                    DroppingImage(hDlg);
            }
            else if (uMessage == 1024)
            {
                UpdateListView();
            }
        }
        else
        {
            switch (uMessage)
            {
                case 512:
                    if (g_fDragging != 0)
                        DraggingImage(hDlg);
                    break;
                case 5:
                    y = (ushort)(lParam >> 16);
                    // The low word holds the width and the high word the height. Half the width
                    // goes to each control: with a width of 801, x is 400, the tree spans 0 to 400
                    // and the list starts at 400 with width 400.
                    x = (uint)(ushort)lParam >> 1;
                    MoveWindow(hwndTreeCtrl, 0, 0, (int)x, y, 1);
                    MoveWindow(hwndListCtrl, (int)x, 0, (int)x, y, 1);
                    break;
                case 78:
                    if (ProcessNotify(hDlg, 78u, wParam, lParam) != 0)
                        return 1;
                    break;
            }
        }

        return 0;
    }
    /// <summary>
    /// Looks for the submenu whose first item ID is 40203; if several match, the last one wins. In
    /// that submenu, the radio range 0 to 2 is checked at ViewBy and the range 4 to 5 at ViewType +
    /// 4. Without a match, nothing changes.
    /// </summary>
    internal static unsafe void UpdateMenuCheck(HWND__* hwnd)
    {
        int i;
        int iMenu = -1;
        int iMenuCount = GetMenuItemCount(GetMenu(hwnd));
        i = 0;
        if (0 < iMenuCount)
        {
            do
            {
                if (GetMenuItemID(GetSubMenu(GetMenu(hwnd), i), 0) == 40203u)
                    iMenu = i;
                i++;
            } while (i < iMenuCount);

            if (iMenu >= 0)
            {
                HMENU__* hMenu = GetSubMenu(GetMenu(hwnd), iMenu);
                CheckMenuRadioItem(hMenu, 0u, 2u, (uint)ViewBy, 1024u);
                CheckMenuRadioItem(hMenu, 4u, 5u, (uint)(ViewType + 4), 1024u);
            }
        }
        return;
    }
    /// <summary>
    /// Returns 1 when bAbort is set. Otherwise it returns 0 only in script mode or while the abort
    /// dialog exists. With no flag, no script mode and no abort dialog, it also returns 1.
    /// </summary>
    internal static unsafe int UserAborted()
    {
        if (bAbort == 0)
        {
            if (ScriptMode != 0 || hDlgAbort != null)
                return 0;
        }
        return 1;
    }
    /// <summary>
    /// Tests whether Value lies inside the inclusive band Nominal × (1 ± PlusMinus). For Nominal 60
    /// and PlusMinus 0.05 the band is 57 to 63, so 62.9 gives 1 and 63.5 gives 0.
    /// </summary>
    internal static int IsAboutTheSame(uint Nominal, double Value, double PlusMinus)
    {
        double d = Nominal;
        if (Value >= (1L - PlusMinus) * d && Value <= (PlusMinus + 1L) * d)
            return 1;
        return 0;
    }
    /// <summary>
    /// Compares the low 16 bits as signed values, so a low word of 0xFFFF counts as -1 and sorts
    /// before 0. It returns -1 or 1, never 0.
    /// </summary>
    internal static int SortSlaveMap(int lParam1, int lParam2, int lParamSort)
    {
        int result = -1;
        if ((short)lParam1 >= (short)lParam2)
            result = -result;
        return result;
    }
    /// <summary>
    /// Same as SortSlaveMap, but it compares the signed high 16 bits.
    /// </summary>
    internal static int SortDNPMap(int lParam1, int lParam2, int lParamSort)
    {
        int result = -1;
        if ((short)((uint)lParam1 >> 16) >= (short)((uint)lParam2 >> 16))
            result = -result;
        return result;
    }
    /// <summary>
    /// Counts how many times rollover can be divided by 10 before it drops to 9 or less. 9999 gives
    /// 3 and 10000 gives 4, while 0 to 9 and negative values give 0.
    /// </summary>
    internal static int NumberofDials(int rollover)
    {
        int i = 0;
        if (rollover != 0 && rollover > 9)
        {
            do
            {
                i = i + 1;
                rollover = rollover / 10;
            } while (rollover > 9);

        }
        return i;
    }
    /// <summary>
    /// Orders values in descending order. It returns 1 when lParam1 is smaller, 0 when the two are
    /// equal (~-1 is 0) and -1 when lParam1 is larger.
    /// </summary>
    internal static int SortITCPoints(int lParam1, int lParam2, int lParamSort)
    {
        if (lParam1 >= lParam2)
        {
            var result3 = -1;
            if (lParam2 >= lParam1)
                result3 = ~result3;
            return result3;
        }
        return 1;
    }
    /// <summary>
    /// Only device types 60, 66, 69, 70 and 73 with a log present are considered. FlashInfo is
    /// masked with 65520, which clears its low 4 bits. The parsed LogSize is multiplied by a factor
    /// chosen by flash size, divided by 10240 and increased by 100. For example, LogSize 200000 at
    /// size 2048 gives 17600000 / 10240 = 1718, plus 100 = 1818. Results under 1500, and flash
    /// sizes not listed, return 0.
    /// </summary>
    internal static unsafe uint CalculateLogDeleteTime(WelriNixStruct* tempPtr, ushort DevType)
    {
        int flashsize;
        uint result = 0;
        switch (DevType - 60)
        {
            case 0:
            case 6:
            case 9:
            case 10:
            case 13:
                if (tempPtr != null && tempPtr->LogPresent != 0)
                {
                    flashsize = tempPtr->FlashInfo & 65520;
                    switch (flashsize)
                    {
                        case 2096:
                        case 2048:
                        case 2064:
                        case 2080:
                            result = atoul((nint)tempPtr->LogSize) * 88u / 10240 + 100;
                            break;
                        case 2176:
                        case 2192:
                            result = atoul((nint)tempPtr->LogSize) * 8096u / 10240 + 100;
                            break;
                        case 2944:
                            result = atoul((nint)tempPtr->LogSize) * 26u / 10240 + 100;
                            break;
                    }
                    if (result >= 1500)
                        return result;
                }
                break;
        }
        return 0;
    }
    /// <summary>
    /// Parses the string and walks half-cycle indexes i, each giving i / (2 × nominal frequency),
    /// until that time reaches the value. It returns that index and stores the index before it in
    /// low and the index itself in high. An exact hit moves high one further. At 60 Hz, 0.5 hits
    /// index 60 exactly, giving low 59, high 61 and position 60. The value 0.02 gives low 2, high 3
    /// and position 3. Values of 0 or less stop at index 1.
    /// </summary>
    internal static unsafe int GetHalfCyclePositions(sbyte* @string, int* low, int* high)
    {
        int i = 0;
        double value = atof(@string);
        double period = (uint)ModbusNomFreq * 2d;
        int position = 0;
        double halfCycleTime;
        int previous;
        do
        {
            previous = i++;
            halfCycleTime = i / period;
            if (halfCycleTime >= value)
                position = i;
        } while (halfCycleTime < value);
        if (halfCycleTime == value)
            i++;
        *low = previous;
        *high = i;
        return position;
    }
}
