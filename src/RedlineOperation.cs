/*
 * A borderless launcher window lets the user pick or type an account and a password, then opens a
 * remote-desktop session window for the matching server profile. LauncherForm resolves the typed
 * account through AccountDirectory against the ProfileStore defaults and saves preferences. It
 * copies the profile with the current quality and clipboard settings, hands the password to a new
 * SessionForm, and hides itself until that form closes. SessionForm builds an RdpHost once it is
 * shown, marshals the host's callbacks onto the UI thread and gives up if no logged-in notice
 * arrives within three minutes. The timeout, the ended callback, a failed start, closing and
 * disposal all release the host through ReleaseSession, and render-only mode skips loading, saving
 * and launching so the window can be drawn to a PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RedlineOperation
{
    public sealed class LauncherForm : Form
    {
        /// <summary>
        /// Default profiles feed both the account drop-down menu and every AccountDirectory.Resolve
        /// lookup.
        /// </summary>
        readonly System.Collections.Generic.List<ServerProfile> profiles;
        readonly Preferences prefs;
        readonly TextBox account, password;
        readonly ActionButton start;
        readonly CheckBox remember;
        readonly Label status;
        readonly LauncherCanvas canvas;
        /// <summary>
        /// While this is non-null and not disposed, a session window is open: Launch only
        /// re-activates it, and closing the launcher is refused.
        /// </summary>
        SessionForm session;
        readonly bool preview;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, int wParam, int lParam);
        public string VisibleAccount { get { return account.Text; } }
        public bool HasPassword { get { return password.Text.Length > 0; } }

        public LauncherForm() : this(false) {}
        public LauncherForm(bool renderOnly)
        {
            this.profiles = ProfileStore.Defaults();
            this.account = new TextBox(); this.password = new TextBox(); this.start = new ActionButton();
            this.remember = new CheckBox(); this.status = new Label(); this.canvas = new LauncherCanvas();
            this.preview = renderOnly;
            // Render-only mode starts from fresh Preferences instead of loading stored ones, and
            // it also never saves them.
            prefs = renderOnly ? new Preferences() : Preferences.Load();
            FormBorderStyle = FormBorderStyle.None; ClientSize = new Size(1120, 680);
            Text = "赤域行动"; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Style.Dark; Font = Style.Font(10, FontStyle.Regular);
            AutoScaleMode = AutoScaleMode.None; Icon = Style.LoadIcon();
            DoubleBuffered = true;
            Controls.Add(canvas);

            // The drag strip is 936 px wide, so it ends before the top buttons, which start at x
            // 946.
            Panel header = new Panel { Location = new Point(0,0), Size = new Size(936,58), BackColor = Color.Transparent };
            header.MouseDown += delegate(object s, MouseEventArgs e) {
                // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION (2) makes Windows
                // treat the press as a title-bar drag, which lets the borderless window move.
                if(e.Button == MouseButtons.Left){ ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
            };
            canvas.Controls.Add(header);
            Button settings = TopButton("设置", 946, 56);
            Button minimize = TopButton("—", 1007, 42);
            Button close = TopButton("×", 1056, 42);
            settings.Click += delegate {
                // New settings apply only on OK. If saving fails, they still hold for this run and
                // the status line says so.
                using (SettingsDialog dialog = new SettingsDialog(prefs)) if (dialog.ShowDialog(this) == DialogResult.OK)
                { prefs.Quality = dialog.Quality; prefs.Clipboard = dialog.Clipboard; if (!preview && !prefs.Save()) SetStatus("设置仅本次生效；无法保存到本机。", true); }
            };
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            close.Click += delegate { Close(); };

            LabelAt("账号", 759, 279);
            InputFrame accountFrame = Frame(account, 760, 304, 288);
            account.MaxLength = 80;
            account.AccessibleName = "账号";
            // A remembered account is restored only when Remember is set and the name still
            // resolves to a known profile; otherwise the field gets the fixed default.
            account.Text = prefs.Remember && AccountDirectory.Resolve(prefs.Account, profiles) != null ? prefs.Account : "QQ001";
            account.Width = 225;
            Button arrow = new Button { Text = "▾", Location = new Point(248,4), Size = new Size(35,38), FlatStyle=FlatStyle.Flat, BackColor=Style.Field, ForeColor=Style.Muted, TabStop=false, Cursor=Cursors.Hand};
            arrow.FlatAppearance.BorderSize = 0; accountFrame.Controls.Add(arrow);
            ContextMenuStrip menu = new ContextMenuStrip{ BackColor=Style.Field, ForeColor=Style.Ink, ShowImageMargin=false};
            // Setting account.Text here also fires the TextChanged handler attached below, because
            // that handler runs at click time.
            foreach (ServerProfile item in profiles) { menu.Items.Add(item.Name).Click += delegate { account.Text=item.Name; password.Clear(); password.Focus(); SetStatus("准备就绪。",false); }; }
            arrow.Click += delegate { menu.Show(accountFrame,new Point(0,accountFrame.Height)); };
            // The menu is never added to Controls, so it is disposed together with the form.
            this.Disposed += delegate { menu.Dispose(); };

            LabelAt("密码", 759, 365);
            Frame(password, 760, 390, 288);
            password.UseSystemPasswordChar = true;
            password.MaxLength = 256;
            password.AccessibleName = "密码";
            password.Width = 250;

            remember.Text = "记住账号"; remember.ForeColor = Style.Muted; remember.BackColor = Color.FromArgb(15,24,29);
            remember.Font = Style.Font(9); remember.Location = new Point(760,449); remember.Size=new Size(120,25); remember.Checked=prefs.Remember;
            canvas.Controls.Add(remember);
            start.Location = new Point(760,487); start.Size=new Size(288,53); start.AccessibleName="开始行动";
            canvas.Controls.Add(start);
            start.Click += delegate { Launch(); };
            AcceptButton = start;
            status.Location=new Point(760,550); status.Size=new Size(292,34); status.BackColor=Color.FromArgb(15,24,29);
            status.ForeColor=Style.Muted; status.Font=Style.Font(8.5f); status.Text="准备就绪。";
            canvas.Controls.Add(status);
            // Any edit to the account clears the password, so a password never carries over to a
            // different account.
            account.TextChanged += delegate { password.Clear(); SetStatus("准备就绪。", false); };
            // SuppressKeyPress stops the Enter key from being processed further once Launch has
            // run.
            password.KeyDown += delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return){ e.SuppressKeyPress=true; Launch(); } };
            // Closing is cancelled while a session window is open, and that window is brought
            // forward instead.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if(session!=null && !session.IsDisposed){ e.Cancel=true; session.Activate(); } else password.Clear(); };
            // FitScreen runs on Shown, once the window sits on its actual screen.
            Shown += delegate { if(!preview){ password.Focus(); } FitScreen(); };
            account.TabIndex=0; password.TabIndex=1;
            remember.TabIndex=2; start.TabIndex=3;
        }

        /// <summary>
        /// Only shrinks: for a 1024×600 working area, scale = min(1008/1120, 584/680) ≈ 0.86, so
        /// the form is scaled and recentred. Below 0.65 the form is left at full size.
        /// </summary>
        void FitScreen()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            if (Width <= area.Width && Height <= area.Height) return;
            float scale = Math.Min((area.Width - 16f) / 1120f, (area.Height - 16f) / 680f);
            if (scale >= 0.65f && scale < 1f)
            {
                Scale(new SizeF(scale, scale));
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            }
        }

        Button TopButton(string text,int x,int w){Button b=new Button{Text=text,Location=new Point(x,12),Size=new Size(w,32),FlatStyle=FlatStyle.Flat,ForeColor=Style.Muted,BackColor=Color.FromArgb(9,16,20),Font=Style.Font(10),Cursor=Cursors.Hand,TabStop=false};b.FlatAppearance.BorderSize=0;canvas.Controls.Add(b);return b;}
        void LabelAt(string text,int x,int y){canvas.Controls.Add(new Label{Text=text,Location=new Point(x,y),Size=new Size(120,22),ForeColor=Style.Muted,BackColor=Color.FromArgb(15,24,29),Font=Style.Font(9)});}
        /// <summary>
        /// The text box sits inset by 14,12 at width-32. Focus changes flip the frame's Active flag
        /// and repaint it.
        /// </summary>
        InputFrame Frame(TextBox box,int x,int y,int width) { InputFrame f=new InputFrame{Location=new Point(x,y),Size=new Size(width,47)}; box.BorderStyle=BorderStyle.None;box.Font=Style.Font(11);box.BackColor=Style.Field;box.ForeColor=Style.Ink;box.Location=new Point(14,12);box.Size=new Size(width-32,24);f.Controls.Add(box);canvas.Controls.Add(f);box.GotFocus+=delegate{f.Active=true;f.Invalidate();};box.LostFocus+=delegate{f.Active=false;f.Invalidate();};return f;}
        /// <summary>
        /// Errors use the accent colour and normal messages use the muted colour.
        /// </summary>
        void SetStatus(string text,bool error){status.Text=text;status.ForeColor=error?Style.Accent:Style.Muted;}

        /// <summary>
        /// Checks run in order: preview, an existing session, account resolution, then a non-empty
        /// password. Each failure sets a status message and focuses the field at fault.
        /// </summary>
        public void Launch()
        {
            if (preview) return;
            if (session!=null && !session.IsDisposed) { session.Activate(); return; }
            ServerProfile selected = AccountDirectory.Resolve(account.Text, profiles);
            if (selected==null) { SetStatus("账号不存在，请填写 QQ001–QQ008 或对应的 codex 账号。", true); account.Focus(); return; }
            if (password.Text.Length==0) { SetStatus("请输入本次密码。", true); password.Focus(); return; }
            start.Enabled=false;
            try {
                // The remembered value is the canonical profile name rather than the typed text,
                // and it is blanked when Remember is off.
                prefs.Account = remember.Checked ? selected.Name : "";
                prefs.Remember = remember.Checked;
                // The save result is kept for the return message; a failed save does not stop the
                // launch.
                bool saved = prefs.Save();
                // A fresh copy carries this run's quality and clipboard settings, so the shared
                // default profile is not modified.
                ServerProfile profile = new ServerProfile {Name=selected.Name,Host=selected.Host,Port=selected.Port,UserName=selected.UserName,Domain=selected.Domain,Quality=prefs.Quality,Clipboard=prefs.Clipboard};
                SessionForm next = new SessionForm(profile, password.Text);
                // Once the session holds the password, the launcher's copy is cleared.
                password.Clear();
                session = next;
                // When the session window closes, the launcher reappears restored and focused, and
                // the status reports whether the preferences were saved.
                next.FormClosed += delegate { session=null; start.Enabled=true; Show(); WindowState=FormWindowState.Normal; Activate(); password.Focus(); SetStatus(saved?"已返回，准备下一次行动。":"已返回；本机未能保存账号偏好。", !saved); };
                next.Show();
                Hide();
            } catch {
                password.Clear(); session = null; start.Enabled=true; Show(); SetStatus("启动未完成，请关闭后重新打开。", true);
            }
        }

        public void RenderPreview(string output)
        {
            // CreateControl makes sure the handles exist before DrawToBitmap renders the client
            // area.
            CreateControl(); using(Bitmap bitmap=new Bitmap(ClientSize.Width,ClientSize.Height)) { DrawToBitmap(bitmap,new Rectangle(Point.Empty,ClientSize)); bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png); }
        }
    }

    public sealed class SessionForm : Form
    {
        readonly ServerProfile profile;
        /// <summary>
        /// Held only until it is passed to the host; every path through BeginSession or
        /// ReleaseSession sets it to null.
        /// </summary>
        string pendingPassword;
        RdpHost rdp;
        readonly Panel surface;
        readonly Label info;
        readonly Label waiting;
        /// <summary>
        /// 180000 ms, so the login attempt has three minutes to report success.
        /// </summary>
        readonly Timer deadline;
        /// <summary>
        /// ending marks a deliberate close or dispose and mutes the ended and timeout handling;
        /// logged is set by a logged-in or reconnected notice; full tracks fullscreen.
        /// </summary>
        bool ending, logged, full;
        Rectangle savedBounds;
        FormWindowState savedState;

        public SessionForm(ServerProfile value,string password)
        {
            profile=value; pendingPassword=password;
            surface=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(9,16,20)};
            info=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Style.Muted};
            waiting=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Style.Muted,Font=Style.Font(15)};
            deadline = new Timer { Interval = 180000 };
            Text="赤域行动 · "+value.Name; Icon=Style.LoadIcon(); BackColor=Style.Dark; Font=Style.Font(9);
            Size = new Size(1280,800); WindowState=FormWindowState.Maximized; StartPosition=FormStartPosition.CenterScreen; MinimumSize=new Size(800,500);

            Panel toolbar=new Panel{Dock=DockStyle.Top,Height=46,BackColor=Style.Dark,Padding=new Padding(16,6,12,6)};
            Label name=new Label{Text="赤域行动  /  "+value.Name,Dock=DockStyle.Left,Width=218,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Style.Ink,Font=Style.Font(11,FontStyle.Bold)};
            Button back=Style.Button("返回启动器",115); back.Dock=DockStyle.Right; back.Click+=delegate{Close();};
            Button fullscreen=Style.Button("全屏 / 返回",115); fullscreen.Dock=DockStyle.Right; fullscreen.Click+=delegate{ToggleFullscreen();};
            toolbar.Controls.Add(info); toolbar.Controls.Add(name); toolbar.Controls.Add(fullscreen); toolbar.Controls.Add(back);
            // Adding the fill surface before the top toolbar lets the toolbar dock first, and the
            // surface then fills the remaining area.
            waiting.Text="准备行动…"; surface.Controls.Add(waiting); Controls.Add(surface); Controls.Add(toolbar);
            Shown += delegate { BeginSession(); };
            // The timeout fails the attempt only if login has not been reported and the form is
            // not already ending.
            deadline.Tick += delegate {
                deadline.Stop();
                if (!logged && !ending) {
                    ReleaseSession();
                    ShowFailure("登录等待已超时。请返回启动器核对账号和密码。");
                }
            };
            // Confirmation is asked only when a host exists with a non-zero ConnectionState.
            // Otherwise, or after OK, the form marks itself ending and releases the host.
            FormClosing += delegate(object s,FormClosingEventArgs e){ if(!ending && rdp!=null && rdp.ConnectionState!=0 && MessageBox.Show(this,"结束当前会话并返回启动器？","赤域行动",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK){e.Cancel=true; return;} ending=true; ReleaseSession();};
        }

        /// <summary>
        /// Host callbacks can arrive off the UI thread, so the action is posted with BeginInvoke.
        /// Disposal is rechecked when it runs, and the InvalidOperationException raised when there
        /// is no usable handle is swallowed.
        /// </summary>
        void Queue(Action action)
        {
            if (Disposing || IsDisposed) return;
            try {
                MethodInvoker invoker = delegate {
                    if (!Disposing && !IsDisposed) action();
                };
                BeginInvoke(invoker);
            } catch (InvalidOperationException) { }
        }

        void BeginSession()
        {
            try
            {
                rdp = new RdpHost();
                rdp.Notify = delegate(string message) {
                    Queue(delegate {
                        // Login or reconnect stops the deadline. Status-code and component-error
                        // notices only change the info text, and any other message shows the
                        // logging-in text.
                        if (message=="已登录" || message=="已重新连接") { logged=true; deadline.Stop(); info.Text="行动中"; return; }
                        if (message.StartsWith("登录状态代码", StringComparison.Ordinal)) { info.Text = "正在验证账号…"; return; }
                        if (message.StartsWith("远程桌面组件错误", StringComparison.Ordinal)) { info.Text = "会话遇到异常，请返回后重试。"; return; }
                        info.Text="正在登录…";
                    });
                };
                // Ignored while ending, so a user-requested close does not show a failure page.
                rdp.Ended = delegate(int reason) {
                    Queue(delegate {
                        if (ending) return;
                        ReleaseSession();
                        ShowFailure("本次会话已结束（" + reason + "）。\r\n请返回启动器后重试。");
                    });
                };
                rdp.BeginInit();
                // The host joins the surface between BeginInit and EndInit and is brought over the
                // waiting label.
                surface.Controls.Add(rdp); rdp.EndInit(); rdp.BringToFront();
                // The deadline starts before Connect, so a connect call that never reports still
                // times out.
                rdp.Initialize(); rdp.Configure(profile,pendingPassword); pendingPassword=null; deadline.Start(); info.Text="正在登录…"; rdp.Connect();
            } catch { pendingPassword=null; ReleaseSession(); ShowFailure("本次登录未完成。\r\n请返回启动器核对账号、密码或稍后重试。"); }
        }

        void ShowFailure(string message)
        {
            // Bringing the waiting label to the front covers the surface with the message.
            info.Text="登录已结束"; waiting.Text=message; waiting.BringToFront();
        }

        void ReleaseSession()
        {
            deadline.Stop();
            pendingPassword = null;
            if (rdp==null) return;
            // rdp is nulled and the callbacks are detached before Dispose, so late host events
            // cannot reach this form and a repeated call returns early.
            RdpHost deadRdp=rdp; rdp=null; deadRdp.Notify=null; deadRdp.Ended=null;
            try { deadRdp.Dispose(); } catch { }
        }

        void ToggleFullscreen()
        {
            // The window is set to Normal before the border is removed and maximised again, so the
            // borderless maximised window covers the screen. The saved bounds and state are
            // restored on the way back.
            if (!full) { savedBounds=Bounds; savedState=WindowState; WindowState=FormWindowState.Normal; FormBorderStyle=FormBorderStyle.None; WindowState=FormWindowState.Maximized; full=true; return; }
            WindowState=FormWindowState.Normal; FormBorderStyle=FormBorderStyle.Sizable; Bounds=savedBounds; WindowState=savedState; full=false;
        }

        protected override void Dispose(bool disposing)
        {
            // Setting ending first keeps ReleaseSession and any queued ended callback from showing
            // failures during disposal.
            if (disposing) { ending = true; ReleaseSession(); deadline.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
