/*
 * Supplies low-level helpers for the rest of Module1. They tokenize and edit zero-terminated sbyte
 * strings in place, convert between uint second counts from 1970 and SYSTEMTIME dates, look up
 * flash types, input limits and object addresses by device type, pack BCD and decode byte order,
 * and wrap Win32 list-view, tree-view, window and dialog calls. Decode_Full_Version builds on
 * Decode_ION_Version, IsWinNTorLater builds on GetWindowsVersionInfo, and RawModbusToMapAddr
 * reverses MapToRawModbusAddr for the 40000 range when no register offset is set. The tokenizers
 * keep their position in a caller-owned pointer and overwrite delimiters with zeros, so the buffer
 * must be writable and the caller keeps calling until null comes back. Module1 state touched here
 * includes FixedIONToken, ModbusRegisterOffset, NewInterface, hwndMain with MainWindowDisabled,
 * and hWndProgressbar, bAbort and hInfoDlg for the transfer dialog.
 */
using System;
namespace WelriNix;

internal partial class Module1
{
    /// <summary>
    /// Win32 message codes sent through SendMessageA by the list-view and tree-view helpers; the
    /// TVGN_ values select which neighbouring item TVM_GETNEXTITEM returns.
    /// </summary>
    private const uint LVM_GETITEMCOUNT = 0x1004;
    private const uint LVM_GETITEMSTATE = 0x102C;
    /// <summary>
    /// Selects bits 12 to 15 of an item's state, where a list view keeps the state image index; the
    /// check helpers shift right by 12 to read it.
    /// </summary>
    private const int LVIS_STATEIMAGEMASK = 0xF000;
    private const uint TVM_GETNEXTITEM = 0x110A;
    private const uint TVGN_NEXT = 1;
    private const uint TVGN_PARENT = 3;
    private const uint TVGN_CHILD = 4;

    /// <summary>
    /// Works like C strtok, except that the position is kept in the caller's *Next rather than in
    /// hidden state, so several strings can be walked at once. Leading delimiters are skipped, so
    /// runs of delimiters never yield empty tokens. The delimiter that ends a token is overwritten
    /// with zero. Example with ",": "a,,b" yields "a", then "b", then null.
    /// </summary>
    internal static unsafe sbyte* FindNextToken(sbyte** Next, sbyte* Delimiters)
    {
        sbyte current;
        sbyte* end;
        sbyte* token;
        // A null *Next or an empty remaining string ends the sequence with null. After the last
        // token, *Next is left on the terminator, so the following call takes this exit.
        token = *Next;
        if (token != null)
        {
            sbyte* scan;
            sbyte* tokenEnd = token;
            sbyte first;
            first = *token;
            if (first != 0)
            {
                do
                {
                    tokenEnd++;
                }
                while (*tokenEnd != 0);
            }

            if (tokenEnd - token != 0)
            {
                current = first;
                // Skips leading delimiters. If nothing but delimiters remains, null is returned
                // and *Next is not moved.
                if (strchr(Delimiters, (int)current) != null)
                {
                    while (true)
                    {
                        token++;
                        first = *token;
                        current = first;
                        scan = token;

                        if (first != 0)
                        {
                            do
                            {
                                scan++;
                            }
                            while (*scan != 0);
                        }

                        if (scan - token == 0)
                        {
                            return null;
                        }

                        if (strchr(Delimiters, (int)current) == null)
                        {
                            break;
                        }
                    }
                }

                end = token;

                // Scans to the first delimiter. The loop also stops at the terminating zero,
                // because strchr, like the C function, reports the terminator as found in
                // Delimiters.
                if (strchr(Delimiters, (int)current) == null)
                {
                    do
                    {
                        end++;
                        current = *end;
                    }
                    while (strchr(Delimiters, (int)current) == null);
                }

                if (end != null)
                {
                    sbyte* rest = end;
                    if (*end != 0)
                    {
                        do
                        {
                            rest++;
                        }
                        while (*rest != 0);
                    }

                    // rest - end is nonzero only when end sits on a real delimiter rather than the
                    // terminator. In that case the delimiter becomes the token's terminator and
                    // *Next resumes just past it; otherwise *Next stays on the terminator.
                    if (rest - end != 0)
                    {
                        *end = 0;
                        *Next = end + 1;
                        return token;
                    }
                }

                *Next = end;
                return token;
            }
        }

        return null;
    }

    /// <summary>
    /// Splits the same way as FindNextToken, but it neither skips leading delimiters nor checks
    /// *Next for null, so *Next must point at a string. Adjacent delimiters therefore produce empty
    /// tokens: "a,,b" with "," yields "a", "", "b", then null.
    /// </summary>
    internal static unsafe sbyte* GetNextToken(sbyte** Next, sbyte* Delimiters)
    {
        sbyte* end;
        sbyte* token = *Next;
        sbyte* scan;
        sbyte current;
        sbyte first = *token;
        current = first;
        scan = token;
        if (first != 0)
        {
            do
            {
                scan++;
            }
            while (*scan != 0);
        }

        if (scan - token != 0)
        {
            end = token;
            // When the first character is itself a delimiter, the scan is skipped and end stays on
            // it. That delimiter is then zeroed in place, which is how an empty token arises.
            if (strchr(Delimiters, (int)current) == null)
            {
                do
                {
                    end++;
                    current = *end;
                }
                while (strchr(Delimiters, (int)current) == null);
            }

            if (end != null)
            {
                sbyte* rest = end;
                if (*end != 0)
                {
                    do
                    {
                        rest++;
                    }
                    while (*rest != 0);
                }

                if (rest - end != 0)
                {
                    *end = 0;
                    *Next = end + 1;
                    return token;
                }
            }

            *Next = end;
            return token;
        }

        return null;
    }
    
