using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WelriNix;

internal unsafe partial class Module1
{
    // Windows of the program, set by the start.
    internal static HWND__* hwndMain, hwndMDIClient, hwndNetView, hwndTreeCtrl, hwndListCtrl, hWndToolbar, hwndStatusBar;
    internal static HWND__* hWndProgressbar, hDlgAbort, hInfoDlg, workerDlg;
    internal static void* hInst;

    internal static int ViewBy, ViewType, SecurityLevel, OperationMode, ScriptMode, bAbort, ShutDown, MainWindowDisabled;
    internal static int NewInterface, g_fDragging, CSVSeparator, FileTypeIndex, FixedIONToken, productCode;

    internal static DeviceInfo* DI;
    internal static PCStruct* FirstPC;
    internal static TableInfo* Table;
    internal static int MaxTables;

    internal static EventWaitHandle StopTerminal;
    internal static Thread terminalThread;

    internal static int ModbusDeviceType, ModbusFileNum, ModbusIOFeatures;
    internal static ushort ModbusNomFreq;
    internal static uint ModbusFileAddr, ModbusRegisterOffset;

    /// <summary>The program's settings file.</summary>
    internal static string IniFile => Path.Combine(Utilities.StateDirectory, "WelriNix.ini");

    static TreeNode s_dragItem, s_dropTarget;

    internal static uint GetStringLength(sbyte* String)
    {
        var end = String;
        while (end != null && *end != 0)
            end++;
        return (uint)(end - String);
    }

    internal static void MemoryCopy(sbyte* Destination, sbyte* Source, uint Count) => Buffer.MemoryCopy(Source, Destination, Count, Count);

    /// <summary>The first c in the string, the terminator included; null when there is none.</summary>
    internal static sbyte* strchr(sbyte* String, int c)
    {
        for (; *String != (sbyte)c; String++)
            if (*String == 0)
                return null;
        return String;
    }

    /// <summary>The last c in the string; null when there is none.</summary>
    internal static sbyte* strrchr(sbyte* String, int c)
    {
        sbyte* last = null;
        for (; *String != 0; String++)
            if (*String == (sbyte)c)
                last = String;
        return last;
    }

