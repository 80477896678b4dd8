/*
 * Checks the static helpers of Module1 through raw unmanaged buffers: checksums, upgrade framing,
 * token and number parsing, date conversion, Modbus sizing, device rules, address uniqueness, text
 * helpers and sort comparers. Three local helpers build and read those buffers: Text copies an
 * ASCII string plus terminator into unmanaged memory, Str reads a terminated string back, and
 * Bytes copies a fixed count out. Many calls read Module1 static fields (device type, register
 * offset, DI, FirstPC, CSVSeparator, MeterMemory), so each test assigns them just before the call
 * they steer and resets some afterwards.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WelriNix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time, which keeps the Module1 static fields
    /// these tests assign from being changed by another test mid-call.
    /// </summary>
    [Collection("window")]
    public unsafe class WelriNixRulesTests
    {
        /// <summary>
        /// Returns a writable buffer of the string's length plus the terminator plus 16 spare
        /// bytes, so helpers that edit text in place (StripExcessZeros, TabsToCommas, GetDisplayID)
        /// can work on it; Text("AAA") allocates 20 bytes.
        /// </summary>
        static sbyte* Text(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\0");
            var p = (sbyte*)Marshal.AllocHGlobal(bytes.Length + 16);
            Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
            return p;
        }

        /// <summary>
        /// A null pointer stays null so Assert.Null can detect "no result" returns; otherwise the
        /// string runs up to the first zero byte.
        /// </summary>
        static string Str(sbyte* p) => p == null ? null : new string(p);

        /// <summary>
        /// Used where a result may hold zero bytes or has no terminator, such as BCD output and
        /// frame payloads.
        /// </summary>
        static byte[] Bytes(sbyte* p, int count)
        {
            var bytes = new byte[count];
            Marshal.Copy((IntPtr)p, bytes, 0, count);
            return bytes;
        }

        [Fact]
        public void CrcAndLrc()
        {
            // CalculateLRC takes no length, so its extent comes from the frame bytes themselves.
            fixed (byte* packet = new byte[] { 0xEE, 0x00, 0x00, 0x00, 0x00, 0x01, 0x20 })
                Assert.Equal(0x1013, Module1.CalculateANSICRC16(packet, 7));
            fixed (byte* frame = new byte[] { 0xEE, 1, 2, 2, 4, 0 })
                Assert.Equal(0xF6, Module1.CalculateLRC((sbyte*)frame));
        }

        [Fact]
        public void FramesAndEscapes()
        {
            // pkt holds 256-byte frame slots; srec is 500 characters: 206 x, 240 y and 54 z, so
            // slot boundaries can be checked by the letter found at each payload start.
            var pkt = (sbyte*)Marshal.AllocHGlobal(4 * 256);
            var srec = Text(new string('x', 206) + new string('y', 240) + new string('z', 54));
            pkt[2] = 0x20;
            // Byte 3 grows with the data length: 100 bytes give 133 and 200 give 233, both 33
            // above the length, while first argument 1 adds 3 more (236).
            Assert.Equal(1, Module1.UpgradeFrames(0, pkt, srec, 100));
            Assert.Equal(133, (byte)pkt[3]);
            Assert.Equal(1, Module1.UpgradeFrames(0, pkt, Text(new string('x', 200)), 200));
            Assert.Equal(233, (byte)pkt[3]);
            Assert.Equal(1, Module1.UpgradeFrames(1, pkt, Text(new string('x', 200)), 200));
            Assert.Equal(236, (byte)pkt[3]);
            // Splitting 500 bytes gives three frames; FrameCount reads 3, 2, 1, and only the last
            // frame has bit 0x20 of byte 2 clear.
            Assert.Equal(3, Module1.UpgradeFrames(0, pkt, srec, 500));
            Assert.Equal(new[] { 3, 2, 1 }, new[] { 0, 1, 2 }.Select(i => Module1.FrameCount(pkt + i * 256)));
            Assert.Equal(new[] { 0xEF, 0xF7, 61 }, new[] { 0, 1, 2 }.Select(i => (int)(byte)pkt[i * 256 + 3]));
            Assert.Equal(new[] { 0x20, 0x20, 0 }, new[] { 0, 1, 2 }.Select(i => pkt[i * 256 + 2] & 0x20));
            // Payload starts at offset 10 of each slot; slot 1 opening with y shows slot 0 took
            // exactly the 206 x bytes, and slot 2 ends with the 54th z at offset 63.
            Assert.Equal("yyyy", Encoding.ASCII.GetString(Bytes(pkt + 256 + 10, 4)));
            Assert.Equal("z", Encoding.ASCII.GetString(Bytes(pkt + 512 + 10 + 53, 1)));

            // The pair 5,4 collapses to 4 while the pair 5,3 is kept unchanged, turning seven
            // bytes into six.
            fixed (sbyte* source = new sbyte[] { 1, 5, 4, 2, 5, 3, 4 })
            {
                var dest = stackalloc sbyte[8];
                Assert.Equal(1, Module1.RemoveEscapeChars(source, dest));
                Assert.Equal(new byte[] { 1, 4, 2, 5, 3, 4 }, Bytes(dest, 6));
            }
        }

        [Fact]
        public void TokensAndNumbers()
        {
            // Both tokenizers advance next in place through its address; FindNextToken skips the
            // empty tokens before "a" and returns null at the end, while GetNextToken returns the
            // empty token between two commas.
            var delimiters = Text(",");
            var next = Text(",,a,b");
            Assert.Equal("a", Str(Module1.FindNextToken(&next, delimiters)));
            Assert.Equal("b", Str(Module1.FindNextToken(&next, delimiters)));
            Assert.Null(Str(Module1.FindNextToken(&next, delimiters)));
            next = Text("a,,b");
            Assert.Equal("a", Str(Module1.GetNextToken(&next, delimiters)));
            Assert.Equal("", Str(Module1.GetNextToken(&next, delimiters)));
            Assert.Equal("b", Str(Module1.GetNextToken(&next, delimiters)));

            // The result is written as two 32-bit words with value[0] the high word: 4294967296
            // (2^32) gives {1, 0}, 2^64-1 gives both words full, and 2^64 or a 21-digit value
            // returns 0.
            var value = stackalloc uint[2];
            Assert.Equal(1, Module1.ConvertToUINT64(Text("18446744073709551615"), value));
            Assert.Equal(new[] { uint.MaxValue, uint.MaxValue }, new[] { value[0], value[1] });
            Assert.Equal(1, Module1.ConvertToUINT64(Text("4294967296"), value));
            Assert.Equal(new[] { 1u, 0u }, new[] { value[0], value[1] });
            Assert.Equal(0, Module1.ConvertToUINT64(Text("18446744073709551616"), value));
            Assert.Equal(0, Module1.ConvertToUINT64(Text("100000000000000000000"), value));

            // Trailing zeros after the point are removed but one digit is kept ("3.00" to "3.0"),
            // a bare trailing point is removed, and integers are left alone.
            foreach (var (number, stripped) in new[] { ("12.500", "12.5"), ("3.00", "3.0"), ("5.", "5"), ("700", "700") })
            {
                var text = Text(number);
                Module1.StripExcessZeros(text);
                Assert.Equal(stripped, Str(text));
            }
            // Counts digits after the point, trailing zeros included.
            Assert.Equal(3, Module1.DecimalPlaces(Text("1.250")));
            Assert.Equal(0, Module1.DecimalPlaces(Text("1250")));

            // "123" fills two bytes big-end first with a leading zero nibble; last argument 1
            // reverses the byte order; in "-5.1" the minus and the point take nibbles A and D, and
            // a leading space takes nibble B; empty text returns 0.
            var bcd = stackalloc sbyte[2];
            Assert.Equal(1, Module1.ValueToBCD(Text("123"), bcd, 2, 0));
            Assert.Equal(new byte[] { 0x01, 0x23 }, Bytes(bcd, 2));
            Module1.ValueToBCD(Text("123"), bcd, 2, 1);
            Assert.Equal(new byte[] { 0x23, 0x01 }, Bytes(bcd, 2));
            Module1.ValueToBCD(Text("-5.1"), bcd, 2, 0);
            Assert.Equal(new byte[] { 0xA5, 0xD1 }, Bytes(bcd, 2));
            Module1.ValueToBCD(Text(" 1"), bcd, 1, 0);
            Assert.Equal(new byte[] { 0xB1 }, Bytes(bcd, 1));
            Assert.Equal(0, Module1.ValueToBCD(Text(""), bcd, 1, 0));

            // MotorolaToValue reads big-endian and returns 0 for 5 bytes; BufferToValue reads
            // little-endian and sign-extends from its top byte, so 0x80 alone gives 0xFFFFFF80,
            // and ORing 0xFF000000 into the three-byte 0x803412 result accepts it with or without
            // sign fill.
            fixed (byte* buffer = new byte[] { 0x12, 0x34, 0x80, 0x7F })
            {
                Assert.Equal(0x1234u, Module1.MotorolaToValue((sbyte*)buffer, 2));
                Assert.Equal(0x1234807Fu, Module1.MotorolaToValue((sbyte*)buffer, 4));
                Assert.Equal(0u, Module1.MotorolaToValue((sbyte*)buffer, 5));
                Assert.Equal(0xFF803412u, Module1.BufferToValue((sbyte*)buffer + 0, 3) | 0xFF000000u);
                Assert.Equal(0xFFFFFF80u, Module1.BufferToValue((sbyte*)buffer + 2, 1));
                Assert.Equal(0x3412u, Module1.BufferToValue((sbyte*)buffer, 2));
            }
        }

        [Fact]
        public void Dates()
        {
            // Instants cover the epoch, the last second of 1972-02-29 and the next midnight,
            // 2000-02-29, 2099-12-31 23:59:59 and 2100-03-01, checking both leap and century rules
            // against DateTimeOffset.
            var st = stackalloc _SYSTEMTIME[1];
            foreach (var seconds in new uint[] { 0, 68255999, 68256000, 951782400, 1700000000, 4102444799, 4107542400 })
            {
                Module1.DosFromUnix(st, seconds);
                var expected = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                Assert.Equal(
                    (expected.Year, expected.Month, expected.Day, (int)expected.DayOfWeek, expected.Hour, expected.Minute, expected.Second),
                    ((int)st->wYear, (int)st->wMonth, (int)st->wDay, (int)st->wDayOfWeek, (int)st->wHour, (int)st->wMinute, (int)st->wSecond));
            }
            // The largest unsigned value maps to one second before the epoch, so the input is
            // handled as signed -1.
            Module1.DosFromUnix(st, 4294967295);
            Assert.Equal((1969, 12, 31, 23, 59, 59), ((int)st->wYear, (int)st->wMonth, (int)st->wDay, (int)st->wHour, (int)st->wMinute, (int)st->wSecond));

            // Results are Unix seconds at the first of the month: 94694400 is 1973-01-01 and
            // 951868800 is 2000-03-01; month 13 yields the same value as month 1 of that year.
            Assert.Equal(94694400u, Module1.GetMonthStart(1973, 1));
            Assert.Equal(951868800u, Module1.GetMonthStart(2000, 3));
            Assert.Equal(1701388800u, Module1.GetMonthStart(2023, 12));
            Assert.Equal(Module1.GetMonthStart(2023, 1), Module1.GetMonthStart(2023, 13));
        }

        [Fact]
        public void ModbusAndWaveformSizing()
        {
            // CalculateTotalSegments and CalculateMaximumCycles read the Modbus fields set just
            // before them; third argument 7 yields 65535 where 3 yields 8.
            Module1.ModbusDeviceType = 0;
            Module1.ModbusNomFreq = 60;
            Assert.Equal(8, Module1.CalculateTotalSegments(0, 1, 3, 3));
            Assert.Equal(65535, Module1.CalculateTotalSegments(0, 1, 7, 3));
            Module1.ModbusFileAddr = 32 * 8;
            Assert.Equal(1, Module1.CalculateMaximumCycles(0, 1, 3, 3));
            Assert.Equal(0, Module1.CalculateMaximumCycles(0, 0, 3, 3));
            Module1.ModbusDeviceType = 48;
            Assert.Equal(3, Module1.CalculateTotalSegments(23, 0, 6, 3));
            Module1.ModbusDeviceType = 55;
            Module1.ModbusFileNum = 15;
            Assert.Equal(1, Module1.CalculateTotalSegments(0, 2, 1, 9));
            Module1.ModbusFileNum = 3;
            Assert.Equal(0, Module1.CalculateTotalSegments(0, 2, 1, 9));
            // Run on a task with a 10-second wait so a call that never returns fails the test
            // instead of stalling the run.
            var cycles = System.Threading.Tasks.Task.Run(() => Module1.CalculateMaximumCycles(0, 1, 1, 9));
            Assert.True(cycles.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(65535, cycles.Result);
            // Exponents -3 to 3 give powers of ten, while 5 gives 1.
            Assert.Equal(new[] { 0.001, 0.01, 1, 1000, 1 }, new[] { -3, -2, 0, 3, 5 }.Select(Module1.GetModbusScaleValue));
            Assert.Equal(new[] { 1, 5, 1 }, new uint[] { 40001, 30005, 400001 }.Select(a => (int)Module1.MapToRawModbusAddr(a)));
            // With offset 0 raw register 1 maps to 40001, with offset 400000 to 400001; the offset
            // is reset so later tests see 0.
            Module1.ModbusRegisterOffset = 0;
            Assert.Equal(40001u, Module1.RawModbusToMapAddr(1));
            Module1.ModbusRegisterOffset = 400000;
            Assert.Equal(400001u, Module1.RawModbusToMapAddr(1));
            Module1.ModbusRegisterOffset = 0;

            // GetIOSetupCount with a null argument reads the two IO module fields of DI together
            // with ModbusDeviceType and ModbusIOFeatures.
            Module1.DI = WindowFixture.Alloc<DeviceInfo>();
            Module1.DI->IOModule1 = 3;
            Module1.DI->IOModule2 = 2;
            Module1.ModbusDeviceType = 41;
            Assert.Equal(14, Module1.GetIOSetupCount(null));
            Module1.ModbusDeviceType = 48;
            Module1.ModbusIOFeatures = 5;
            Assert.Equal(17, Module1.GetIOSetupCount(null));
            Module1.ModbusDeviceType = 50;
            Assert.Equal(8, Module1.GetIOSetupCount(null));
            Module1.ModbusDeviceType = 0;

            var position = stackalloc int[2];
            // "0.02" returns 3 and fills the two positions with 2 and 3.
            Assert.Equal(3, Module1.GetHalfCyclePositions(Text("0.02"), position, position + 1));
            Assert.Equal((2, 3), (position[0], position[1]));
        }

        [Fact]
        public void DeviceCompatibilityAndLimits()
        {
            // Compatibility is not symmetric: 0x24 over 0x21 passes only while productCode is
            // 0x12D, and equal types pass with productCode 0.
            Module1.productCode = 0x12D;
            Assert.Equal(1, Module1.IsCompatibleDeviceTypes(0x24, 0x21));
            Assert.Equal(0, Module1.IsCompatibleDeviceTypes(0x21, 0x24));
            Assert.Equal(1, Module1.IsCompatibleDeviceTypes(0x1E, 0x11));
            Module1.productCode = 0;
            Assert.Equal(0, Module1.IsCompatibleDeviceTypes(0x24, 0x21));
            Assert.Equal(1, Module1.IsCompatibleDeviceTypes(0x21, 0x21));

            // Outputs start at 7 so a value left unwritten shows up: the first call leaves mode at
            // 7, and type 99 yields the same limits as type 2.
            int low = 7, high = 7, mode = 7;
            Module1.GetLimits(3, 0x6020, &low, &high, &mode);
            Assert.Equal((0, 10000, 7), (low, high, mode));
            Module1.GetLimits(2, 12, &low, &high, &mode);
            Assert.Equal((0, 4000, 1), (low, high, mode));
            Module1.GetLimits(99, 12, &low, &high, &mode);
            Assert.Equal((0, 4000, 1), (low, high, mode));

            var device = WindowFixture.Alloc<DeviceStruct>();
            device->DeviceCode = 6;
            device->pSite = WindowFixture.Alloc<SiteStruct>();
            device->pSite->CommBaud = 9600;
            // Image size 384000 bytes at 9600 baud expects 13; the second case raises baud, group
            // and device code together.
            Assert.Equal(13u, Module1.GetDeviceUpgradeTime(device, 640 * 600, 0));
            device->pSite->CommBaud = 115200;
            device->ModbusGroup = 100;
            device->DeviceCode = 14;
            Assert.Equal(6u + 3 + 1 + 4 + 2, Module1.GetDeviceUpgradeTime(device, 3072 * 400, 1));

            // LogSize is read as text; a size of 1000000 gives 8693 for argument 60, while
            // argument 61 or a size of 100000 gives 0.
            var log = WindowFixture.Alloc<WelriNixStruct>();
            log->FlashInfo = 2048 | 5;
            log->LogSize = Text("1000000");
            log->LogPresent = 1;
            Assert.Equal(8693u, Module1.CalculateLogDeleteTime(log, 60));
            Assert.Equal(0u, Module1.CalculateLogDeleteTime(log, 61));
            log->LogSize = Text("100000");
            Assert.Equal(0u, Module1.CalculateLogDeleteTime(log, 60));

            // A version text with no V part decodes to 0.
            Assert.Equal(5010u, Module1.Decode_Full_Version(Text("7650V5.2010")));
            Assert.Equal(0u, Module1.Decode_Full_Version(Text("7650")));
            Assert.Equal(196619u, Module1.GetDefaultFlashType(6));
            Assert.Equal(1, Module1.CompatibleUnitCode(20, 76));
            Assert.Equal(0, Module1.CompatibleUnitCode(20, 23));

            Module1.DI = WindowFixture.Alloc<DeviceInfo>();
            Module1.DI->deviceType = 3;
            Module1.DI->SetupCapFlags = 0x10000;
            // With deviceType 3 and flag 0x10000, action 530 steps to 531, while deviceType 1
            // returns 0.
            Assert.Equal(47360, Module1.GetNextAction(1, Module1.DI, 529));
            Assert.Equal(4352, Module1.GetNextAction(1, Module1.DI, 0));
            Assert.Equal(531, Module1.GetNextAction(1, Module1.DI, 530));
            Module1.DI->deviceType = 1;
            Assert.Equal(0, Module1.GetNextAction(1, Module1.DI, 0));
            Assert.Equal(4006, Module1.GetIONLogHandle(3968, 25));
            Assert.Equal(0x4108 + 1024, Module1.GetObjectAddr(1, 0x100 + 23));
        }

        [Fact]
        public void UniqueAddressOnANetwork()
        {
            // Builds a two-node PC list whose first node also carries a service and a site, so
            // UniqueAddress is checked against every address source.
            var pc = WindowFixture.Alloc<PCStruct>();
            *pc = new PCStruct { Node = 1, Station = 1, Domain = 1 };
            pc->pService = WindowFixture.Alloc<ServiceStruct>();
            *pc->pService = new ServiceStruct { Node = 5, Station = 1, Domain = 1 };
            pc->pSite = WindowFixture.Alloc<SiteStruct>();
            pc->pSite->Node = 10; pc->pSite->Station = 2; pc->pSite->Domain = 1;
            pc->pNext = WindowFixture.Alloc<PCStruct>();
            *pc->pNext = new PCStruct { Node = 7, Station = 9, Domain = 2 };
            Module1.FirstPC = pc;
            Assert.Equal(0, Module1.UniqueAddress(1, 1, 1));
            Assert.Equal(0, Module1.UniqueAddress(5, 1, 1));
            Assert.Equal(0, Module1.UniqueAddress(10, 1, 1));
            // 0x10A is rejected though only its low byte equals the site node 10, and (99, 2, 1)
            // is rejected by matching the site's station and domain despite a different node.
            Assert.Equal(0, Module1.UniqueAddress(0x10A, 1, 1));
            Assert.Equal(0, Module1.UniqueAddress(99, 2, 1));
            Assert.Equal(0, Module1.UniqueAddress(7, 9, 2));
            // The second PC's node and station are free once the domain differs from its domain 2.
            Assert.Equal(1, Module1.UniqueAddress(7, 9, 1));
            Assert.Equal(1, Module1.UniqueAddress(11, 1, 1));
        }

        [Fact]
        public void TextHelpers()
        {
            // With CSVSeparator 1 the decimal point becomes a comma and the tab a semicolon; the
            // separator is reset afterwards.
            var csv = Text("1.5\t2");
            Module1.CSVSeparator = 1;
            Module1.TabsToCommas(csv, 1);
            Assert.Equal("1,5;2", Str(csv));
            Module1.CSVSeparator = 0;
            // Quotes sit at indexes 1, 3 and 5; FindSpecificQuote with 2 returns the text from the
            // second quote.
            var quoted = Text("a\"b\"c\"");
            Assert.Equal(3, Module1.CountDoubleQuotes(quoted, 0));
            Assert.Equal(1, Module1.CountDoubleQuotes(quoted, 2));
            Assert.Equal("\"c\"", Str(Module1.FindSpecificQuote(quoted, 2)));
            Assert.Equal(1, Module1.AllSpaces(Text("   ")));
            Assert.Equal(0, Module1.AllSpaces(Text(" x ")));
            // The name after the last backslash is returned, and null when there is no backslash.
            Assert.Equal("b.txt", Str(Module1.GetFileNameOnly(Text("C:\\a\\b.txt"))));
            Assert.Null(Str(Module1.GetFileNameOnly(Text("b.txt"))));
            // FindNumber points at the first digit, or at the terminator when there is none, and
            // returns the input pointer itself for empty text.
            Assert.Equal("", Str(Module1.FindNumber(Text("b.txt"))));
            Assert.Equal("42x", Str(Module1.FindNumber(Text("ab42x"))));
            var empty = Text("");
            Assert.Equal((IntPtr)empty, (IntPtr)Module1.FindNumber(empty));
            var display = Text("AAA");
            Module1.GetDisplayID(display, Text("1:?"));
            Assert.Equal("1 +", Str(display));
            // All 24 nonce bytes are printable ASCII from 33 to 126 with the comma (44) excluded.
            var nonce = stackalloc sbyte[24];
            Module1.Generate_Client_nonce(nonce);
            Assert.All(Bytes(nonce, 24), b => Assert.True(b >= 33 && b <= 126 && b != 44));
        }

        [Fact]
        public void SmallRules()
        {
            // 63 lies exactly 5% from 60 and still counts as the same; 63.1 does not.
            Assert.Equal(1, Module1.IsAboutTheSame(60, 63, 0.05));
            Assert.Equal(0, Module1.IsAboutTheSame(60, 63.1, 0.05));
            Module1.FixedIONToken = 0;
            Assert.Equal(1000225u, Module1.Fix_IONTKN_MicroSeconds(1000000));
            Assert.Equal(0x46, Module1.GetSecuritySetupOffset(0x12, 2));
            Assert.Equal(0xBC + 0x12, Module1.GetSecuritySetupOffset(0x12, 6));
            Assert.Equal(new[] { 3, 1, 2, 0 }, new[] { 0, 1, 2, 3 }.Select(Module1.GetViewMask));
            Assert.Equal(3, Module1.NumberofDials(9999));
            // A whole 3.0 gives 1, 3e9 (above the signed 32-bit range) gives 2, and 1.5 gives 0.
            Assert.Equal(new[] { 1, 2, 0 }, new[] { 3.0, 3e9, 1.5 }.Select(v => (int)Module1.IntegerType(v)));
            Assert.Equal(2.5, Module1.double_abs(-2.5));
            // Third argument 0 sorts ascending, 1 descending, and any other value reports equal.
            Assert.Equal((-1, 1, 0), (Module1.SortCompare(1, 2, 0), Module1.SortCompare(1, 2, 1), Module1.SortCompare(1, 2, 5)));
            Assert.Equal((-1, 1), (Module1.SortList(1, 2, 0), Module1.SortList(2, 2, 0)));
            Assert.Equal((1, 0), (Module1.SortITCPoints(1, 2, 0), Module1.SortITCPoints(2, 2, 0)));
            Assert.Equal((-1, 1), (Module1.SortByModuleAddr(0x10001, 2, 0), Module1.SortSlaveMap(2, 1, 0)));
            Assert.Equal((1, -1), (Module1.SortDNPMap(0x20000, 0x10000, 0), Module1.SortZones(0xFFFF, 1, 0)));

            // Items 4500 to 4505 each hold 256 bytes equal to their offset from 4500, so each
            // block's source can be told from its content.
            Module1.MeterMemory.Clear();
            for (ushort item = 4500; item <= 4505; item++)
                Module1.MeterMemory[item] = Enumerable.Repeat((byte)(item - 4500), 256).ToArray();
            var table = (sbyte*)Marshal.AllocHGlobal(7 * 256);
            // Reads seven 256-byte blocks; byte 9 of the sixth block holds the table number 9, and
            // the seventh block, with no item behind it, reads 0.
            Assert.Equal(7 * 256 % 65536, Module1.Read_ANSI_Table(table, 9));
            Assert.Equal(new byte[] { 0, 1, 5, 9, 0 }, new[] { 0, 256, 5 * 256, 5 * 256 + 9, 6 * 256 }.Select(i => (byte)table[i]));

            // SetModuleInfo returns the holder it filled and GetModuleInfo returns the stored
            // pointer; the Free calls then release buffers owned by unique_ptr holders.
            var holder = stackalloc std.unique_ptr<ModuleInfo>[1];
            var info = (ModuleInfo*)Marshal.AllocHGlobal(16);
            Assert.True(Module1.SetModuleInfo(holder, info) == holder && Module1.GetModuleInfo(holder) == info);
            Module1.FreeModuleInfo(holder);
            var text = stackalloc std.unique_ptr<sbyte>[1];
            text->_Ptr = (sbyte*)Marshal.AllocHGlobal(24864);
            Module1.FreeTextBuffer(text);
            var large = stackalloc std.unique_ptr<sbyte>[1];
            large->_Ptr = (sbyte*)Marshal.AllocHGlobal(65556);
            Module1.FreeLargeBuffer(large);
        }
    }
}