    /// <summary>
    /// Looks up a default flash type code from a device type. The switch is on DevType - 6 computed
    /// as int, so types below 6 give negative cases and return the default 0, as does every type
    /// not listed. Examples: DevType 22 reaches case 16 and gives 196619; DevType 7 reaches case 1
    /// and gives 1.
    /// </summary>
    internal static uint GetDefaultFlashType(ushort DevType)
    {
        uint flashType = 0;
        switch (DevType - 6)
        {
             
            case 0:
            case 16:
                flashType = 196619;
                break;
            case 1:
            case 19:
                flashType = 1;
                break;
            case 8:
            case 18:
                flashType = 5;
                break;
            case 9:
            case 17:
                flashType = 393228;
                break;
            case 10:
                flashType = 7;
                break;
            case 11:
            case 23:
                flashType = 10;
                break;
            case 12:
                flashType = 8;
                break;
            case 15:
            case 22:
                flashType = 13;
                break;
            case 20:
                flashType = 14;
                break;
            case 24:
            case 25:
                flashType = 20;
                break;
            case 26:
            case 28:
                flashType = 21;
                break;
            case 27:
            case 29:
                flashType = 22;
                break;
            case 30:
            case 31:
                flashType = 23;
                break;
            case 32:
                flashType = 24;
                break;
            case 33:
                flashType = 28;
                break;
            case 47:
                flashType = 33;
                break;
            case 54:
                flashType = 38;
                break;
            case 60:
                flashType = 43;
                break;
            case 63:
                flashType = 45;
                break;
            case 64:
                flashType = 47;
                break;
            case 67:
                flashType = 48;
                break;
        }

        return flashType;
    }

    /// <summary>
    /// Fills a Win32 SYSTEMTIME from seconds since 1970-01-01.
    /// </summary>
    internal static unsafe void DosFromUnix(_SYSTEMTIME* st, uint value)
    {
        // Works entirely in uint seconds. The time of day comes from plain division. The date is
        // found by counting whole years up to 1972-03-01 and, from there, four-year blocks of
        // March-based years, so each leap day falls at the very end of its block and the month
        // chain below can measure every month as an offset from March 1. wMilliseconds is set to 0
        // in both branches.
        uint years, minutes;
        // Values above 4294924096 lie in the top 43200 of the uint range and are read as an offset
        // of less than 12 hours before 1970; adding 86400 wraps them into the last day of 1969.
        // Example: 4294963696, which is 3600 below 2^32, wraps to 82800 and gives 1969-12-31
        // 23:00:00.
        if (value > 4294924096)
        {
            st->wYear = 1969;
            st->wMonth = 12;
            st->wDay = 31;
            value = value + 86400;
            st->wMilliseconds = 0;
            minutes = value / 60;
            st->wSecond = (ushort)((int)value - (int)minutes * 60);
            st->wMinute = (ushort)(minutes % 60);
            st->wHour = (ushort)((value / 3600) % 24);
        }
        else
        {
            st->wMilliseconds = 0;
            minutes = value / 60;
            st->wSecond = (ushort)((int)value - (int)minutes * 60);
            st->wMinute = (ushort)(minutes % 60);
            st->wHour = (ushort)((value / 3600) % 24);

            st->wYear = 1970;
            st->wMonth = 1;
            st->wDay = 1;
            // 1970-01-01 was a Thursday and SYSTEMTIME counts Sunday as 0, hence the +4. Value 0
            // gives 4, and value 259200 (three days) gives 0, a Sunday.
            st->wDayOfWeek
              = (ushort)((((ushort)((value / 86400) % 7) + 4) % 7));

            uint period;
            ushort year;
            // 68256000 seconds is 790 days, the span from 1970-01-01 to 1972-03-01 (730 days for
            // 1970 and 1971, plus 31 for January and 29 for February 1972). Before that point the
            // year comes from 365-day division and only January, February or March is decided
            // here. A date in March or later of 1970 or 1971 is left as an offset from March 1 for
            // the chain below.
            if (value < 68256000)
            {
                years = (value / 31536000);
                ushort firstYear = (ushort)((ushort)years + 1970);
                st->wYear = firstYear;
                value = value - years * 31536000;
                // 2678400 is 31 days, the end of January, and 5097600 is 59 days. In a year
                // divisible by 4 the limit 5184000 (60 days) keeps February 29 in February.
                // Example: 2678400 itself gives 1970-02-01.
                if (value >= 2678400)
                {
                    if (value < 5097600 || (firstYear % 4) == 0 && value < 5184000)
                    {
                        st->wMonth = 2;
                        value = value - 2678400;
                    }
                    else
                    {
                        st->wMonth = 3;
                        value = value - 5097600;
                    }
                }
                else
                {
                    st->wMonth = 1;
                }
            }
            else
            {
                // From here on, value counts seconds since 1972-03-01, and wYear is the year whose
                // March begins the current four-year block.
                st->wYear = 1972;
                st->wMonth = 3;
                value = value - 68256000;
                // 126230400 seconds is 1461 days, one four-year block that includes a February 29.
                // The block starting in March 2096 gets 1460 days instead, because February 2100
                // inside it has no leap day.
                period = 126230400;
                if (value >= 126230400)
                {
                    do
                    {
                        value = value - period;
                        year = (ushort)(st->wYear + 4);
                        st->wYear = year;
                        int nextPeriod;
                        if (year != 2096)
                        {
                            nextPeriod = 126230400;
                        }
                        else
                        {
                            nextPeriod = 126144000;
                        }

                        period = (uint)nextPeriod;
                    }
                    while (value >= period);
                }

                // Within a block the 365-day year number is capped at 3. This keeps the 366th day
                // of the fourth year in that year as its last day, February 29.
                if (value >= 94608000)
                {
                    years = 3;
                }
                else if (value >= 63072000)
                {
                    years = 2;
                }
                else
                {
                    int yearCount;
                    if (value < 31536000)
                    {
                        yearCount = 0;
                    }
                    else
                    {
                        yearCount = 1;
                    }

                    years = (uint)yearCount;
                }

                st->wYear = (ushort)(st->wYear + (int)years);
                value = value - years * 31536000;
            }

            // Subtracts each month start, measured from March 1, in descending order. At 337 days
            // it is February and at 306 days January of the next calendar year, hence the year
            // increments; then come December at 275 days down to April at 31. At most one test
            // fires, because after a subtraction the remainder is shorter than the month it landed
            // in. Example: 946684800 is 790 + 10167 days; six blocks leave 1401 days in 1996,
            // three years reach 1999 with 306 days left, and the January test gives 2000-01-01.
            if (value >= 29116800)
            {
                st->wYear = (ushort)(st->wYear + 1);
                st->wMonth = 2;
                value = value - 29116800;
            }

            if (value >= 26438400)
            {
                st->wYear = (ushort)(st->wYear + 1);
                st->wMonth = 1;
                value = value - 26438400;
            }

            if (value >= 23760000)
            {
                st->wMonth = 12;
                value = value - 23760000;
            }

            if (value >= 21168000)
            {
                st->wMonth = 11;
                value = value - 21168000;
            }

            if (value >= 18489600)
            {
                st->wMonth = 10;
                value = value - 18489600;
            }

            if (value >= 15897600)
            {
                st->wMonth = 9;
                value = value - 15897600;
            }

            if (value >= 13219200)
            {
                st->wMonth = 8;
                value = value - 13219200;
            }

            if (value >= 10540800)
            {
                st->wMonth = 7;
                value = value - 10540800;
            }

            if (value >= 7948800)
            {
                st->wMonth = 6;
                value = value - 7948800;
            }

            if (value >= 5270400)
            {
                st->wMonth = 5;
                value = value - 5270400;
            }

            if (value >= 2678400)
            {
                st->wMonth = 4;
                value = value - 2678400;
            }

            // The seconds left all fall within the month, and day numbers start at 1.
            st->wDay = (ushort)((ushort)(value / 86400) + 1);
        }
    }

