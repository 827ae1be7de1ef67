// Stand-in for the Compact Framework's Microsoft.WindowsCE.Forms (MessageWindow, Message),
// which exists only on Windows CE. Hwnd is a native function pointer: calling it with
// (msg, wParam, lParam) runs WndProc on the thread that made the window and returns when done.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        public int Msg;
        public IntPtr WParam;
    }

    public class MessageWindow
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WindowCall(int msg, IntPtr wParam, IntPtr lParam);

        private readonly WindowCall call;
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public MessageWindow()
        {
            call = Post;
            Hwnd = Marshal.GetFunctionPointerForDelegate(call);
        }

        public IntPtr Hwnd { get; private set; }

        private void Post(int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = new Message { Msg = msg, WParam = wParam };
            if (context == null)
                WndProc(ref m);
            else
                context.Send(delegate { WndProc(ref m); }, null);
        }

        protected virtual void WndProc(ref Message m)
        {
        }
    }
}
