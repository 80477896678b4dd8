/*
 * Tests drive Module1's window layer from the test thread: the MDI frame, the network tree and
 * list, dialogs, the status bar and helper routines. Each UI step runs through the fixture's Ui
 * call, and menu commands are sent as one message number carrying an item id. Module1 exposes raw
 * handles and native-style structs, which the tests map to WinForms objects with FromHandle and
 * HandleOf, so each check can look at the handle and at the control. BuildNetwork fills
 * Module1.FirstPC with a small linked list of PCs, sites and groups from which the tree is
 * rebuilt. Child windows a test opens are closed again by CloseChildren or the close-all command,
 * leaving the network view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelriNix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the same xUnit collection as the SSH tests, so they share one WindowFixture and never
    /// run in parallel with each other.
    /// </summary>
    [Collection("window")]
    public unsafe class WelriNixWindowTests
    {
        readonly WindowFixture _w;

        public WelriNixWindowTests(WindowFixture w)
        {
            _w = w;
        }

        /// <summary>
        /// Handles are carried as nint because pointer types cannot be generic arguments of _w.Ui;
        /// H turns them back into window pointers.
        /// </summary>
        static HWND__* H(nint handle) => (HWND__*)handle;

        /// <summary>
        /// Sends message 273 to the main frame with the command id as wParam; callers wrap it in
        /// _w.Ui so it runs on the UI thread.
        /// </summary>
        static void Command(int id) => Module1.SendMessageA(Module1.hwndMain, 273, (uint)id, 0);

        /// <summary>
        /// These resolve the control from Module1's current handle on each access.
        /// </summary>
        Form NetView => Module1.FromHandle<Form>(Module1.hwndNetView);
        TreeView Tree => Module1.FromHandle<TreeView>(Module1.hwndTreeCtrl);
        ListView List => Module1.FromHandle<ListView>(Module1.hwndListCtrl);

        /// <summary>
        /// Builds the child on the UI thread, makes it an MDI child of the frame, and registers it
        /// so Module1 knows its handle before it is shown and activated.
        /// </summary>
        Form OpenChild(string text, Control content = null)
        {
            return _w.Ui(() =>
            {
                var child = new Form { Text = text, MdiParent = _w.Frame };
                if (content != null)
                    child.Controls.Add(content);
                Module1.RegisterWindow(child);
                child.Show();
                child.Activate();
                return child;
            });
        }

        /// <summary>
        /// The network view is the frame's permanent child, so it is excluded.
        /// </summary>
        void CloseChildren() => _w.Ui(() =>
        {
            foreach (var child in _w.Frame.MdiChildren.Where(c => c != NetView))
                child.Close();
        });

        /// <summary>PC 1.1.1 with site 1.2.10 and group 1.1.5; PC 1.3.2 with site 1.4.20.</summary>
        static PCStruct* BuildNetwork()
        {
            // The nodes come from WindowFixture.Alloc, so they can be linked by pointer the way
            // Module1 walks them.
            var pc = WindowFixture.Alloc<PCStruct>();
            *pc = new PCStruct { Node = 1, Station = 1, Domain = 1 };
            pc->pSite = WindowFixture.Alloc<SiteStruct>();
            pc->pSite->Node = 10; pc->pSite->Station = 2; pc->pSite->Domain = 1;
            pc->pService = WindowFixture.Alloc<ServiceStruct>();
            *pc->pService = new ServiceStruct { Node = 5, Station = 1, Domain = 1 };
            var second = WindowFixture.Alloc<PCStruct>();
            *second = new PCStruct { Node = 2, Station = 3, Domain = 1 };
            second->pSite = WindowFixture.Alloc<SiteStruct>();
            second->pSite->Node = 20; second->pSite->Station = 4; second->pSite->Domain = 1;
            // Chains the second PC after the first; each PC has its own one-element site list.
            pc->pNext = second;
            return pc;
        }

        [Fact]
        public void StartOpensTheFrameWithNetworkViewMenuToolbarAndStatus()
        {
            _w.Ui(() =>
            {
                Assert.True(_w.Frame.IsMdiContainer && _w.Frame.Visible);
                Assert.Contains(NetView, _w.Frame.MdiChildren);
                Assert.Same(NetView, Tree.Parent);
                // The first status item shows "Ready" when no message is active.
                Assert.Equal("Ready", _w.Frame.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                var view = _w.Frame.Menu.MenuItems[2];
                // The View submenu at position 2 starts with command 40203, the id that selects
                // ViewBy 0 in the theory below.
                Assert.Equal(40203u, Module1.GetMenuItemID(Module1.GetSubMenu(Module1.GetMenu(Module1.hwndMain), 2), 0));
                // ViewBy marks items 0–2 and ViewType marks items 4–5, hence the offset of 4.
                Assert.True(view.MenuItems[Module1.ViewBy].Checked && view.MenuItems[Module1.ViewType + 4].Checked);
            });
        }

        /// <summary>
        /// Each row gives the command id, the expected ViewBy and ViewType, and the tree's node
        /// names in depth-first order. Commands 40203–40205 set ViewBy to 0, 1 or 2; 40206 and
        /// 40207 set ViewType to 0 or 1.
        /// </summary>
        [Theory]
        [InlineData(40203, 0, 0, "PC,Site,Group,PC,Site")]
        [InlineData(40204, 1, 0, "PC,Site,PC,Site")]
        [InlineData(40205, 2, 0, "PC,Group,PC")]
        [InlineData(40206, 0, 0, "PC,Site,Group,PC,Site")]
        [InlineData(40207, 0, 1, "PC,Site,Group,PC,Site")]
        public void ViewCommandsMoveMarksButtonsRebuildTreeAndSaveSetting(int id, int viewBy, int viewType, string tree)
        {
            Module1.FirstPC = BuildNetwork();
            _w.Ui(() =>
            {
                // Presets a different value so the command must change it. For a ViewBy command
                // the preset is (viewBy + 1) % 3, so 40205 starts from 0. For a ViewType command
                // it is flipped, so 40206 starts from 1.
                var byCommand = id < 40206;
                Module1.ViewBy = byCommand ? (viewBy + 1) % 3 : viewBy;
                Module1.ViewType = byCommand ? viewType : 1 - viewType;
            });
            // This extra child shows whether the command closes windows; only 40206 does.
            var other = OpenChild("other");
            _w.Ui(() => Command(id));
            _w.Ui(() =>
            {
                Assert.Equal(viewBy, Module1.ViewBy);
                Assert.Equal(viewType, Module1.ViewType);
                var view = _w.Frame.Menu.MenuItems[2];
                // Checks that the mark moved onto the expected item and off the next one in its
                // group.
                Assert.True(view.MenuItems[viewBy].Checked && !view.MenuItems[(viewBy + 1) % 3].Checked);
                Assert.True(view.MenuItems[4 + viewType].Checked && !view.MenuItems[5 - viewType].Checked);
                // The toolbar is the first ToolStrip that is not the status strip. Exactly two
                // buttons are checked: one for the view-by group and one for the view-type group.
                var buttons = _w.Frame.Controls.OfType<ToolStrip>().First(t => !(t is StatusStrip)).Items.Cast<ToolStripButton>();
                Assert.True(buttons.Single(b => b.Text == new[] { "Both", "Sites", "Groups" }[viewBy]).Checked);
                Assert.True(buttons.Single(b => b.Text == new[] { "Setup", "Data" }[viewType]).Checked);
                Assert.Equal(2, buttons.Count(b => b.Checked));
                // With ViewBy 0 the tree lists PC 1.1.1 with its site and group, then PC 1.3.2
                // with its site: "PC,Site,Group,PC,Site". Sites-only and groups-only views drop
                // the other kind.
                Assert.Equal(tree, string.Join(",", Module1.AllNodes(Tree.Nodes).Select(n => n.Name)));
                Assert.Equal(id == 40206, other.IsDisposed);
            });
            // The setting is written to IniFile as consecutive ViewBy and ViewType lines joined by
            // CRLF.
            Assert.Contains("ViewBy=" + viewBy + "\r\nViewType=" + viewType, File.ReadAllText(Module1.IniFile));
            CloseChildren();
        }

        [Fact]
        public void WindowCommandsTileCascadeArrangeAndCloseAll()
        {
            var a = OpenChild("a");
            var b = OpenChild("b");
            // Commands 40601 and 40602 rearrange the children; Settle lets the layout finish
            // before positions are compared.
            _w.Ui(() => Command(40601));
            _w.Settle();
            _w.Ui(() => Assert.NotEqual(a.Left, b.Left));
            _w.Ui(() => Command(40602));
            _w.Settle();
            _w.Ui(() => Assert.True(a.Left != b.Left && a.Top != b.Top && a.Width == b.Width));
            // Both windows are minimized and one is moved, so command 40603 works on icons; the
            // test checks only that both stay minimized.
            _w.Ui(() =>
            {
                a.WindowState = FormWindowState.Minimized;
                b.WindowState = FormWindowState.Minimized;
                a.Location = new Point(300, 10);
                Command(40603);
            });
            _w.Ui(() => Assert.True(a.WindowState == FormWindowState.Minimized && b.WindowState == FormWindowState.Minimized));
            // Command 40604 closes every child but the network view.
            _w.Ui(() => Command(40604));
            _w.Ui(() =>
            {
                Assert.True(a.IsDisposed && b.IsDisposed);
                Assert.Equal(new[] { NetView }, _w.Frame.MdiChildren);
            });
        }

        [Fact]
        public void FileCloseClosesTheActiveWindow()
        {
            var a = OpenChild("a");
            var b = OpenChild("b");
            // b is activated explicitly so command 40002 targets it and not a.
            _w.Ui(() => b.Activate());
            _w.Ui(() => Command(40002));
            _w.Ui(() => Assert.True(b.IsDisposed && !a.IsDisposed));
            CloseChildren();
        }

        [Fact]
        public void RefreshPostsToTheTableWindowOfItsCategory()
        {
            var received = new List<(uint, uint)>();
            var table = OpenChild("table");
            // The window procedure records each message and its wParam and returns 0; the handle
            // is returned as nint to leave the lambda.
            var hTable = _w.Ui(() => (nint)Module1.RegisterWindow(table, 0, (h, m, wp, lp) =>
            {
                received.Add((m, wp));
                return 0;
            }));
            // Two TableInfo slots. Slot 0 is zeroed and has no window, so the refresh scan must
            // skip it; slot 1 points at the test window with category 2.
            var entries = (TableInfo*)System.Runtime.InteropServices.Marshal.AllocHGlobal(2 * 0x204);
            entries[0] = default;
            entries[1] = new TableInfo { hWndTable = H(hTable), deviceCategory = 2 };
            Module1.Table = entries;
            Module1.MaxTables = 2;
            // The refresh posts rather than sends, so Pump must run before received holds (1028,
            // 1).
            _w.Ui(() => Command(0xA042));
            _w.Pump();
            Assert.Contains((1028u, 1u), received);
            received.Clear();
            // With category 3 nothing is posted, so refresh reaches only tables of its own
            // category.
            entries[1].deviceCategory = 3;
            _w.Ui(() => Command(0xA042));
            _w.Pump();
            Assert.Empty(received);
            // Cleared so later code does not read the two slots set up here.
            Module1.Table = null;
            CloseChildren();
        }

        [Fact]
        public void EditCommandsWorkOnTheActiveEditWindow()
        {
            var edit = new TextBox { Multiline = true };
            OpenChild("edit", edit);
            _w.Ui(() =>
            {
                // GetEditWindow(0) returns the TextBox of the active child.
                Assert.True(Module1.GetEditWindow(0) == Module1.HandleOf(edit));
                edit.Text = "alpha beta";
                edit.Select(0, 6);
                // Command 40105 removes the selected "alpha " and 40101 restores it. Commands
                // 40103 and 40102 then remove the selected "beta" while keeping it, and 40104
                // inserts it at the caret: "betaalpha ".
                Command(40105);
                Assert.Equal("beta", edit.Text);
                Command(40101);
                Assert.Equal("alpha beta", edit.Text);
                edit.Select(6, 4);
                Command(40103);
                Command(40102);
                Assert.Equal("alpha ", edit.Text);
                edit.Select(0, 0);
                Command(40104);
                Assert.Equal("betaalpha ", edit.Text);
            });
            CloseChildren();
        }

        [Fact]
        public void NetworkViewSplitsOnResizeFillsListOnSelectionAndMovesDroppedSite()
        {
            Module1.FirstPC = BuildNetwork();
            _w.Settle();
            _w.Ui(() =>
            {
                // Sites-only view, with the tree rebuilt and the view resized to 500 × 300.
                Module1.ViewBy = 1;
                Module1.UpdateTreeView(0, 0);
                NetView.ClientSize = new Size(500, 300);
            });
            _w.Ui(() =>
            {
                // The view splits evenly: the tree takes the left 250 pixels and the list the
                // right 250.
                Assert.Equal(new Rectangle(0, 0, 250, 300), Tree.Bounds);
                Assert.Equal(new Rectangle(250, 0, 250, 300), List.Bounds);
                // Selecting the first PC fills the list with its sites once messages are pumped.
                Tree.SelectedNode = Tree.Nodes[0];
            });
            _w.Pump();
            _w.Ui(() =>
            {
                Assert.Equal(new[] { "Site 1.2.10" }, List.Items.Cast<ListViewItem>().Select(i => i.Text));
                // The list item's parameter is the site's Node value, 10.
                Assert.Equal(10, Module1.ListView_GetItemParam(Module1.hwndListCtrl, 0));
                Tree.SelectedNode = Tree.Nodes[0].Nodes[0];
                // Message 78 with these arguments, sent while the site is selected, starts a drag
                // and sets g_fDragging to 1.
                Module1.SendMessageA(Module1.hwndNetView, 78, 1001, -407);
                Assert.Equal(1, Module1.g_fDragging);
                var target = Tree.Nodes[1];
                // Moves the real cursor over the second PC, so the mouse-move handler can hit-test
                // it; the sleep gives the move time to take effect.
                Cursor.Position = Tree.PointToScreen(new Point(target.Bounds.X + 5, target.Bounds.Y + 5));
            });
            Thread.Sleep(200);
            _w.Ui(() =>
            {
                // The mouse-move message highlights the drop target; message 514 drops the site
                // there and ends the drag.
                Module1.SendMessageA(Module1.hwndNetView, 512, 0, 0);
                Assert.Equal(SystemColors.Highlight, Tree.Nodes[1].BackColor);
                Module1.SendMessageA(Module1.hwndNetView, 514, 0, 0);
                Assert.Equal(0, Module1.g_fDragging);
            });
            // The site moved: the first PC has none, and the second PC's list now holds site 10
            // before its own site 20.
            Assert.True(Module1.FirstPC->pSite == null);
            Assert.Equal(10, Module1.FirstPC->pNext->pSite->Node);
            Assert.Equal(20, Module1.FirstPC->pNext->pSite->pNext->Node);
            _w.Ui(() => Assert.Equal(2, Tree.Nodes[1].Nodes.Count));
        }

        [Fact]
        public void TimedStatusMessageEndsThroughTheTimer()
        {
            _w.Ui(() =>
            {
                var status = _w.Frame.Controls.OfType<StatusStrip>().Single().Items[0];
                // A timed message stays until timer 701 fires. Its message restores "Ready" and
                // kills the timer, so a later KillTimer returns 0. ResetStatusBar restores "Ready"
                // directly.
                Module1.UpdateStatusBar("Copying", 0, 256);
                Assert.Equal("Copying", status.Text);
                Module1.SendMessageA(Module1.hwndMain, 0x113, 701, 0);
                Assert.Equal("Ready", status.Text);
                Assert.Equal(0, Module1.KillTimer(Module1.hwndMain, 701));
                Module1.UpdateStatusBar("Copying", 0, 256);
                Module1.ResetStatusBar();
                Assert.Equal("Ready", status.Text);
            });
        }

        [Fact]
        public void ClosingAMainWindowGoesThroughMsgDestroyAndEndsItsLoop()
        {
            // Runs on a separate thread with its own message loop, so closing this frame ends that
            // loop without touching the shared one.
            var ended = new Thread(() =>
            {
                var frame = new Form();
                Module1.RegisterWindow(frame, 0, Module1.MainWindowProc);
                frame.Shown += (s, e) => frame.Close();
                Application.Run(frame);
            });
            // Reset first, so the value 1 can come only from MainWindowProc handling the close.
            Module1.ShutDown = 0;
            ended.Start();
            Assert.True(ended.Join(TimeSpan.FromSeconds(30)));
            Assert.Equal(1, Module1.ShutDown);
        }

        [Fact]
        public void AbortDialogInitialisesAndEndsOnItsMessages()
        {
            var hDlg = _w.Ui(() => (nint)Module1.CreateDialogWindow(Module1.HHFAbortDlg, 0));
            _w.Ui(() =>
            {
                var dialog = Module1.FromHandle<Form>(H(hDlg));
                // The dialog is centred horizontally on the frame: with the frame at Left 100,
                // width 800 and the dialog 200 wide, Left = 100 + 300 = 400.
                Assert.Equal(_w.Frame.Left + (_w.Frame.Width - dialog.Width) / 2, dialog.Left);
                // Message 1025 ends the dialog; the second dialog is ended by clicking its control
                // 2.
                Module1.SendMessageA(H(hDlg), 1025, 0, 0);
                Assert.True(dialog.IsDisposed);
            });
            hDlg = _w.Ui(() => (nint)Module1.CreateDialogWindow(Module1.HHFAbortDlg, 0));
            _w.Ui(() => Module1.FromHandle<Button>(Module1.GetDlgItem(H(hDlg), 2)).PerformClick());
            _w.Ui(() => Assert.True(Module1.FromHandle<Form>(H(hDlg)).IsDisposed));
        }

        [Fact]
        public void TransferDialogDrivesItsProgressBarAndAbortsOnCancel()
        {
            // Counts message 1034 arriving at the worker dialog.
            var posted = 0;
            Module1.bAbort = 0;
            // The argument 3 becomes the progress bar's Maximum.
            var hDlg = _w.Ui(() => (nint)Module1.CreateDialogWindow(Module1.ShowFTPTransferDialog, 3));
            var worker = _w.Ui(() => (nint)Module1.CreateDialogWindow((h, m, wp, lp) =>
            {
                if (m == 1034)
                    posted++;
                return 0;
            }, 0));
            Module1.workerDlg = H(worker);
            _w.Ui(() =>
            {
                var bar = Module1.FromHandle<ProgressBar>(Module1.hWndProgressbar);
                Assert.Equal(3, bar.Maximum);
                // Each UpdateProgressBar steps by one: 0 to 1. UpdateProgressBarPos sets 3. A
                // further step at the maximum brings the value back to 0 and leaves Maximum at 3.
                Module1.UpdateProgressBar(Module1.hWndProgressbar);
                Assert.Equal(1, bar.Value);
                Module1.UpdateProgressBarPos(Module1.hWndProgressbar, 3);
                Assert.Equal(3, bar.Value);
                Assert.Equal(3, bar.Maximum);
                Module1.UpdateProgressBar(Module1.hWndProgressbar);
                Assert.Equal(0, bar.Value);
            });
            _w.Pump();
            // Across these three updates the worker dialog received 1034 twice, counted after
            // Pump.
            Assert.Equal(2, posted);
            Module1.workerDlg = null;
            // Cancel sets bAbort to 1 and clears hWndProgressbar; bAbort is reset afterwards for
            // later tests.
            _w.Ui(() => Module1.FromHandle<Button>(Module1.GetDlgItem(H(hDlg), 2)).PerformClick());
            Assert.Equal(1, Module1.bAbort);
            Assert.True(Module1.hWndProgressbar == null);
            Module1.bAbort = 0;
            _w.Ui(() => Module1.DestroyWindow(H(worker)));
        }

        [Fact]
        public void SetupAndPrintDialogProceduresCenterTheirDialogsOnInit()
        {
            _w.Ui(() =>
            {
                // The five procedures are run the same way; the two print hooks are wrapped to
                // return int.
                var hooks = new WindowProc[]
                {
                    Module1.DDD_Setup_Proc1, Module1.DDD_Setup_Proc2, Module1.DDD_Setup_Proc3,
                    (h, m, wp, lp) => (int)Module1.MyPrintHook(h, m, wp, lp), (h, m, wp, lp) => (int)Module1.MyPrintSetupHook(h, m, wp, lp),
                };
                var centred = new List<bool>();
                foreach (var hook in hooks)
                {
                    var hDlg = Module1.CreateDialogWindow(hook, 0);
                    var dialog = Module1.FromHandle<Form>(hDlg);
                    centred.Add(dialog.Left == _w.Frame.Left + (_w.Frame.Width - dialog.Width) / 2);
                    // Each procedure returns 0 for message 273 with wParam 2.
                    Assert.Equal(0, hook(hDlg, 273, 2, 0));
                    Module1.DestroyWindow(hDlg);
                }
                // All procedures centre on init except Setup_Proc2 and Setup_Proc3.
                Assert.Equal(new[] { true, false, false, true, true }, centred);
            });
        }

        [Fact]
        public void DialogListsAndFirmwareTextAreFilled()
        {
            var posted = new List<uint>();
            // The dialog procedure records every message, to show that the list updates post 1034
            // to it.
            var hDlg = _w.Ui(() => (nint)Module1.CreateDialogWindow((h, m, wp, lp) =>
            {
                posted.Add(m);
                return 0;
            }, 0));
            _w.Ui(() =>
            {
                fixed (sbyte* line = new sbyte[] { 65, 66, 0 })
                {
                    // The same null-terminated line goes to the diagnostics list 1184, twice to
                    // the script list 1243 (which keeps both copies), and to the firmware label
                    // 1258.
                    Module1.AddToDiagList(H(hDlg), line);
                    Module1.AddToScriptList(H(hDlg), line);
                    Module1.AddToScriptList(H(hDlg), line);
                    Module1.UpdateFirmwareCopyText(H(hDlg), line);
                }
                Assert.Equal(new object[] { "AB" }, Module1.FromHandle<ListBox>(Module1.GetDlgItem(H(hDlg), 1184)).Items.Cast<object>());
                Assert.Equal(2, Module1.FromHandle<ListBox>(Module1.GetDlgItem(H(hDlg), 1243)).Items.Count);
                Assert.Equal("AB", Module1.FromHandle<Label>(Module1.GetDlgItem(H(hDlg), 1258)).Text);
            });
            _w.Pump();
            Assert.Contains(1034u, posted);
            _w.Ui(() => Module1.DestroyWindow(H(hDlg)));
        }

        [Fact]
        public void PrintingWritesTheWindowAndPagesToThePrinter()
        {
            var job = Path.Combine(Module1.PrinterFolder, "net.png");
            // Deleted first, so the image opened below can only be from this run.
            File.Delete(job);
            _w.Ui(() =>
            {
                fixed (sbyte* name = new sbyte[] { 110, 101, 116, 0 })
                {
                    // A null window returns 20 and mode 0 returns 21; mode 2 returns 0 and writes
                    // an image the size of the network view's client area.
                    Assert.Equal(20, Module1.PrintDlgWindow(null, 1, 1, 1, 1, name));
                    Assert.Equal(21, Module1.PrintDlgWindow(Module1.hwndNetView, 0, 1, 1, 1, name));
                    Assert.Equal(0, Module1.PrintDlgWindow(Module1.hwndNetView, 2, 1, 1, 1, name));
                }
            });
            using (var image = Image.FromFile(job))
                Assert.Equal(_w.Ui(() => NetView.ClientSize), image.Size);
            var page = new Bitmap(20, 20);
            // Two seconds earlier, so a page file written during this test passes even with coarse
            // file times.
            var start = DateTime.Now.AddSeconds(-2);
            Module1.NewPage((HDC__*)Module1.HandleOf(page));
            Assert.Contains(Directory.GetFiles(Module1.PrinterFolder, "page-*"), f => File.GetLastWriteTime(f) >= start);
        }

        [Fact]
        public void MainWindowIsDisabledAndReEnabledOnlyByItsOwner()
        {
            _w.Ui(() =>
            {
                // EnableMainWindow(0) re-enables only a frame that DisableMainWindow disabled; a
                // frame disabled directly stays disabled until EnableMainWindow(1).
                Module1.DisableMainWindow();
                Assert.False(_w.Frame.Enabled);
                Module1.EnableMainWindow(0);
                Assert.True(_w.Frame.Enabled);
                _w.Frame.Enabled = false;
                Module1.EnableMainWindow(0);
                Assert.False(_w.Frame.Enabled);
                Module1.EnableMainWindow(1);
                Assert.True(_w.Frame.Enabled);
            });
        }

        [Fact]
        public void ListViewHelpersCountChecksFindParamsAndDeleteColumns()
        {
            var list = new ListView { View = View.Details, CheckBoxes = true };
            OpenChild("list", list);
            _w.Ui(() =>
            {
                list.Columns.Add("a");
                list.Columns.Add("b");
                // Addresses 3, 5 and 9 are stored in Tag; only 5 is unchecked.
                foreach (var address in new[] { 3, 5, 9 })
                    list.Items.Add(new ListViewItem(address.ToString()) { Tag = address, Checked = address != 5 });
                var hList = (HWND__*)Module1.HandleOf(list);
                // Two items are checked. The next checked item after index 0 is 2, and after 2
                // there is none (-1).
                Assert.Equal(2, Module1.ListView_GetCheckCount(hList));
                Assert.Equal(2, Module1.ListView_GetNextCheckItem(hList, 0));
                Assert.Equal(-1, Module1.ListView_GetNextCheckItem(hList, 2));
                // Address 5 is at index 1; the absent address 4 gives 0.
                Assert.Equal(1, Module1.FindMatchingModuleAddr(5, hList));
                Assert.Equal(0, Module1.FindMatchingModuleAddr(4, hList));
                // Returns 1 and leaves no columns.
                Assert.Equal(1, Module1.DeleteAllListColumns(hList));
                Assert.Equal(0, Module1.GetNumColumns(hList));
            });
            CloseChildren();
        }

        [Fact]
        public void TreeHelpersCountBranchesFindTheTopAndGrayRights()
        {
            Module1.FirstPC = BuildNetwork();
            _w.Ui(() =>
            {
                // ViewBy 0 gives the first PC two branches, its site and its group; a null item
                // counts the two PCs.
                Module1.ViewBy = 0;
                Module1.UpdateTreeView(0, 0);
                var pc = (_TREEITEM*)Module1.HandleOf(Tree.Nodes[0]);
                Assert.Equal(2, Module1.CountTreeBranches(Module1.hwndTreeCtrl, pc));
                Assert.Equal(2, Module1.TreeView_CountBranches(Module1.hwndTreeCtrl, null));
                // GetTopItem climbs from the PC's second child to the PC itself.
                Assert.True(Module1.TreeView_GetTopItem(Module1.hwndTreeCtrl, (_TREEITEM*)Module1.HandleOf(Tree.Nodes[0].Nodes[1])) == pc);
                Module1.SecurityLevel = 1;
                // With security level 1, UpdateAllRights greys the given PC and its subtree but
                // not the other PC; the level is reset afterwards.
                Module1.UpdateAllRights(Module1.hwndTreeCtrl, pc);
                Assert.All(Module1.AllNodes(Tree.Nodes[0].Nodes).Append(Tree.Nodes[0]), n => Assert.Equal(SystemColors.GrayText, n.ForeColor));
                Assert.NotEqual(SystemColors.GrayText, Tree.Nodes[1].ForeColor);
                Module1.SecurityLevel = 0;
            });
        }

        [Fact]
        public void FindReplaceSearchesAndReplacesInTheEditWindow()
        {
            var edit = new TextBox { Multiline = true, Text = "one two One" };
            OpenChild("edit", edit);
            _w.Ui(() =>
            {
                fixed (sbyte* one = new sbyte[] { 111, 110, 101, 0 })
                fixed (sbyte* six = new sbyte[] { 115, 105, 120, 0 })
                {
                    // Searching from the caret at 1 selects at index 8, the later "One", so the
                    // first word at 0 is passed over.
                    edit.Select(1, 0);
                    Module1.FindReplace(one, six, FRT.Find, 1, 0, 1);
                    Assert.Equal(8, edit.SelectionStart);
                    // Replace changes the found match only; ReplaceAll, with different flags, then
                    // changes the first word as well.
                    Module1.FindReplace(one, six, FRT.Replace, 1, 0, 1);
                    Assert.Equal("one two six", edit.Text);
                    Module1.FindReplace(one, six, FRT.ReplaceAll, 1, 1, 1);
                    Assert.Equal("six two six", edit.Text);
                }
            });
            CloseChildren();
        }

        [Fact]
        public void MonitorPortEndsWhenTheTerminalIsStopped()
        {
            // MonitorPort runs until StopTerminal is set: it is still alive after 300 ms, ends
            // within 5 s, and clears terminalThread on exit.
            Module1.StopTerminal = new ManualResetEvent(false);
            Module1.terminalThread = new Thread(() => Module1.MonitorPort(null));
            Module1.terminalThread.Start();
            var thread = Module1.terminalThread;
            Assert.False(thread.Join(300));
            Module1.StopTerminal.Set();
            Assert.True(thread.Join(5000));
            Assert.Null(Module1.terminalThread);
        }

        [Fact]
        public void AbortStateIconAndWindowsVersionHelpers()
        {
            // With bAbort 0, UserAborted returns 0 in script mode and 1 outside it.
            Module1.bAbort = 0;
            Module1.ScriptMode = 1;
            Assert.Equal(0, Module1.UserAborted());
            Module1.ScriptMode = 0;
            Assert.Equal(1, Module1.UserAborted());
            Assert.True(Module1.GetAppIcon() != null);
            Assert.Equal(0x80, Module1.GetWindowsVersionInfo());
            Assert.Equal(1, Module1.NewInterface);
            Assert.Equal(1, Module1.IsWinNTorLater());
        }
    }
}