    /// <summary>The number that the text starts with, after blanks; 0 when there is none.</summary>
    internal static double atof(sbyte* String)
    {
        var number = Regex.Match(new string(String), @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?").Value;
        return number.Length == 0 ? 0 : double.Parse(number, CultureInfo.InvariantCulture);
    }

    /// <summary>The unsigned decimal number that the text at String starts with.</summary>
    internal static uint atoul(nint String)
    {
        uint value = 0;
        for (var digit = (sbyte*)String; digit != null && IsDigitChar((byte)*digit) != 0; digit++)
            value = value * 10 + (uint)(*digit - 48);
        return value;
    }

    internal static int IsDigitChar(byte ch) => ch >= 48 && ch <= 57 ? 1 : 0;

    /// <summary>Frees what the program allocated with Marshal.AllocHGlobal.</summary>
    internal static void delete(nint Ptr, uint Size) => Marshal.FreeHGlobal(Ptr);

    internal static void CenterDialog(HWND__* hDlg)
    {
        var dialog = FromHandle<Form>(hDlg);
        var frame = FromHandle<Form>(hwndMain)?.Bounds ?? Screen.PrimaryScreen.WorkingArea;
        dialog.StartPosition = FormStartPosition.Manual;
        dialog.Location = new Point(frame.Left + (frame.Width - dialog.Width) / 2, frame.Top + (frame.Height - dialog.Height) / 2);
    }

    /// <summary>Gives the dialog's buttons the look of the interface in use.</summary>
    internal static void CheckControls(HWND__* hDlg)
    {
        foreach (Control control in FromHandle<Form>(hDlg).Controls)
            if (control is ButtonBase button)
                button.FlatStyle = NewInterface != 0 ? FlatStyle.System : FlatStyle.Standard;
    }

    internal static string DefaultStatusMessage() => "Ready";

    /// <summary>Sets the text of a status bar part; any other text than the default is reset by timer 701.</summary>
    internal static void UpdateStatusBar(string Text, int Part, int Type)
    {
        FromHandle<StatusStrip>(hwndStatusBar).Items[Part].Text = Text;
        if (Text != DefaultStatusMessage())
            SetTimer(hwndMain, 701u, 5000u);
    }

    internal static void Pause(uint Milliseconds) => Thread.Sleep((int)Milliseconds);

    internal static void RefreshWindow(HWND__* hWnd) => FromHandle<Control>(hWnd)?.Refresh();

    internal static int GetNumColumns(HWND__* hList) => FromHandle<ListView>(hList).Columns.Count;

    internal static int ListView_GetItemParam(HWND__* hList, int Index) => (int)FromHandle<ListView>(hList).Items[Index].Tag;

    /// <summary>Clears the handle of a thread that has finished.</summary>
    internal static Thread ResetThread(Thread Thread) => null;

    static TreeNode AddNetworkItem(TreeNodeCollection nodes, string kind, ushort node, ushort station, ushort domain, void* address)
    {
        var item = nodes.Add(kind, string.Format("{0} {1}.{2}.{3}", kind, domain, station, node));
        item.Tag = (nint)address;
        return item;
    }

    /// <summary>
    /// Rebuilds the tree from the network list: each PC with its sites (ViewBy 0 or 1) and its groups of services
    /// (ViewBy 0 or 2). After a switch from the other single view (FromOtherView) the old selection does not exist.
    /// </summary>
    internal static void UpdateTreeView(int FromOtherView, int Reserved)
    {
        var tree = FromHandle<TreeView>(hwndTreeCtrl);
        var selected = FromOtherView == 0 && tree.SelectedNode != null ? (nint)tree.SelectedNode.Tag : 0;
        var mask = GetViewMask(ViewBy);
        tree.BeginUpdate();
        tree.Nodes.Clear();
        for (var pc = FirstPC; pc != null; pc = pc->pNext)
        {
            var pcItem = AddNetworkItem(tree.Nodes, "PC", pc->Node, pc->Station, pc->Domain, pc);
            if ((mask & 1) != 0)
                for (var site = pc->pSite; site != null; site = site->pNext)
                    AddNetworkItem(pcItem.Nodes, "Site", site->Node, site->Station, site->Domain, site);
            if ((mask & 2) != 0)
                for (var service = pc->pService; service != null; service = service->pNext)
                    AddNetworkItem(pcItem.Nodes, "Group", service->Node, service->Station, service->Domain, service);
        }
        tree.ExpandAll();
        tree.EndUpdate();
        foreach (var node in AllNodes(tree.Nodes))
            if ((nint)node.Tag == selected)
                tree.SelectedNode = node;
        UpdateListView();
    }

    internal static System.Collections.Generic.IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (var child in AllNodes(node.Nodes))
                yield return child;
        }
    }

    /// <summary>Lists the items under the selected tree item, each with its node number as item data.</summary>
    internal static void UpdateListView()
    {
        var list = FromHandle<ListView>(hwndListCtrl);
        var selected = FromHandle<TreeView>(hwndTreeCtrl).SelectedNode;
        list.Items.Clear();
        if (selected == null)
            return;
        foreach (TreeNode child in selected.Nodes)
            list.Items.Add(new ListViewItem(child.Text) { Tag = (int)*(ushort*)(nint)child.Tag });
    }

    /// <summary>Tree notifications to the network view; lParam is the notification code.</summary>
    internal static int ProcessNotify(HWND__* hDlg, uint uMessage, uint wParam, int lParam)
    {
        switch (lParam)
        {
            case -402: // TVN_SELCHANGED
                PostMessageA(hDlg, 1024u, 0u, 0);
                break;
            case -407: // TVN_BEGINDRAG
                s_dragItem = FromHandle<TreeView>(hwndTreeCtrl).SelectedNode;
                g_fDragging = s_dragItem != null && s_dragItem.Name == "Site" ? 1 : 0;
                break;
        }
        return 0;
    }

    static TreeNode NodeUnderCursor()
    {
        var tree = FromHandle<TreeView>(hwndTreeCtrl);
        return tree.GetNodeAt(tree.PointToClient(Cursor.Position));
    }

    /// <summary>Highlights the item under the cursor as the drop target.</summary>
    internal static void DraggingImage(HWND__* hDlg)
    {
        if (s_dropTarget != null)
            s_dropTarget.BackColor = Color.Empty;
        s_dropTarget = NodeUnderCursor();
        if (s_dropTarget != null)
            s_dropTarget.BackColor = SystemColors.Highlight;
    }

    /// <summary>Ends the drag: a site dropped on another PC, or on an item of it, moves to that PC.</summary>
    internal static void DroppingImage(HWND__* hDlg)
    {
        g_fDragging = 0;
        if (s_dropTarget != null)
            s_dropTarget.BackColor = Color.Empty;
        var target = NodeUnderCursor();
        while (target?.Parent != null)
            target = target.Parent;
        var from = (PCStruct*)(nint)s_dragItem.Parent.Tag;
        var to = (PCStruct*)(nint)target?.Tag;
        if (to == null || to == from)
            return;
        var site = (SiteStruct*)(nint)s_dragItem.Tag;
        var link = &from->pSite;
        while (*link != site)
            link = &(*link)->pNext;
        *link = site->pNext;
        site->pNext = to->pSite;
        to->pSite = site;
        UpdateTreeView(0, 0);
    }

    /// <summary>Saves the view settings (Section 1) to the program's settings file.</summary>
    internal static int WriteINIFile(int Section)
    {
        File.WriteAllText(IniFile, string.Format("[View]\r\nViewBy={0}\r\nViewType={1}\r\n", ViewBy, ViewType));
        return 1;
    }

    /// <summary>Closes every window of the frame but the network view.</summary>
    internal static int CmdWindowCloseAll(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl)
    {
        foreach (var child in FromHandle<Form>(hwndMain).MdiChildren)
            if (child != FromHandle<Form>(hwndNetView))
                child.Close();
        return 0;
    }

    internal static HWND__* GetActiveMDIChild() => (HWND__*)HandleOf(FromHandle<Form>(hwndMain)?.ActiveMdiChild);

    static TextBoxBase FindEdit(Control parent)
    {
        foreach (Control child in parent.Controls)
            if ((child as TextBoxBase ?? FindEdit(child)) is TextBoxBase edit)
                return edit;
        return null;
    }

    /// <summary>The edit control of the active window, or null.</summary>
    internal static HWND__* GetEditWindow(int Reserved)
    {
        var active = FromHandle<Form>(GetActiveMDIChild());
        return active == null ? null : (HWND__*)HandleOf(FindEdit(active));
    }

    static Regex SearchPattern(sbyte* szFind, int fMatchCase, int fWholeWord)
    {
        var pattern = Regex.Escape(new string(szFind));
        return new Regex(fWholeWord != 0 ? @"\b" + pattern + @"\b" : pattern, fMatchCase != 0 ? RegexOptions.None : RegexOptions.IgnoreCase);
    }

    /// <summary>Selects the next match in the edit window, down or up from the selection (or from the start); 1 when found.</summary>
    internal static int Find(sbyte* szFind, int fDown, int fMatchCase, int fWholeWord, int fFromStart)
    {
        var edit = FromHandle<TextBoxBase>(GetEditWindow(0));
        if (edit == null)
            return 0;
        var pattern = SearchPattern(szFind, fMatchCase, fWholeWord);
        Match found = null;
        if (fDown != 0)
        {
            found = pattern.Match(edit.Text, fFromStart != 0 ? 0 : edit.SelectionStart + edit.SelectionLength);
        }
        else
        {
            foreach (Match match in pattern.Matches(edit.Text))
                if (match.Index < edit.SelectionStart)
                    found = match;
        }
        if (found == null || !found.Success)
            return 0;
        edit.Select(found.Index, found.Length);
        return 1;
    }

    /// <summary>Replaces every match in the edit window; returns how many were replaced.</summary>
    internal static int ReplaceAll(sbyte* szFind, sbyte* szReplace, int fMatchCase, int fWholeWord)
    {
        var edit = FromHandle<TextBoxBase>(GetEditWindow(0));
        if (edit == null)
            return 0;
        var pattern = SearchPattern(szFind, fMatchCase, fWholeWord);
        var count = pattern.Matches(edit.Text).Count;
        var replacement = new string(szReplace);
        edit.Text = pattern.Replace(edit.Text, m => replacement);
        return count;
    }

    /// <summary>Items that the security level (4 and up edits) does not allow are grayed.</summary>
    internal static void UpdateSecurityRight(HWND__* hTreeCtrl, _TREEITEM* hti)
    {
        FromHandle<TreeNode>(hti).ForeColor = SecurityLevel >= 4 ? SystemColors.WindowText : SystemColors.GrayText;
    }

    internal static void RestoreDialog(HWND__* hDlg, int Reserved)
    {
        var dialog = FromHandle<Form>(hDlg);
        dialog.WindowState = FormWindowState.Normal;
        dialog.Visible = true;
    }

    internal static void HideDialog(HWND__* hDlg) => FromHandle<Form>(hDlg).Visible = false;

    /// <summary>
    /// Firmware text "…V&lt;major&gt;.&lt;build&gt;…" (e.g. "7650V5.2010"): major in the high word, build in the low 15 bits;
    /// 0 when there is no version.
    /// </summary>
    internal static uint Decode_ION_Version(sbyte* FirmwareString)
    {
        var match = Regex.Match(new string(FirmwareString), @"V(\d+)\.(\d+)");
        return match.Success ? uint.Parse(match.Groups[1].Value) << 16 | uint.Parse(match.Groups[2].Value) & 0x7FFF : 0;
    }

    /// <summary>The window (fPrintArea 1) or its client area (2) as an image; null for any other area.</summary>
    internal static Bitmap CopyWindowToDIB(HWND__* hWnd, ushort fPrintArea)
    {
        var control = FromHandle<Control>(hWnd);
        if (control == null || fPrintArea < 1 || fPrintArea > 2)
            return null;
        var image = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(image, new Rectangle(0, 0, control.Width, control.Height));
        if (fPrintArea == 1)
            return image;
        var area = control.RectangleToScreen(control.ClientRectangle);
        var origin = control.Parent == null ? control.Location : control.Parent.PointToScreen(control.Location);
        area.Offset(-origin.X, -origin.Y);
        using (image)
            return image.Clone(Rectangle.Intersect(area, new Rectangle(Point.Empty, image.Size)), image.PixelFormat);
    }

    internal static void DestroyDIB(Bitmap hDIB) => hDIB.Dispose();
}
