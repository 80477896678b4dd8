// Stand-in for the Windows API (user32/kernel32) that Module1 calls: the Windows host, which Mono does not have.
// Each function and message number is mapped onto the Windows Forms controls that the program's start creates and
// registers here; handles are small numbers that this stand-in hands out.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WelriNix;

internal unsafe delegate int WindowProc(HWND__* hwnd, uint msg, uint wParam, int lParam);

internal unsafe partial class Module1
{
    static readonly List<object> s_objects = new List<object> { null };
    static readonly Dictionary<object, int> s_handleOf = new Dictionary<object, int>();
    static readonly Dictionary<object, int> s_idOf = new Dictionary<object, int>();
    static readonly Dictionary<object, WindowProc> s_procOf = new Dictionary<object, WindowProc>();
    static readonly Dictionary<uint, int> s_buttonState = new Dictionary<uint, int>();
    static readonly Dictionary<(int, uint), System.Windows.Forms.Timer> s_timers = new Dictionary<(int, uint), System.Windows.Forms.Timer>();

    /// <summary>The handle of a window, menu, tree item or icon, handed out on first use.</summary>
    internal static void* HandleOf(object item)
    {
        if (item == null)
            return null;
        lock (s_objects)
        {
            if (!s_handleOf.TryGetValue(item, out var handle))
            {
                handle = s_objects.Count;
                s_objects.Add(item);
                s_handleOf[item] = handle;
            }
            return (void*)handle;
        }
    }

    internal static T FromHandle<T>(void* handle) where T : class
    {
        lock (s_objects)
            return (nint)handle > 0 && (nint)handle < s_objects.Count ? s_objects[(int)handle] as T : null;
    }

    /// <summary>Registers a control as a window with its control id and window procedure.</summary>
    internal static HWND__* RegisterWindow(Control control, int id = 0, WindowProc proc = null)
    {
        var hwnd = (HWND__*)HandleOf(control);
        if (id != 0)
            s_idOf[control] = id;
        if (proc != null)
        {
            s_procOf[control] = proc;
            if (control is Form form)
                form.FormClosed += (s, e) => proc((HWND__*)HandleOf(form), 2, 0, 0);
        }
        return hwnd;
    }

    internal static void RegisterMenuItem(object item, int id) => s_idOf[item] = id;

    static int IdOf(object item) => item != null && s_idOf.TryGetValue(item, out var id) ? id : 0;

    static string Text(nint text) => text == 0 ? "" : new string((sbyte*)text);

