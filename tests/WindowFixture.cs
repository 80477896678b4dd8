using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WelriNix;
using Xunit;

namespace Tests
{
    /// <summary>The WelriNix main window as the program's start makes it, running on its own UI thread.</summary>
    public sealed class WindowFixture : IDisposable
    {
        readonly Thread _ui;
        public Form Frame { get; private set; }

        public WindowFixture()
        {
            var shown = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                Frame = Module1.CreateMainWindow();
                Frame.Shown += (s, e) => shown.Set();
                Application.Run(Frame);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the main window did not open");
        }

        public void Ui(Action action) => Frame.Invoke(action);

        public T Ui<T>(Func<T> func) => (T)Frame.Invoke(func);

        /// <summary>Lets the UI thread handle what was posted to it.</summary>
        public void Pump() => Ui(Application.DoEvents);

        /// <summary>
        /// Lets the UI thread handle what the X server still owes it for earlier moves and resizes: Mono applies each
        /// ConfigureNotify as it comes, so one left from an earlier layout brings that layout's bounds back for a moment.
        /// Reading the pointer is a round trip that the server answers after the events of all earlier requests; the
        /// second pass takes the events of the resizes that the first one made.
        /// </summary>
        public void Settle()
        {
            for (var i = 0; i < 2; i++)
                Ui(() =>
                {
                    _ = Cursor.Position;
                    Application.DoEvents();
                });
        }

        public void Dispose()
        {
            Frame.BeginInvoke(new Action(Frame.Close));
            _ui.Join(TimeSpan.FromSeconds(30));
        }

        internal static unsafe T* Alloc<T>() where T : unmanaged
        {
            var p = (byte*)Marshal.AllocHGlobal(sizeof(T));
            for (var i = 0; i < sizeof(T); i++)
                p[i] = 0;
            return (T*)p;
        }
    }

    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<WindowFixture>
    {
    }
}
