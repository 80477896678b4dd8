/*
 * Main builds the MDI frame with CreateMainWindow and runs it on an STA thread. Each menu item and
 * toolbar button sends message 273 to hwndMain, with its command id in wParam. MainWindowProc,
 * registered for that window, looks the id up in Commands and then refreshes the toolbar. The
 * network view's tree forwards its events to hwndNetView as messages. Selection and drag events
 * carry the codes that ProcessNotify switches on, and mouse events carry packed coordinates.
 * CreateDialogWindow builds a generic modeless dialog the same way, with one registered procedure
 * and controls addressed by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelriNix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(Module1.CreateMainWindow());
    }
}

internal unsafe partial class Module1
{
    /// <summary>
    /// Every handler has this signature: the low word of wParam, the high word, and lParam cast to
    /// a control handle.
    /// </summary>
    internal delegate int CommandHandler(HWND__* hwnd, ushort wCommand, ushort wNotify, HWND__* hwndCtrl);

    /// <summary>
    /// Several ids can share one handler, as the five edit ids do with CmdClip, so a handler must
    /// read wCommand to tell them apart.
    /// </summary>
    internal static readonly Dictionary<int, CommandHandler> Commands = new Dictionary<int, CommandHandler>
    {
        [40002] = CmdFileClose,
        [40101] = CmdClip, [40102] = CmdClip, [40103] = CmdClip, [40104] = CmdClip, [40105] = CmdClip,
        [40203] = CmdViewBoth, [40204] = CmdViewSites, [40205] = CmdViewGroups, [40206] = CmdViewSetup, [40207] = CmdViewData,
        [0xA042] = CmdRefresh,
        [40501] = CmdToolsTestSsh,
        [40601] = CmdWindowTile, [40602] = CmdWindowCascade, [40603] = CmdWindowIcons, [40604] = CmdWindowCloseAll,
    };

    /// <summary>
    /// Pairs of button text and command id; where no label exists, the text is the id itself.
    /// </summary>
    static readonly (string, int)[] s_toolbarButtons =
    {
        ("40008", 40008), ("Copy", 40103), ("40108", 40108), ("Both", 40203), ("Sites", 40204), ("Groups", 40205),
        ("Setup", 40206), ("Data", 40207), ("40301", 40301), ("40302", 40302), ("40401", 40401), ("40402", 40402),
        ("40403", 40403), ("40404", 40404),
    };

    /// <summary>The main window's procedure: WM_COMMAND to the command handlers, WM_DESTROY, WM_TIMER, WM_USER.</summary>
    internal static int MainWindowProc(HWND__* hwnd, uint uMessage, uint wParam, int lParam)
    {
        switch (uMessage)
        {
            case 273:
                // Only the low word picks the handler. For example, wParam 40103 finds CmdClip
                // with notify code 0. An id with no entry, such as the toolbar's 40008, runs no
                // handler here.
                if (Commands.TryGetValue((ushort)wParam, out var command))
                    command(hwnd, (ushort)wParam, (ushort)(wParam >> 16), (HWND__*)lParam);
                // The toolbar is refreshed after every 273 message, whether or not a handler ran.
                UpdateToolbar();
                return 0;
            case 2:
                return MsgDestroy(hwnd, uMessage, wParam, lParam);
            case 0x113:
                return MsgTimer(hwnd, uMessage, wParam, lParam);
            case 1024:
                return MsgUser(hwnd, uMessage, wParam, lParam);
            case 1025:
                return MsgUser1(hwnd, uMessage, wParam, lParam);
        }
        // Messages that no case handles also return 0.
        return 0;
    }

    /// <summary>
    /// Adds one drop-down menu, and returns it so the caller can set more properties, as the Window
    /// menu does with MdiList.
    /// </summary>
    static MenuItem AddMenu(Menu menu, string text, params (string Text, int Id)[] items)
    {
        var popup = menu.MenuItems.Add(text);
        foreach (var (itemText, id) in items)
        {
            // The foreach variable is new on each pass, so each lambda sends its own id. Separator
            // entries ("-") get id 0, which has no handler.
            var item = popup.MenuItems.Add(itemText, (s, e) => SendMessageA(hwndMain, 273, (uint)id, 0));
            RegisterMenuItem(item, id);
        }
        return popup;
    }

    /// <summary>
    /// Packs y into the high word and x into the low word. For example, x 300 and y 200 give 200 ×
    /// 65536 + 300 = 13107500. A negative coordinate keeps only its low 16 bits.
    /// </summary>
    static int PackPoint(int x, int y) => (ushort)y << 16 | (ushort)x;

    /// <summary>Creates the main window: menu, toolbar, status bar and the network view with its tree and list.</summary>
    internal static Form CreateMainWindow()
    {
        // IsMdiContainer must be set here, because it creates the MdiClient that the First() call
        // below looks up; without it, that call throws.
        var frame = new Form { Text = "WelriNix", IsMdiContainer = true, Size = new Size(900, 600), Menu = new MainMenu() };
        AddMenu(frame.Menu, "&File", ("&Close", 40002));
        AddMenu(frame.Menu, "&Edit", ("&Undo", 40101), ("Cu&t", 40102), ("&Copy", 40103), ("&Paste", 40104), ("Cl&ear", 40105));
        AddMenu(frame.Menu, "&View", ("&Both", 40203), ("&Sites", 40204), ("&Groups", 40205), ("-", 0), ("Se&tup", 40206),
            ("&Data", 40207), ("-", 0), ("&Refresh", 0xA042));
        AddMenu(frame.Menu, "&Tools", ("Test &SSH...", 40501));
        // With MdiList set, the Window menu also lists the open child windows.
        AddMenu(frame.Menu, "&Window", ("&Tile", 40601), ("&Cascade", 40602), ("&Arrange Icons", 40603), ("Close &All", 40604)).MdiList = true;

        var toolbar = new ToolStrip();
        foreach (var (text, id) in s_toolbarButtons)
        {
            var button = new ToolStripButton(text);
            button.Click += (s, e) => SendMessageA(hwndMain, 273, (uint)id, 0);
            toolbar.Items.Add(button);
            RegisterMenuItem(button, id);
        }
        var status = new StatusStrip();
        status.Items.Add(new ToolStripStatusLabel(DefaultStatusMessage()) { Spring = true, TextAlign = ContentAlignment.MiddleLeft });
        frame.Controls.Add(toolbar);
        frame.Controls.Add(status);
        // The menus and buttons already built read hwndMain only when clicked, so registering the
        // frame after them is enough.
        hwndMain = RegisterWindow(frame, 0, MainWindowProc);
        hwndMDIClient = RegisterWindow(frame.Controls.OfType<MdiClient>().First());
        hWndToolbar = RegisterWindow(toolbar);
        hwndStatusBar = RegisterWindow(status);

        var netView = new Form { Text = "Network", MdiParent = frame, ControlBox = false };
        var tree = new TreeView { HideSelection = false };
        var list = new ListView { View = View.Details };
        list.Columns.Add("Name", 200);
        netView.Controls.Add(tree);
        netView.Controls.Add(list);
        hwndNetView = RegisterWindow(netView, 0, NetworkViewer);
        // The tree's id, 1001, must match the wParam that its event forwarders send below.
        hwndTreeCtrl = RegisterWindow(tree, 1001);
        hwndListCtrl = RegisterWindow(list, 1002);
        // Forwards the resize to the network view, with the new client width and height packed by
        // PackPoint.
        netView.Resize += (s, e) => SendMessageA(hwndNetView, 5, 0, PackPoint(netView.ClientSize.Width, netView.ClientSize.Height));
        // Passes the selection change as notify code -402, which ProcessNotify answers by posting
        // message 1024 to the view.
        tree.AfterSelect += (s, e) => SendMessageA(hwndNetView, 78, 1001, -402);
        tree.ItemDrag += (s, e) =>
        {
            // The dragged item is selected first because ProcessNotify takes the drag item from
            // SelectedNode. Without this step, a drag would start from the previous selection. The
            // selection change also sends its own -402 before the -407.
            tree.SelectedNode = (TreeNode)e.Item;
            SendMessageA(hwndNetView, 78, 1001, -407);
        };
        tree.MouseMove += (s, e) => SendMessageA(hwndNetView, 512, 0, PackPoint(e.X, e.Y));
        tree.MouseUp += (s, e) => SendMessageA(hwndNetView, 514, 0, PackPoint(e.X, e.Y));
        frame.MdiChildActivate += (s, e) => UpdateToolbar();
        // Setup that needs the windows on screen waits for Load. UpdateTreeView fills the tree
        // from the FirstPC list and then the list view.
        frame.Load += (s, e) =>
        {
            netView.Show();
            netView.Bounds = new Rectangle(0, 0, 600, 350);
            UpdateMenuCheck(hwndMain);
            UpdateTreeView(0, 0);
            UpdateToolbar();
            ResetStatusBar();
        };
        return frame;
    }

    /// <summary>
    /// The program's plain dialog: Cancel (2), a progress bar (0x4E9), two lists (1184, 1243) and a text (1258).
    /// Shown modeless with its procedure, which gets WM_INITDIALOG with lParam; WM_COMMAND carries the button's id.
    /// </summary>
    internal static HWND__* CreateDialogWindow(WindowProc dialogProc, int lParam)
    {
        // The controls have fixed positions and sizes in a fixed-size dialog, so none of them move
        // when the dialog changes size.
        var dialog = new Form { Size = new Size(420, 330), FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false };
        var cancel = new Button { Text = "Cancel", Location = new Point(320, 260) };
        var progress = new ProgressBar { Location = new Point(10, 10), Width = 390 };
        var diagList = new ListBox { Location = new Point(10, 40), Size = new Size(190, 180) };
        var scriptList = new ListBox { Location = new Point(210, 40), Size = new Size(190, 180) };
        var text = new Label { Location = new Point(10, 230), Width = 390 };
        dialog.Controls.AddRange(new Control[] { cancel, progress, diagList, scriptList, text });
        // The dialog is registered before its controls, so the handle is ready when Cancel's click
        // handler uses it.
        var hDlg = RegisterWindow(dialog, 0, dialogProc);
        RegisterWindow(cancel, 2);
        RegisterWindow(progress, 0x4E9);
        RegisterWindow(diagList, 1184);
        RegisterWindow(scriptList, 1243);
        RegisterWindow(text, 1258);
        // Cancel sends 273 with id 2 to the dialog's own procedure, not to MainWindowProc.
        cancel.Click += (s, e) => SendMessageA(hDlg, 273, 2, 0);
        dialog.Show(FromHandle<Form>(hwndMain));
        // The init message goes after Show and after every control is registered, so the procedure
        // can reach each control by id. Because the dialog is modeless, the handle is returned at
        // once.
        SendMessageA(hDlg, 272, 0, lParam);
        return hDlg;
    }
}
