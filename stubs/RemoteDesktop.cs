// Stand-in for the Remote Desktop ActiveX control's interop wrapper (AxMSTSCLib / MSTSCLib), which
// needs Windows. No ActiveX control and no RDP server run here: Connect opens a plain TCP connection
// to Server:RDPPort and reports it through the control's events, on the UI thread as the real
// control does. Only the members that RdpHost uses are here.
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace MSTSCLib
{
    public interface IMsRdpClientAdvancedSettings8
    {
        int RDPPort { get; set; }
        string ClearTextPassword { set; }
        bool RedirectClipboard { get; set; }
    }
}

namespace AxMSTSCLib
{
    public delegate void IMsTscAxEvents_OnLogonErrorEventHandler(object sender, IMsTscAxEvents_OnLogonErrorEvent e);
    public delegate void IMsTscAxEvents_OnFatalErrorEventHandler(object sender, IMsTscAxEvents_OnFatalErrorEvent e);
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);
    public class IMsTscAxEvents_OnLogonErrorEvent { public int lError; public IMsTscAxEvents_OnLogonErrorEvent(int lError) { this.lError = lError; } }
    public class IMsTscAxEvents_OnFatalErrorEvent { public int errorCode; public IMsTscAxEvents_OnFatalErrorEvent(int errorCode) { this.errorCode = errorCode; } }
    public class IMsTscAxEvents_OnDisconnectedEvent { public int discReason; public IMsTscAxEvents_OnDisconnectedEvent(int discReason) { this.discReason = discReason; } }

    public class AxMsRdpClient9NotSafeForScripting : Control, ISupportInitialize
    {
        sealed class Settings : MSTSCLib.IMsRdpClientAdvancedSettings8
        {
            public int RDPPort { get; set; }
            public string ClearTextPassword { set { } }
            public bool RedirectClipboard { get; set; }
        }

        // Disconnect reasons as the real control reports them: closed by the server, or no connection.
        const int ClosedByServer = 3, ConnectFailed = 516;
        readonly Settings settings = new Settings { RDPPort = 3389 };
        TcpClient client;

        public string Server { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public int ColorDepth { get; set; }
        public MSTSCLib.IMsRdpClientAdvancedSettings8 AdvancedSettings9 { get { return settings; } }
        public short Connected { get; private set; }

        public event EventHandler OnConnecting, OnConnected, OnLoginComplete;
        public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;
        // With no login and no control of its own, the stand-in never raises these three.
        public event EventHandler OnAutoReconnected;
        public event IMsTscAxEvents_OnLogonErrorEventHandler OnLogonError;
        public event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;

        public void BeginInit() { }
        public void EndInit() { }

        public void Connect()
        {
            TcpClient socket = client = new TcpClient();
            string host = Server; int port = settings.RDPPort;
            Connected = 2;
            if (OnConnecting != null) OnConnecting(this, EventArgs.Empty);
            ThreadPool.QueueUserWorkItem(delegate {
                int reason = ConnectFailed;
                try
                {
                    socket.Connect(host, port);
                    reason = ClosedByServer;
                    Post(socket, delegate {
                        Connected = 1;
                        if (OnConnected != null) OnConnected(this, EventArgs.Empty);
                        if (OnLoginComplete != null) OnLoginComplete(this, EventArgs.Empty);
                    });
                    byte[] buffer = new byte[4096];
                    while (socket.GetStream().Read(buffer, 0, buffer.Length) > 0) { }
                }
                catch (Exception) { }
                Post(socket, delegate {
                    Disconnect();
                    if (OnDisconnected != null) OnDisconnected(this, new IMsTscAxEvents_OnDisconnectedEvent(reason));
                });
            });
        }

        public void Disconnect() { Drop(); Connected = 0; }

        // Runs the action on the UI thread unless this connection was dropped or the control disposed.
        void Post(TcpClient socket, MethodInvoker action)
        {
            try { BeginInvoke((MethodInvoker)delegate { if (client == socket && !IsDisposed) action(); }); }
            catch (InvalidOperationException) { }
        }

        void Drop()
        {
            TcpClient socket = client; client = null;
            if (socket != null) socket.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Drop();
            base.Dispose(disposing);
        }
    }
}