    internal static int SendMessageA(HWND__* hWnd, uint Msg, uint wParam, nint lParam)
    {
        var target = FromHandle<object>(hWnd);
        if (target is Control control && control.InvokeRequired)
            return (int)control.Invoke(new Func<int>(() => SendMessageA(hWnd, Msg, wParam, lParam)));
        switch (target)
        {
            case ProgressBar bar:
                switch (Msg)
                {
                    // This returns 1, whereas Win32 returns the previous range packed into the
                    // result.
                    case 0x401:
                        bar.Value = Math.Min(bar.Value, (ushort)(lParam >> 16));
                        bar.Minimum = (ushort)lParam;
                        bar.Maximum = (ushort)(lParam >> 16);
                        return 1;
                    case 0x402:
                        var old = bar.Value;
                        bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, (int)wParam));
                        return old;
                    case 0x404:
                        bar.Step = (int)wParam;
                        return 1;
                    case 0x407:
                        return wParam != 0 ? bar.Minimum : bar.Maximum;
                    case 0x408:
                        return bar.Value;
                }
                break;
            case ToolStrip toolbar:
                foreach (ToolStripItem button in toolbar.Items)
                {
                    if ((uint)IdOf(button) != wParam)
                        continue;
                    if (Msg == 0x412)
                        return s_buttonState.TryGetValue(wParam, out var state) ? state : 4;
                    if (Msg == 0x411)
                    {
                        s_buttonState[wParam] = (int)lParam;
                        button.Enabled = (lParam & 4) != 0 && (lParam & 0x10) == 0;
                        button.Visible = (lParam & 8) == 0;
                        ((ToolStripButton)button).Checked = (lParam & 1) != 0;
                        return 1;
                    }
                }
                return -1;
            case ListView list:
                switch (Msg)
                {
                    case 0x1004:
                        return list.Items.Count;
                    case 0x101C:
                        if (wParam >= list.Columns.Count)
                            return 0;
                        list.Columns.RemoveAt((int)wParam);
                        return 1;
                    case 0x102C:
                        var checkState = list.CheckBoxes ? (list.Items[(int)wParam].Checked ? 2 : 1) << 12 : 0;
                        return checkState & (int)lParam;
                }
                break;
            case TreeView tree when Msg == 0x110A:
                var item = FromHandle<TreeNode>((void*)lParam);
                TreeNode next = null;
                switch (wParam)
                {
                    case 0:
                        next = tree.Nodes.Count > 0 ? tree.Nodes[0] : null;
                        break;
                    case 1:
                        next = item?.NextNode;
                        break;
                    case 3:
                        next = item?.Parent;
                        break;
                    case 4:
                        next = item == null ? (tree.Nodes.Count > 0 ? tree.Nodes[0] : null) : item.FirstNode;
                        break;
                }
                return (int)HandleOf(next);
            case ListBox listBox:
                if (Msg == 0x180)
                    return listBox.Items.Add(Text(lParam));
                if (Msg == 0x197)
                {
                    listBox.TopIndex = (int)wParam;
                    return 0;
                }
                break;
            case TextBoxBase edit:
                switch (Msg)
                {
                    case 0xC2:
                        edit.SelectedText = Text(lParam);
                        return 0;
                    case 0xC7:
                        edit.Undo();
                        return 1;
                    case 0x300:
                        edit.Cut();
                        return 0;
                    case 0x301:
                        edit.Copy();
                        return 0;
                    case 0x302:
                        edit.Paste();
                        return 0;
                    case 0x303:
                        edit.SelectedText = "";
                        return 0;
                }
                break;
            case MdiClient client:
                var frame = (Form)client.Parent;
                switch (Msg)
                {
                    // wParam is ignored here, so tiling is always vertical; Win32 picks the tiling
                    // direction from wParam.
                    case 0x226:
                        frame.LayoutMdi(MdiLayout.TileVertical);
                        return 0;
                    case 0x227:
                        frame.LayoutMdi(MdiLayout.Cascade);
                        return 0;
                    case 0x228:
                        frame.LayoutMdi(MdiLayout.ArrangeIcons);
                        return 0;
                }
                break;
        }
        if (target != null && s_procOf.TryGetValue(target, out var proc))
        {
            var result = proc(hWnd, Msg, wParam, (int)lParam);
            if (result != 0)
                return result;
        }
        if (Msg == 0x10 && target is Form window)
            window.Close();
        return 0;
    }

    internal static int SendDlgItemMessageA(HWND__* hDlg, int nIDDlgItem, uint Msg, uint wParam, nint lParam)
    {
        return SendMessageA(GetDlgItem(hDlg, nIDDlgItem), Msg, wParam, lParam);
    }

    internal static int SendDlgItemMessageA(HWND__* hDlg, int nIDDlgItem, uint Msg, uint wParam, sbyte* lParam)
    {
        return SendDlgItemMessageA(hDlg, nIDDlgItem, Msg, wParam, (nint)lParam);
    }

    internal static int PostMessageA(HWND__* hWnd, uint Msg, uint wParam, int lParam)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null || control.IsDisposed || !control.IsHandleCreated)
            return 0;
        control.BeginInvoke(new Action(() => SendMessageA(hWnd, Msg, wParam, lParam)));
        return 1;
    }

    /// <summary>
    /// nExitCode is ignored here and the message loop ends, whereas Win32 posts a quit message that
    /// carries the code.
    /// </summary>
    internal static void PostQuitMessage(int nExitCode) => Application.ExitThread();

    internal static HMENU__* GetMenu(HWND__* hWnd) => (HMENU__*)HandleOf(FromHandle<Form>(hWnd)?.Menu);

    internal static HMENU__* GetSubMenu(HMENU__* hMenu, int nPos)
    {
        var menu = FromHandle<Menu>(hMenu);
        return menu != null && nPos < menu.MenuItems.Count && menu.MenuItems[nPos].IsParent ? (HMENU__*)HandleOf(menu.MenuItems[nPos]) : null;
    }

    internal static int GetMenuItemCount(HMENU__* hMenu) => FromHandle<Menu>(hMenu)?.MenuItems.Count ?? -1;

    internal static uint GetMenuItemID(HMENU__* hMenu, int nPos)
    {
        var menu = FromHandle<Menu>(hMenu);
        if (menu == null || nPos >= menu.MenuItems.Count || menu.MenuItems[nPos].IsParent)
            return 0xFFFFFFFF;
        return (uint)IdOf(menu.MenuItems[nPos]);
    }

    static MenuItem FindMenuItem(Menu menu, uint id)
    {
        foreach (MenuItem item in menu.MenuItems)
        {
            var found = (uint)IdOf(item) == id ? item : FindMenuItem(item, id);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>MF_BYCOMMAND only: 1|2 grayed, 8 checked; 0xFFFFFFFF for no such item.</summary>
    internal static uint GetMenuState(HMENU__* hMenu, uint uId, uint uFlags)
    {
        var menu = FromHandle<Menu>(hMenu);
        var item = menu == null ? null : FindMenuItem(menu, uId);
        if (item == null)
            return 0xFFFFFFFF;
        return (item.Enabled ? 0u : 3u) | (item.Checked ? 8u : 0u);
    }

    /// <summary>
    /// flags is ignored, so first, last and check are always menu positions, whereas Win32 reads
    /// them as command ids or positions according to flags.
    /// </summary>
    internal static int CheckMenuRadioItem(HMENU__* hmenu, uint first, uint last, uint check, uint flags)
    {
        var menu = FromHandle<Menu>(hmenu);
        if (menu == null || last >= menu.MenuItems.Count)
            return 0;
        for (var i = first; i <= last; i++)
        {
            menu.MenuItems[(int)i].RadioCheck = true;
            menu.MenuItems[(int)i].Checked = i == check;
        }
        return 1;
    }

    /// <summary>GW_HWNDNEXT (2), GW_OWNER (4) and GW_CHILD (5); MDI children in the order of the frame's list.</summary>
    internal static HWND__* GetWindow(HWND__* hWnd, uint uCmd)
    {
        var control = FromHandle<Control>(hWnd);
        Control found = null;
        // Any other command gives null here; Win32 supports more commands.
        switch (uCmd)
        {
            case 2:
                if (control is Form child && child.MdiParent != null)
                {
                    var children = child.MdiParent.MdiChildren;
                    var index = Array.IndexOf(children, child);
                    found = index + 1 < children.Length ? children[index + 1] : null;
                }
                else if (control?.Parent != null)
                {
                    var index = control.Parent.Controls.IndexOf(control);
                    found = index + 1 < control.Parent.Controls.Count ? control.Parent.Controls[index + 1] : null;
                }
                break;
            case 4:
                found = (control as Form)?.Owner;
                break;
            case 5:
                if (control is MdiClient client)
                {
                    var children = ((Form)client.Parent).MdiChildren;
                    found = children.Length > 0 ? children[0] : null;
                }
                else if (control != null && control.Controls.Count > 0)
                {
                    found = control.Controls[0];
                }
                break;
        }
        return (HWND__*)HandleOf(found);
    }

    static Control FindChild(Control parent, int id)
    {
        foreach (Control child in parent.Controls)
        {
            var found = IdOf(child) == id ? child : FindChild(child, id);
            if (found != null)
                return found;
        }
        return null;
    }

    internal static HWND__* GetDlgItem(HWND__* hDlg, int nIDDlgItem)
    {
        var dialog = FromHandle<Control>(hDlg);
        return dialog == null ? null : (HWND__*)HandleOf(FindChild(dialog, nIDDlgItem));
    }

    internal static int DestroyWindow(HWND__* hWnd)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null || control.IsDisposed)
            return 0;
        if (control is Form form)
            form.Close();
        control.Dispose();
        return 1;
    }

    /// <summary>
    /// nResult is dropped and the window is destroyed at once, whereas Win32 hands nResult back as
    /// the result of the call that opened the dialog.
    /// </summary>
    internal static int EndDialog(HWND__* hDlg, int nResult) => DestroyWindow(hDlg);

    /// <summary>SW_HIDE (0) hides; every other command shows.</summary>
    internal static int ShowWindow(HWND__* hWnd, int nCmdShow)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null)
            return 0;
        var wasVisible = control.Visible;
        control.Visible = nCmdShow != 0;
        return wasVisible ? 1 : 0;
    }

    internal static int MoveWindow(HWND__* hWnd, int X, int Y, int nWidth, int nHeight, int bRepaint)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null)
            return 0;
        control.Bounds = new Rectangle(X, Y, nWidth, nHeight);
        if (bRepaint != 0)
            control.Invalidate();
        return 1;
    }

    internal static int SetWindowTextA(HWND__* hWnd, sbyte* lpString)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null)
            return 0;
        control.Text = Text((nint)lpString);
        return 1;
    }

    internal static int SetWindowTextA(HWND__* hWnd, nint lpString) => SetWindowTextA(hWnd, (sbyte*)lpString);

    internal static HWND__* SetFocus(HWND__* hWnd)
    {
        FromHandle<Control>(hWnd)?.Focus();
        return hWnd;
    }

    internal static HWND__* SetActiveWindow(HWND__* hWnd)
    {
        FromHandle<Form>(hWnd)?.Activate();
        return hWnd;
    }

    internal static int BringWindowToTop(HWND__* hWnd)
    {
        FromHandle<Control>(hWnd)?.BringToFront();
        return 1;
    }

    internal static int IsWindowVisible(HWND__* hWnd) => FromHandle<Control>(hWnd)?.Visible == true ? 1 : 0;

    internal static int IsWindowEnabled(HWND__* hWnd) => FromHandle<Control>(hWnd)?.Enabled == true ? 1 : 0;

    internal static int EnableWindow(HWND__* hWnd, int bEnable)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null)
            return 0;
        var wasDisabled = !control.Enabled;
        control.Enabled = bEnable != 0;
        return wasDisabled ? 1 : 0;
    }

    internal static int UpdateWindow(HWND__* hWnd)
    {
        FromHandle<Control>(hWnd)?.Update();
        return 1;
    }

    /// <summary>Each tick sends WM_TIMER (0x113) with the timer id to the window.</summary>
    internal static uint SetTimer(HWND__* hWnd, uint nIDEvent, uint uElapse)
    {
        KillTimer(hWnd, nIDEvent);
        var timer = new System.Windows.Forms.Timer { Interval = (int)uElapse };
        timer.Tick += (s, e) => SendMessageA(hWnd, 0x113, nIDEvent, 0);
        s_timers[((int)hWnd, nIDEvent)] = timer;
        timer.Start();
        return nIDEvent;
    }

    internal static int KillTimer(HWND__* hWnd, uint uIDEvent)
    {
        if (!s_timers.TryGetValue(((int)hWnd, uIDEvent), out var timer))
            return 0;
        s_timers.Remove(((int)hWnd, uIDEvent));
        timer.Dispose();
        return 1;
    }

    /// <summary>
    /// Both arguments are ignored and the system application icon is always returned; Win32 loads
    /// the named icon from the module's resources.
    /// </summary>
    internal static HICON__* LoadIconA(void* hInstance, sbyte* lpIconName) => (HICON__*)HandleOf(SystemIcons.Application);

    /// <summary>WAIT_OBJECT_0 (0) when signalled, WAIT_TIMEOUT (0x102) otherwise.</summary>
    internal static uint WaitForSingleObject(WaitHandle hHandle, uint dwMilliseconds)
    {
        return hHandle.WaitOne((int)dwMilliseconds) ? 0u : 0x102u;
    }

    /// <summary>The thread ends when its procedure returns, right after this call.</summary>
    internal static void _endthread()
    {
    }

    /// <summary>
    /// Fixed to false here, whereas Win32 reports the actual system.
    /// </summary>
    internal static bool IsWindowsServer() => false;

    /// <summary>This host reports itself as Windows 10.</summary>
    internal static bool IsWindowsVersionOrGreater(ushort wMajorVersion, ushort wMinorVersion, ushort wServicePackMajor)
    {
        // For example, (6, 3, 0) and (10, 0, 0) give true, while (10, 0, 1) and (11, 0, 0) give
        // false; Win32 compares against the version that is actually running.
        return wMajorVersion < 10 || wMajorVersion == 10 && wMinorVersion == 0 && wServicePackMajor == 0;
    }
}
