/*
 * Wraps a native Rendezvous library behind a Windows CE message window, turning the messages that
 * window receives into managed events. The controller stores a service type, name and port, and
 * Start passes them as UTF-8 bytes, together with its window handle, to the native creator.
 * WndProc reads an entry from each message's WParam and builds a RendezvousService from it.
 * Resolve messages yield a name, host and port and raise the resolve event, while remove messages
 * yield only a name and raise the remove event.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;

namespace Rendezvous
{
    /// <summary>
    /// Sequential layout lets PtrToStructure fill the fields in declared order: an int, then two
    /// pointers that WndProc reads as UTF-16 strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class CBrowserEntry
    {
        public int x;
        public IntPtr name;
        public IntPtr address;
    }

    public delegate void RendezvousResolve(RendezvousService service);
    public delegate void RendezvousRemove(RendezvousService service);

    public class RendezvousService
    {
        public int x;
        public String name, address;
        public int port;

        public override string ToString()
        {
            return name + " " + address + ":" + port;
        }

        /// <summary>
        /// Two services are equal when their names match, whatever their address or port, so a
        /// remove message carrying only a name can match an earlier resolved service. The cast
        /// throws for an object of any other type.
        /// </summary>
        public override bool Equals(object obj)
        {
            RendezvousService service = (RendezvousService)obj;
            return (service.name == name);
        }
    }

    public class RendezvousController : MessageWindow
    {
        private const uint WM_USER = 0x0400;

        private const uint WM_USER_DOMAIN_ADD = (WM_USER + 0x100);
        private const uint WM_USER_DOMAIN_REMOVE = (WM_USER + 0x101);
        private const uint WM_USER_SERVICE_ADD = (WM_USER + 0x102);
        private const uint WM_USER_SERVICE_REMOVE = (WM_USER + 0x103);
        private const uint WM_USER_RESOLVE = (WM_USER + 0x104);

        private RendezvousResolve resolve;
        private RendezvousRemove remove;

        public event RendezvousResolve RendezvousResolve
        {
            // Synchronized accessors lock while combining or removing handlers, so concurrent
            // subscriptions do not lose updates.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { resolve += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { resolve -= value; }
        }

        public event RendezvousRemove RendezvousRemove
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { remove += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { remove -= value; }
        }

        [DllImport("RendezvousService.dll")]
        private extern static IntPtr CreateCRendezvousServiceApp(IntPtr handle, byte[] type, byte[] name, int port);

        private IntPtr rendserv;
        private string service, name;
        private int port;

        public RendezvousController(String service, String name, int port)
        {
            this.service = service;
            this.port = port;
            this.name = name;
        }

        public void Start()
        {
            // The native pointer returned here is kept in rendserv.
            rendserv = CreateCRendezvousServiceApp(
                Hwnd, Encoding.UTF8.GetBytes(service), Encoding.UTF8.GetBytes(name), port);
        }

        protected override void WndProc(ref Message m)
        {
            switch ((uint)m.Msg)
            {
                case WM_USER_RESOLVE:
                    CBrowserEntry be = new CBrowserEntry();
                    // Copies the native entry at WParam into the managed object.
                    Marshal.PtrToStructure(m.WParam, be);
                    RendezvousService serv = new RendezvousService();
                    serv.name = Marshal.PtrToStringUni(be.name);
                    String a = Marshal.PtrToStringUni(be.address);
                    serv.address = a;
                    try
                    {
                        serv.address = a.Substring(0, a.IndexOf(":"));
                        serv.port = Int32.Parse(a.Substring(a.IndexOf(":") + 1));
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    // Sometimes the address is "10.0", just filter these out
                    if (serv.address.EndsWith("0.0")) break;
                    if (resolve != null)
                        resolve(serv);
                    break;
                case WM_USER_SERVICE_REMOVE:
                    CBrowserEntry be2 = new CBrowserEntry();
                    Marshal.PtrToStructure(m.WParam, be2);
                    // Only the name is read, so the service passed to remove handlers has a null
                    // address and port 0.
                    RendezvousService serv2 = new RendezvousService();
                    serv2.name = Marshal.PtrToStringUni(be2.name);
                    if (remove != null)
                        remove(serv2);
                    break;
            }
        }
    }
}