    /// <summary>
    /// Returns the seconds from 1970-01-01 to the first day of Month in Year, the opposite
    /// direction to DosFromUnix. (Year - 1969) / 4 counts the leap days of earlier years, so the
    /// February 29 of 1972 is counted from 1973 on; every year divisible by 4 is treated as a leap
    /// year. Example: Year 1972, Month 3 gives 730 days plus 31 and 29, which is 790 days or
    /// 68256000.
    /// </summary>
    internal static uint GetMonthStart(ushort Year, ushort Month)
    {
        uint start = ((ushort)((Year - 1969) / 4) + (Year - 1970u) * 365u) * 24 * 60 * 60;
        // Each test adds one whole month that comes before Month, working backwards from November.
        // Month 12 adds all eleven earlier months, Month 2 adds only January, and Month values
        // outside 2 to 12 give the start of the year.
        if (Month >= 2 && Month <= 12)
        {
            // November (30 days)
            if (Month >= 12)
            {
                start = start + 30 * 24 * 60 * 60;
            }

            // October (31 days)
            if (Month >= 11)
            {
                start = start + 31 * 24 * 60 * 60;
            }

            // September (30 days)
            if (Month >= 10)
            {
                start = start + 30 * 24 * 60 * 60;
            }

            // August (31 days)
            if (Month >= 9)
            {
                start = start + 31 * 24 * 60 * 60;
            }

            // July (31 days)
            if (Month >= 8)
            {
                start = start + 31 * 24 * 60 * 60;
            }

            // June (30 days)
            if (Month >= 7)
            {
                start = start + 30 * 24 * 60 * 60;
            }

            // May (31 days)
            if (Month >= 6)
            {
                start = start + 31 * 24 * 60 * 60;
            }

            // April (30 days)
            if (Month >= 5)
            {
                start = start + 30 * 24 * 60 * 60;
            }

            // March (31 days)
            if (Month >= 4)
            {
                start = start + 31 * 24 * 60 * 60;
            }

            // February (29 days in a leap year, otherwise 28)
            if (Month >= 3)
            {
                if (Year % 4 == 0)
                {
                    start = start + 29 * 24 * 60 * 60;
                }
                else
                {
                    start = start + 28 * 24 * 60 * 60;
                }
            }

            // January (31 days)
            start = start + 31 * 24 * 60 * 60;
        }

        return start;
    }

    internal static unsafe void CheckMemoryStatus(void* ptr)
    {
    }

