/*
 * Declares handle types and memory layouts for data the program works through pointers. The empty
 * handle structs are used only as pointer targets. The explicit-layout structs fix field offsets
 * and total sizes, so only the named fields are reachable and the bytes between them stay unnamed.
 * PCStruct heads two singly linked lists, of sites and of services, chained through pNext.
 * UpdateTreeView walks these lists, and DroppingImage relinks a site from one PC's list to
 * another's.
 */
using System.Runtime.InteropServices;

namespace WelriNix
{
    // Window, menu, icon, device context and tree item handles: opaque, handed out by the window system.
    internal struct HWND__ { }
    internal struct HMENU__ { }
    internal struct HICON__ { }
    internal struct HDC__ { }
    internal struct _TREEITEM { }

    /// <summary>Windows' SYSTEMTIME layout, which DosFromUnix fills.</summary>
    internal struct _SYSTEMTIME
    {
        /// <summary>
        /// Eight consecutive ushorts, 16 bytes in all, in year-to-millisecond order.
        /// </summary>
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    /// <summary>
    /// Find is 0, Replace is 1 and ReplaceAll is 2.
    /// </summary>
    internal enum FRT { Find, Replace, ReplaceAll }

    internal struct ModuleInfo { }

    /// <summary>
    /// 2728 is the offset of pSite (2720) plus 8 bytes, so the last field needs a pointer of at
    /// most 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 2728)]
    internal unsafe struct DeviceStruct
    {
        [FieldOffset(76)] public ushort DeviceCode;
        [FieldOffset(744)] public uint BaudRateNumerator;
        [FieldOffset(748)] public uint BaudRateDivisor;
        [FieldOffset(2028)] public ushort ModbusGroup;
        /// <summary>
        /// Points into the same kind of site record that PCStruct chains.
        /// </summary>
        [FieldOffset(2720)] public SiteStruct* pSite;
    }

    [StructLayout(LayoutKind.Explicit, Size = 680)]
    internal unsafe struct SiteStruct
    {
        /// <summary>
        /// Node sits at offset 0 because UpdateListView reads the first ushort behind each tree
        /// item's address as its node number.
        /// </summary>
        [FieldOffset(0)] public ushort Node;
        [FieldOffset(2)] public ushort Station;
        [FieldOffset(4)] public ushort Domain;
        /// <summary>
        /// Offset 6 is unnamed, and pNext begins at 8.
        /// </summary>
        [FieldOffset(8)] public SiteStruct* pNext;
        [FieldOffset(666)] public ushort ModbusSlaveID;
        /// <summary>
        /// The 4-byte CommBaud at 676 ends exactly at the struct's size of 680.
        /// </summary>
        [FieldOffset(676)] public uint CommBaud;
    }

    internal unsafe struct ServiceStruct
    {
        /// <summary>
        /// Node is declared first, so it sits at offset 0 like SiteStruct's Node, which
        /// UpdateListView relies on.
        /// </summary>
        public ushort Node, Station, Domain;
        public ServiceStruct* pNext;
    }

    internal unsafe struct PCStruct
    {
        public ushort Node, Station, Domain;
        public ServiceStruct* pService;
        public SiteStruct* pSite;
        /// <summary>
        /// New items are linked in at the head of a list, as DroppingImage does with pSite.
        /// </summary>
        public PCStruct* pNext;
    }

    [StructLayout(LayoutKind.Explicit, Size = 680)]
    internal struct DeviceInfo
    {
        [FieldOffset(0)] public ushort deviceType;
        [FieldOffset(4)] public uint SetupCapFlags;
        [FieldOffset(676)] public ushort IOModule2;
        /// <summary>
        /// IOModule1 at 678 fills the last 2 bytes of the 680.
        /// </summary>
        [FieldOffset(678)] public ushort IOModule1;
    }

    /// <summary>At 332 the address of the log size text, which atoul reads.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 344)]
    internal unsafe struct WelriNixStruct
    {
        [FieldOffset(2)] public ushort FlashInfo;
        [FieldOffset(332)] public sbyte* LogSize;
        /// <summary>
        /// The 4 bytes at 340 follow the 8-byte LogSize pointer, and 340 + 4 gives the size of 344.
        /// </summary>
        [FieldOffset(340)] public int LogPresent;
    }

    /// <summary>One entry of the table list, 0x204 bytes apart.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x204)]
    internal unsafe struct TableInfo
    {
        /// <summary>
        /// The handle's 8 bytes run to 0x107, so deviceCategory starts right after it, at 0x108.
        /// </summary>
        [FieldOffset(0x100)] public HWND__* hWndTable;
        [FieldOffset(0x108)] public ushort deviceCategory;
    }
}

namespace std
{
    // Holder of one owned pointer.
    internal unsafe struct unique_ptr<T> where T : unmanaged { public T* _Ptr; }
}
