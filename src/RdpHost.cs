using System;
using System.Windows.Forms;
using AxMSTSCLib;

namespace RedlineOperation
{
    /// <summary>
    /// The Remote Desktop control as the session window uses it: Configure sets the connection from
    /// a profile, and the control's events reach the window as Notify texts and an Ended reason.
    /// Events are passed on only while a callback is set.
    /// </summary>
    public sealed class RdpHost : AxMsRdpClient9NotSafeForScripting
    {
        public Action<string> Notify;
        public Action<int> Ended;

        /// <summary>0 not connected, 1 connected, 2 connecting.</summary>
        public int ConnectionState { get { return Connected; } }

        public void Initialize()
        {
            Dock = DockStyle.Fill;
            OnConnecting += delegate { Tell("正在连接服务器…"); };
            OnConnected += delegate { Tell("已连接，正在登录…"); };
            OnLoginComplete += delegate { Tell("已登录"); };
            OnAutoReconnected += delegate { Tell("已重新连接"); };
            OnLogonError += delegate(object s, IMsTscAxEvents_OnLogonErrorEvent e) { Tell("登录状态代码 " + e.lError); };
            OnFatalError += delegate(object s, IMsTscAxEvents_OnFatalErrorEvent e) { Tell("远程桌面组件错误 " + e.errorCode); };
            OnDisconnected += delegate(object s, IMsTscAxEvents_OnDisconnectedEvent e) { if (Ended != null) Ended(e.discReason); };
        }

        public void Configure(ServerProfile profile, string password)
        {
            Server = profile.Host; UserName = profile.UserName; Domain = profile.Domain; ColorDepth = profile.Quality;
            AdvancedSettings9.RDPPort = profile.Port;
            AdvancedSettings9.ClearTextPassword = password;
            AdvancedSettings9.RedirectClipboard = profile.Clipboard;
        }

        void Tell(string message) { if (Notify != null) Notify(message); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Connected != 0) Disconnect();
            base.Dispose(disposing);
        }
    }
}