    /// <summary>
    /// Classifies a double by whether it converts exactly. It returns 1 when the value survives
    /// conversion to int, 2 when it survives only conversion to uint, and 0 when it has a fraction
    /// or fits neither. Examples: -3.0 gives 1, 3000000000.0 gives 2, and 2.5 gives 0.
    /// </summary>
    internal static ushort IntegerType(double Value)
    {
        if ((int)Value == Value)
        {
            return 1;
        }

        if ((uint)Value == Value)
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// Splits the value from Decode_ION_Version into a major number in the high 16 bits and a build
    /// number in the low 15 bits. In wrapping uint arithmetic the formula equals major * 1000 +
    /// build % 1000; for example, major 5 with build 1234 gives (5 - 1) * 1000 + 1234 = 5234. Bit
    /// 15 of the major half is also marked as bit 31 of the result.
    /// </summary>
    internal static unsafe uint Decode_Full_Version(sbyte* FirmwareString)
    {
        uint fullVersion;
        uint build;
        uint major;
        uint version = Decode_ION_Version(FirmwareString);
        major = (ushort)(version >> 16);
        build = (ushort)version & 32767u;
        fullVersion = (major - build / 1000) * 1000 + build;
        if ((major & 32768) != 0)
        {
            fullVersion = fullVersion | 2147483648;
        }

        return fullVersion;
    }

    /// <summary>
    /// Counts items whose state image index (bits 12 to 15) is anything other than 1. In a
    /// check-box list view, image 1 is the empty box and image 2 the ticked one, and items with no
    /// state image (index 0) are counted too. Example: state 0x2000 counts, 0x1000 does not. The
    /// item count is asked for again on every pass.
    /// </summary>
    internal static unsafe int ListView_GetCheckCount(HWND__* hList)
    {
        int index;
        int count;
        count = 0;
        index = 0;
        if (0 < SendMessageA(hList, LVM_GETITEMCOUNT, 0, 0))
        {
            do
            {
                if ((int)((uint)SendMessageA(hList, LVM_GETITEMSTATE, (uint)index, LVIS_STATEIMAGEMASK) >> 12) - 1
                    != 0)
                {
                    count = count + 1;
                }

                index = index + 1;
            }
            while (index < SendMessageA(hList, LVM_GETITEMCOUNT, 0, 0));
        }

        return count;
    }

    /// <summary>
    /// Returns the first item after iStart that passes the same test as ListView_GetCheckCount, or
    /// -1 when none remains. Pass -1 to start at item 0, and pass each result back in to walk them
    /// all.
    /// </summary>
    internal static unsafe int ListView_GetNextCheckItem(HWND__* hList, int iStart)
    {
        int index;
        index = iStart + 1;
        while (index < SendMessageA(hList, LVM_GETITEMCOUNT, 0, 0))
        {
            if ((int)((uint)SendMessageA(hList, LVM_GETITEMSTATE, (uint)index, LVIS_STATEIMAGEMASK) >> 12) - 1
                != 0)
            {
                return index;
            }

            index = index + 1;
        }

        return -1;
    }

    /// <summary>
    /// When FixedIONToken is 0, the count is scaled by 1.00022526641825809 and rounded to the
    /// nearest whole number by adding 0.5 before truncating; 1000000 becomes 1000225. A nonzero
    /// FixedIONToken returns the input unchanged.
    /// </summary>
    internal static uint Fix_IONTKN_MicroSeconds(uint IONmicroseconds)
    {
        if (FixedIONToken != 0)
        {
            return IONmicroseconds;
        }
        else
        {
            return (uint)(IONmicroseconds / 1000000.0 * 1000225.26641825809 + 0.5);
        }
    }

    /// <summary>
    /// Counts only the direct children of hti. It takes the first child, then follows TVGN_NEXT
    /// siblings until TVM_GETNEXTITEM returns null, so grandchildren are not counted.
    /// </summary>
    internal static unsafe int CountTreeBranches(HWND__* hTree, _TREEITEM* hti)
    {
        int count;
        _TREEITEM* item;
        count = 0;
        item = (_TREEITEM*)SendMessageA(hTree, TVM_GETNEXTITEM, TVGN_CHILD, (int)hti);
        if (item != null)
        {
            do
            {
                count = count + 1;
                item = (_TREEITEM*)SendMessageA(hTree, TVM_GETNEXTITEM, TVGN_NEXT, (int)item);
            }
            while (item != null);
        }

        return count;
    }

    /// <summary>
    /// Removes the range prefix from a mapped register number. Numbers below 65535 use ranges of
    /// 10000 and larger ones ranges of 100000. The prefix removed is block * range for blocks 0 to
    /// 3 and 4 * range for any higher block. Examples: 30005 gives 5, 40001 gives 1, 55000 gives
    /// 15000, and 400100 gives 100.
    /// </summary>
    internal static ushort MapToRawModbusAddr(uint MapAddr)
    {
        uint range;
        ushort rawAddr;
        int rangeSize;
        if (MapAddr < 65535)
        {
            rangeSize = 10000;
        }
        else
        {
            rangeSize = 100000;
        }

        range = (uint)rangeSize;
        uint block = MapAddr / range;
        if (block <= 3)
        {
            rawAddr = (ushort)(MapAddr - block * range);
        }
        else
        {
            rawAddr = (ushort)(MapAddr - (range << 2));
        }

        return rawAddr;
    }

    /// <summary>
    /// Adds ModbusRegisterOffset when it is positive and 40000 otherwise. With no offset, raw 1
    /// becomes 40001, which MapToRawModbusAddr turns back into 1.
    /// </summary>
    internal static uint RawModbusToMapAddr(ushort ModbusAddr)
    {
        uint mapAddr;
        if (ModbusRegisterOffset > 0)
        {
            mapAddr = ModbusAddr + ModbusRegisterOffset;
        }
        else
        {
            mapAddr = ModbusAddr + 40000u;
        }

        return mapAddr;
    }

    /// <summary>
    /// Dialog procedure for the transfer progress dialog. It returns 1 for the messages it handles
    /// itself and 0 for the rest, and shares its state through hWndProgressbar, bAbort and
    /// hInfoDlg.
    /// </summary>
    internal static unsafe int ShowFTPTransferDialog(HWND__* hDlg, uint msg, uint wParam,
        int lParam)
    {
        switch (msg)
        {
             
            // On WM_INITDIALOG the progress bar is reset to position 0 with PBM_SETPOS, given a
            // step of 1 with PBM_SETSTEP, and given a range with PBM_SETRANGE from 0 to the low 16
            // bits of lParam, the value passed when the dialog was created. Example: lParam 250
            // makes the bar run from 0 to 250.
            case 272:
                CheckControls(hDlg);
                CenterDialog(hDlg);
                hWndProgressbar = GetDlgItem(hDlg, 0x4E9);
                SendMessageA(hWndProgressbar, 0x402, 0, 0);
                SendMessageA(hWndProgressbar, 1028, 1, 0);
                SendMessageA(hWndProgressbar, 0x401, 0, (ushort)lParam << 16);
                SetFocus(GetDlgItem(hDlg, 2));
                return 1;
            // WM_DESTROY clears hWndProgressbar, so the field is null once the dialog is gone.
            case 2:
                hWndProgressbar = null;
                break;
            // Any WM_COMMAND, whichever control sends it, sets bAbort, destroys this dialog, and
            // posts message 2 (WM_DESTROY) to hInfoDlg when that window exists.
            case 273:
                bAbort = 1;
                DestroyWindow(hDlg);
                if (hInfoDlg != null)
                {
                    PostMessageA(hInfoDlg, 2, 0, 0);
                }

                return 1;
            // WM_USER closes the dialog without setting bAbort; WM_USER + 1 brings it to the
            // front.
            case 0x400:
                DestroyWindow(hDlg);
                return 1;
            case 0x401:
                SetActiveWindow(hDlg);
                BringWindowToTop(hDlg);
                break;
        }

        return 0;
    }

    /// <summary>
    /// Counts double-quote characters (34) up to the terminator. A nonzero maxLength limits the
    /// scan, but the limit is checked after each character, so up to maxLength + 1 characters are
    /// examined; maxLength 0 means no limit. A null buffer gives 0.
    /// </summary>
    internal static unsafe int CountDoubleQuotes(sbyte* buffer, int maxLength)
    {
        int scanned;
        int quotes;
        sbyte* position;
        position = buffer;
        quotes = 0;
        scanned = 0;
        if (buffer != null)
        {
            int ch;
            int finished = 0;
            do
            {
                ch = *position;
                if (ch != 0)
                {
                    if (ch == 34)
                    {
                        quotes = quotes + 1;
                    }

                    position++;
                }
                else
                {
                    finished = 1;
                }

                scanned = scanned + 1;
                if (0 != maxLength && scanned > maxLength)
                {
                    break;
                }
            }
            while (finished == 0);
        }

        return quotes;
    }

    /// <summary>
    /// Returns a pointer to the index-th double quote, counting from 1, or to the terminating zero
    /// if the string has fewer quotes. Index 0 and a null buffer give null. Example: in a"b"c,
    /// index 2 points at the second quote and index 3 at the terminator.
    /// </summary>
    internal static unsafe sbyte* FindSpecificQuote(sbyte* buffer, int index)
    {
        if (index == 0)
        {
            return null;
        }

        int ch;
        sbyte* position;
        int quotes;
        position = buffer;
        quotes = 0;
        if (buffer != null)
        {
            while (true)
            {
                ch = *position;
                if (ch == 0)
                {
                    break;
                }

                if (ch == 34)
                {
                    quotes = quotes + 1;
                    if (quotes == index)
                    {
                        break;
                    }
                }

                position++;
            }
        }

        return position;
    }

    /// <summary>
    /// Comparison callback with the list-view sort signature. lParamSort 0 orders the two values
    /// ascending, 1 orders them descending, and any other value reports every pair as equal.
    /// </summary>
    internal static int SortCompare(int lParam1, int lParam2, int lParamSort)
    {
        switch (lParamSort)
        {
             
            case 0:
                if (lParam1 < lParam2)
                {
                    return -1;
                }
                else
                {
                    return lParam2 < lParam1 ? 1 : 0;
                }
            case 1:
                if (lParam1 < lParam2)
                {
                    return 1;
                }
                else
                {
                    return lParam2 < lParam1 ? -1 : 0;
                }

            default:
                return 0;
        }
    }

    /// <summary>
    /// Compares only the low 16 bits of each value, read as signed shorts, and ignores lParamSort.
    /// It never returns 0: equal keys give 1, as does a larger key in lParam1. Example: 0x00010005
    /// against 0x00020003 compares 5 with 3 and gives 1.
    /// </summary>
    internal static int SortZones(int lParam1, int lParam2, int lParamSort)
    {
        int result = -1;
        if ((short)lParam1 >= (short)lParam2)
        {
            result = -result;
        }

        return result;
    }

    internal static unsafe ushort TreeView_CountBranches(HWND__* hTemp, _TREEITEM* hti)
    {
        ushort count;
        _TREEITEM* item;
        count = 0;
        item = (_TREEITEM*)SendMessageA(hTemp, TVM_GETNEXTITEM, TVGN_CHILD, (int)hti);
        if (item != null)
        {
            do
            {
                count = (ushort)(count + 1);
                item = (_TREEITEM*)SendMessageA(hTemp, TVM_GETNEXTITEM, TVGN_NEXT, (int)item);
            }
            while (item != null);
        }

        return count;
    }

    internal static unsafe _TREEITEM* TreeView_GetTopItem(HWND__* hTemp, _TREEITEM* hti)
    {
        _TREEITEM* item;
        _TREEITEM* parent;
        item = hti;
        if (hti != null)
        {
            while (true)
            {
                parent = (_TREEITEM*)SendMessageA(hTemp, TVM_GETNEXTITEM, TVGN_PARENT, (int)item);
                if (parent == null)
                {
                    break;
                }

                item = parent;
            }
        }

        return item;
    }

    /// <summary>
    /// Trims trailing zeros from a number string in place, and only when it contains a decimal
    /// point. The loop stops at a nonzero digit or at a zero right after the point, so one decimal
    /// place is kept, and a point left at the very end is removed. Examples: 12.500 becomes 12.5,
    /// 12.000 becomes 12.0, 12. becomes 12, and 1200 is untouched.
    /// </summary>
    internal static unsafe void StripExcessZeros(sbyte* Number)
    {
        sbyte* decimalPoint;
        sbyte* end;
        int position;
        uint length;
        decimalPoint = strchr(Number, 46);
        if (decimalPoint != null)
        {
            if (Number != null)
            {
                end = Number;
                if (*Number != 0)
                {
                    do
                    {
                        end++;
                    }
                    while (*end != 0);
                }

                length = (uint)(end - Number);
                if (length != 0)
                {
                    position = (int)length - 1;
                    while (true)
                    {
                        int ch = Number[position];

                        if (ch == 0)
                        {
                            break;
                        }

                        if (ch == 46)
                        {
                            Number[position] = 0;
                            break;
                        }

                        if (ch != 48 || position == 0 ||
                            Number[position - 1] == 46)
                        {
                            break;
                        }

                        Number[position] = 0;
                        position = position - 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts every character after the first decimal point up to the terminator, without checking
    /// that they are digits; a string with no point gives 0. Example: 3.140 gives 3.
    /// </summary>
    internal static unsafe int DecimalPlaces(sbyte* Number)
    {
        int places;
        sbyte* position;
        places = 0;
        position = strchr(Number, 46);
        if (position != null)
        {
            position++;
            if (*position != 0)
            {
                do
                {
                    places = places + 1;
                    position++;
                }
                while (*position != 0);
            }
        }

        return places;
    }

    /// <summary>
    /// Returns the running Windows version packed with the major number in the high nibble and the
    /// minor in the low one. The checks run from newest to oldest: 0x80 for 6.2 or later, 0x70 for
    /// 6.1, 0x60 for 6.0, 0x51 for 5.1 up to below 6.0, and 0 below 5.1. Every call also sets
    /// NewInterface, to 1 on client editions and 0 on server editions.
    /// </summary>
    internal static ushort GetWindowsVersionInfo()
    {
        int newInterface;
        if (!IsWindowsServer())
        {
            newInterface = 1;
        }
        else
        {
            newInterface = 0;
        }

        NewInterface = newInterface;
        if (IsWindowsVersionOrGreater(6, 2, 0))
        {
            return 0x80;
        }

        if (IsWindowsVersionOrGreater(6, 1, 0))
        {
            return 0x70;
        }

        if (IsWindowsVersionOrGreater(6, 0, 0))
        {
            return 0x60;
        }

        ushort version;
        if (!IsWindowsVersionOrGreater(5, 1, 0))
        {
            version = 0;
        }
        else
        {
            version = 0x51;
        }

        return version;
    }

    /// <summary>
    /// 81 is 0x51, so this returns 1 for Windows 5.1 or later. Through GetWindowsVersionInfo it
    /// also refreshes NewInterface.
    /// </summary>
    internal static int IsWinNTorLater()
    {
        int result;
        if (GetWindowsVersionInfo() >= 81)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }

        return result;
    }

    internal static unsafe void ControlWindow(HWND__* hDlg, ushort control)
    {
        ShowWindow(hDlg, control);
    }

    /// <summary>
    /// Show command 0 is SW_HIDE.
    /// </summary>
    internal static unsafe void HideControl(HWND__* hTemp)
    {
        ShowWindow(hTemp, 0);
    }

    /// <summary>
    /// Show command 5 is SW_SHOW, which also activates the window.
    /// </summary>
    internal static unsafe void ShowControl(HWND__* hTemp)
    {
        ShowWindow(hTemp, 5);
    }

    internal static unsafe void ShowDialog(HWND__* hDlg)
    {
        RestoreDialog(hDlg, 0);
        BringWindowToTop(hDlg);
        SetFocus(hDlg);
    }

    /// <summary>
    /// A nonzero control restores the dialog and zero hides it.
    /// </summary>
    internal static unsafe void ControlDialog(HWND__* hDlg, ushort control)
    {
        if (control != 0)
        {
            RestoreDialog(hDlg, 0);
        }
        else
        {
            HideDialog(hDlg);
        }
    }

    /// <summary>
    /// Disables hwndMain only if it is enabled, and records that in MainWindowDisabled.
    /// EnableMainWindow therefore re-enables only what this call disabled.
    /// </summary>
    internal static unsafe void DisableMainWindow()
    {
        if (IsWindowEnabled(hwndMain) != 0)
        {
            EnableWindow(hwndMain, 0);
            MainWindowDisabled = 1;
        }
    }

    internal static unsafe void EnableMainWindow(ushort @override)
    {
        if (MainWindowDisabled == 0 && @override == 0)
        {
            if (IsWindowEnabled(hwndMain) != 0)
            {
                MainWindowDisabled = 0;
            }
        }
        else
        {
            EnableWindow(hwndMain, 1);
            MainWindowDisabled = 0;
        }
    }

    /// <summary>
    /// Product codes 0x67 and 0x68 get icon resource 3 and all others get resource 1. Casting a
    /// small integer to a pointer is how Win32 names a resource by number.
    /// </summary>
    internal static unsafe HICON__* GetAppIcon()
    {
        {
            switch (productCode)
            {
                 
                case 0x67:
                case 0x68:
                    return LoadIconA(hInst, (sbyte*)3);
            }

            return LoadIconA(hInst, (sbyte*)1);
        }
    }

    /// <summary>
    /// Fills *Low, *High and *Mode with the allowed range for setting Key on device type DevType,
    /// and always returns 1. Device types not listed leave all three outputs as the caller set
    /// them.
    /// </summary>
    internal static unsafe int GetLimits(ushort DevType, int Key, int* Low, int* High,
        int* Mode)
    {
        switch (DevType)
        {
             
            case 2:
            case 9:
            case 10:
                switch (Key)
                {
                     
                    case 3:
                    case 5:
                    case 17:
                    case 18:
                        *Low = 0;
                        *High = 100;
                        *Mode = 0;
                        break;
                    case 12:
                    case 13:
                        *Low = 0;
                        *High = 4000;
                        *Mode = 1;
                        break;
                    default:
                        *Low = 0;
                        *High = 999999;
                        *Mode = 0;
                        break;
                }

                break;
            // Types 3 and 13 split the low 16 bits of Key into a group in bits 12 to 15, a
            // subgroup in bits 8 to 11 and an index in the low byte; the mode is 3 unless a case
            // below changes it. Example: Key 0x4020 is group 0x4000 with index 32 and gives 0 to
            // 10000 with mode 7; Key 0x1800 is subgroup 0x800 of group 0x1000 and gives mode 9.
            case 3:
            case 13:
                {
                    int keyGroup;
                    int keyValue = (ushort)Key;
                    ushort keyIndex = (ushort)(keyValue & 255);
                    *Mode = 3;
                    keyGroup = keyValue & 61440;
                    switch (keyGroup)
                    {
                         
                        case 4096:
                            {
                                int keySubGroup = keyValue & 3840;
                                if (keySubGroup == 2048 || keySubGroup == 3072)
                                {
                                    *Low = 0;
                                    *High = 999999999;
                                    *Mode = 9;
                                }
                                else
                                {
                                    *Low = 0;
                                    *High = 1;
                                }

                                break;
                            }
                        case 16384:
                        case 24576:
                            switch (keyIndex)
                            {
                                 
                                case 28:
                                case 29:
                                case 30:
                                case 31:
                                    *Low = 0;
                                    *High = 100;
                                    break;
                                case 32:
                                    *Low = 0;
                                    *High = 10000;
                                    *Mode = 7;
                                    break;
                                case 40:
                                    *Low = -999999;
                                    *High = 999999;
                                    break;
                                default:
                                    if (keyIndex >= 104)
                                    {
                                        *Low = 0;
                                        *High = 10000;
                                        *Mode = 8;
                                    }
                                    else
                                    {
                                        *Low = 0;
                                        *High = 999999;
                                    }

                                    break;
                            }

                            break;
                        default:
                            *Low = -999999;
                            *High = 999999;
                            break;
                    }

                    break;
                }
            case 4:
                *Low = 0;
                *High = 999999;
                *Mode = 0;
                break;
            case 5:
                *Low = -999999;
                *High = 999999;
                *Mode = 0;
                break;
        }

        return 1;
    }

    /// <summary>
    /// Returns 1 when every character up to GetStringLength is a space (32), including for an empty
    /// string, and 0 at the first other character. The length is fetched again on each pass.
    /// </summary>
    internal static unsafe int AllSpaces(sbyte* String)
    {
        ushort index;
        index = 0;
        while (index < GetStringLength(String))
        {
            if (String[index] != 32)
            {
                return 0;
            }

            index = (ushort)(index + 1);
        }

        return 1;
    }

    /// <summary>
    /// Maps a device register address to an object address. The high byte of Addr is a page, added
    /// as page * 1024. The low byte, taken mod 100, selects a register that the per-type table
    /// translates. Device types not listed, and registers with no case, contribute 0, leaving just
    /// page * 1024.
    /// </summary>
    internal static ushort GetObjectAddr(ushort DevType, ushort Addr)
    {
        ushort objectAddr;
        ushort register;
        ushort page;
        int deviceType;
        page = (ushort)(int)((uint)Addr >> 8);
        Addr = (ushort)(Addr & 255);
        register = (ushort)(Addr % 100);
        objectAddr = 0;
        deviceType = (int)DevType;
        switch (deviceType)
        {
             
            case 1:
            case 11:
                // register - 10 is computed as int, so registers below 10 match no case.
                switch (register - 10)
                {
                     
                    case 0:
                    case 1:
                    case 2:
                    case 4:
                    case 5:
                    case 6:
                        objectAddr = (ushort)(register + 16631);
                        break;
                    case 3:
                    case 7:
                        objectAddr = (ushort)(register + 16627);
                        break;
                    case 10:
                    case 11:
                    case 12:
                        objectAddr = (ushort)(register + 16629);
                        break;
                    case 13:
                        objectAddr = 0x4108;
                        break;
                    case 20:
                    case 21:
                    case 22:
                    case 24:
                    case 25:
                    case 26:
                        objectAddr = (ushort)(register + 16627);
                        break;
                    case 23:
                    case 27:
                        objectAddr = (ushort)(register + 16623);
                        break;
                    case 28:
                    case 29:
                    case 30:
                        objectAddr = (ushort)(register + 16631);
                        break;
                    case 31:
                        objectAddr = 0x411C;
                        break;
                    case 32:
                    case 33:
                    case 34:
                        objectAddr = (ushort)(register + 16623);
                        break;
                    case 35:
                        objectAddr = 0x4118;
                        break;
                    case 37:
                        objectAddr = 0x4120;
                        break;
                    case 40:
                    case 41:
                        objectAddr = 0x4D10;
                        break;
                    case 42:
                    case 43:
                        objectAddr = 0x4E10;
                        break;
                    case 44:
                    case 45:
                        objectAddr = 0x4F10;
                        break;
                    case 50:
                    case 51:
                        objectAddr = 0x4D14;
                        break;
                    case 52:
                    case 53:
                        objectAddr = 0x4E14;
                        break;
                    case 54:
                    case 55:
                        objectAddr = 0x4F14;
                        break;
                    case 60:
                    case 61:
                        objectAddr = 0x4F18;
                        break;
                    case 62:
                        objectAddr = 0x4F00;
                        break;
                    case 70:
                        objectAddr = 0x4308;
                        break;
                    case 71:
                        objectAddr = 0x4310;
                        break;
                    case 72:
                        objectAddr = 0x4314;
                        break;
                    case 73:
                        objectAddr = 0x4318;
                        break;
                }

                // The ushort cast wraps low bytes below 101 to large values, so this single test
                // covers 101 to 149, whose results get 2 in bits 8 to 11. Example: low byte 115
                // gives register 15, and 15 + 16631 = 0x4106 is rewritten to 0x4206.
                if ((ushort)(Addr - 101) <= 48)
                {
                    objectAddr = (ushort)(objectAddr & 0xF0FF | 0x200);
                }

                break;
            case 8:
                switch (register - 5)
                {
                     
                    case 0:
                        objectAddr = 1024;
                        break;
                    case 8:
                        objectAddr = 16656;
                        break;
                    case 12:
                        objectAddr = 16664;
                        break;
                    case 16:
                        objectAddr = 16660;
                        break;
                    case 20:
                        objectAddr = 16648;
                        break;
                    case 28:
                        objectAddr = 16400;
                        break;
                    case 32:
                        objectAddr = 16408;
                        break;
                    case 36:
                        objectAddr = 16404;
                        break;
                    case 40:
                        objectAddr = 16392;
                        break;
                    case 45:
                    case 46:
                        objectAddr = 20240;
                        break;
                    case 47:
                    case 48:
                        objectAddr = 20248;
                        break;
                    case 49:
                    case 50:
                        objectAddr = 20244;
                        break;
                    case 51:
                    case 52:
                        objectAddr = 20232;
                        break;
                }

                // Type 8 uses the same 101 to 149 test but puts 3 in bits 8 to 11.
                if ((ushort)(Addr - 101) <= 48)
                {
                    objectAddr = (ushort)(objectAddr & 0xF0FF | 0x300);
                }

                break;
        }

        // Example: Addr 0x0110 on type 1 is page 1 and register 16, so 16 + 16631 = 16647 and the
        // result is 16647 + 1024 = 17671.
        return (ushort)(page * 1024 + objectAddr);
    }

    /// <summary>
    /// Packs the characters of Source into Length bytes of BCD, two per byte. It works backwards
    /// from the last character, so the rightmost character lands in the low nibble of the least
    /// significant byte. Digits become their value; '.', ' ' and '-' become 0xD, 0xB and 0xA, and
    /// any other character leaves a 0 nibble. LSBFirst decides whether the least significant byte
    /// goes to Destination[0] and onwards or to Destination[Length - 1] and backwards. Returns 1,
    /// or 0 without writing when Source is empty.
    /// </summary>
    internal static unsafe int ValueToBCD(sbyte* Source, sbyte* Destination,
        ushort Length,
        int LSBFirst)
    {
        if (GetStringLength(Source) != 0)
        {
            byte packed;
            sbyte* output;
            int position = (int)GetStringLength(Source);
            if (LSBFirst != 0)
            {
                output = Destination;
            }
            else
            {
                output = Destination + Length - 1;
            }

            int digits = 0;
            packed = 0;
            sbyte ch;
            int half = 0;
            int totalDigits;
            do
            {
                position = position - 1;
                // half is 0 for the low nibble of the current byte and 1 for the high nibble. Each
                // nibble is merged into packed while the other half is kept; the XOR with the low
                // nibble acts as OR because the high half is still zero at that point.
                int nibble = half;
                if (nibble != 0)
                {
                    if (nibble == 1)
                    {
                        if (IsDigitChar((byte)Source[position]) != 0)
                        {
                            packed = (byte)((uint)((Source[position] - 48) * 16) ^ packed & 15u);
                        }
                        else
                        {
                            ch = Source[position];
                            if (ch == 46)
                            {
                                packed = (byte)(packed & 15 | 208);
                            }
                            else if (ch == 32)
                            {
                                packed = (byte)(packed & 15 | 176);
                            }
                            else if (ch == 45)
                            {
                                packed = (byte)(packed & 15 | 160);
                            }
                        }
                    }
                }
                else if (IsDigitChar((byte)Source[position]) != 0)
                {
                    packed = (byte)((uint)(Source[position] - 48) | packed & 240u);
                }
                else
                {
                    ch = Source[position];
                    if (ch == 46)
                    {
                        packed = (byte)(packed & 240 | 13);
                    }
                    else if (ch == 32)
                    {
                        packed = (byte)(packed & 240 | 11);
                    }
                    else if (ch == 45)
                    {
                        packed = (byte)(packed & 240 | 10);
                    }
                }

                digits = digits + 1;
                half = digits % 2;
                // A byte is stored only once both nibbles are filled; then output moves one byte
                // in the chosen direction.
                if (half == 0)
                {
                    *output = (sbyte)packed;
                    if (LSBFirst != 0)
                    {
                        output++;
                    }
                    else
                    {
                        output--;
                    }

                    packed = 0;
                }
            }
            while (position != 0);

            // Pads with zero nibbles up to Length * 2. An odd-length Source leaves a half-filled
            // byte in packed, which the first padding step stores with a zero high nibble.
            // Example: "123" with Length 2 and LSBFirst 0 stores 0x23 in Destination[1], then 0x01
            // in Destination[0].
            totalDigits = Length * 2;
            if (digits < totalDigits)
            {
                do
                {
                    digits = digits + 1;
                    if (digits % 2 == 0)
                    {
                        *output = (sbyte)packed;
                        if (LSBFirst != 0)
                        {
                            output++;
                        }
                        else
                        {
                            output--;
                        }
                    }

                    packed = 0;
                }
                while (digits < totalDigits);
            }

            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Reads 1 to 4 bytes as an unsigned big-endian number, most significant byte first; bytes 12
    /// 34 56 with Bytes 3 give 0x123456. Each sbyte is cast to byte first, so bytes above 0x7F are
    /// not sign-extended. A null Buffer, or Bytes outside 1 to 4, gives 0.
    /// </summary>
    internal static unsafe uint MotorolaToValue(sbyte* Buffer, ushort Bytes)
    {
        uint value;
        int offset = 0;
        value = 0;
        if (Buffer == null)
        {
            return 0;
        }

        if (Bytes < 1 || Bytes > 4)
        {
            return value;
        }

        if (Bytes == 4)
        {
            value = (byte)(*Buffer) * 16777216u;
            offset = 1;
        }

        if (Bytes >= 3)
        {
            value = (byte)(Buffer[offset]) * 65536u + value;
            offset = offset + 1;
        }

        if (Bytes >= 2)
        {
            value = (byte)(Buffer[offset]) * 256u + value;
            offset = offset + 1;
        }

        value = (byte)(Buffer[offset]) + value;
        return value;
    }

    /// <summary>
    /// Reads 1 to 4 bytes in the machine's byte order as a signed value and returns it as uint, so
    /// negative values are sign-extended; a single byte 0xFF gives 0xFFFFFFFF. Any other Bytes
    /// value gives 0.
    /// </summary>
    internal static unsafe uint BufferToValue(sbyte* Buffer, ushort Bytes)
    {
        uint value;
        value = 0;
        switch (Bytes - 1)
        {
             
            case 0:
                value = (uint)(*Buffer);
                break;
            case 1:
                value = (uint)(*(short*)Buffer);
                break;
            // The 3-byte case loads a full int, shifts it left by 8 and then arithmetically right
            // by 8. This keeps the low 24 bits and extends bit 23, but reads four bytes from
            // Buffer. On a little-endian machine, bytes 01 02 80 give 0xFF800201.
            case 2:
                value = (uint)(*(int*)Buffer << 8 >> 8);
                break;
            case 3:
                value = (uint)(*(int*)Buffer);
                break;
        }

        return value;
    }
}
