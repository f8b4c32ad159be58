/*
 * Drives the launcher and session windows through the real message loop and checks what they show
 * and what they save. Each test instance points XDG_CONFIG_HOME at a new temporary folder, so
 * preferences are read and written in isolation. Dispose closes every open form and deletes that
 * folder. Find locates controls by text or accessible name, and Until pumps messages until a
 * condition holds. The session tests use a loopback listener on the default profile's port.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RedlineOperation.Tests
{
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so each gets a fresh folder that no other test's
        /// preferences can reach.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "redline-" + Guid.NewGuid().ToString("N"));

        // Preferences live under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
        public LauncherTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home); }

        public void Dispose()
        {
            // The ToList copy is needed because disposing a form changes OpenForms during the
            // loop. Leftover sessions would also make Session() throw, since it expects at most
            // one.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        [Fact]
        public void StartShowsQQ001UnlessARememberedAccountStillResolves()
        {
            // With no preferences file the first default profile is shown.
            Assert.Equal("QQ001", new LauncherForm().VisibleAccount);
            Assert.True(new Preferences { Account = "QQ999", Remember = true }.Save());
            // A remembered account that no profile resolves, such as QQ999, falls back to QQ001.
            Assert.Equal("QQ001", new LauncherForm().VisibleAccount);
        }

        [Fact]
        public void ChoosingFromTheListChangesTheAccountAndClearsThePassword()
        {
            LauncherForm launcher = Open();
            Password(launcher).Text = "secret";
            // The filter is added before the click so it sees the drop-down's first message.
            MenuSpy spy = new MenuSpy();
            Application.AddMessageFilter(spy);
            Find<Button>(launcher, "▾").PerformClick();
            Until(() => spy.Menu != null);
            Application.RemoveMessageFilter(spy);
            // The third item is expected to be QQ003, which follows the QQ001–QQ008 order of the
            // defaults.
            spy.Menu.Items[2].PerformClick();
            Assert.Equal("QQ003", launcher.VisibleAccount);
            Assert.False(launcher.HasPassword);
        }

        [Fact]
        public void LaunchRefusesUnknownAccountOrEmptyPasswordAndOpensTheSession()
        {
            LauncherForm launcher = Open();
            Account(launcher).Text = "QQ009"; Password(launcher).Text = "secret";
            launcher.AcceptButton.PerformClick();
            Assert.NotNull(Find<Label>(launcher, "账号不存在，请填写 QQ001–QQ008 或对应的 codex 账号。"));
            // Trimming and the case-insensitive match on codex accounts resolve this text to
            // QQ002.
            Account(launcher).Text = " CODEX002 ";
            launcher.AcceptButton.PerformClick();
            Assert.NotNull(Find<Label>(launcher, "请输入本次密码。"));
            Assert.Null(Session());

            Find<CheckBox>(launcher, "记住账号").Checked = true;
            Password(launcher).Text = "secret";
            launcher.AcceptButton.PerformClick();
            // The title carries the resolved profile name, not the typed text.
            Assert.Equal("赤域行动 · QQ002", Session().Text);
            Assert.False(launcher.Visible);
            Preferences saved = Preferences.Load();
            Assert.True(saved.Remember);
            Assert.Equal("QQ002", saved.Account);
        }

        [Fact]
        public void SessionReachesActionReportsItsEndAndReturnsToTheLauncher()
        {
            // All default profiles share the configured port, so listening on the first one's port
            // catches the session's connection.
            TcpListener server = new TcpListener(IPAddress.Loopback, ProfileStore.Defaults()[0].Port);
            server.Start();
            LauncherForm launcher = Open();
            Launch(launcher);
            Until(() => Find<Label>(Session(), "行动中") != null);
            // Closing the accepted socket ends the session's read loop, which reports disconnect
            // reason 3.
            server.AcceptTcpClient().Close();
            Until(() => Find<Label>(Session(), "本次会话已结束（3）。\r\n请返回启动器后重试。") != null);
            Find<Button>(Session(), "返回启动器").PerformClick();
            Until(() => Session() == null && launcher.Visible);
            Assert.NotNull(Find<Label>(launcher, "已返回，准备下一次行动。"));

            // With the listener stopped the connection itself fails, which reports reason 516.
            server.Stop();
            Launch(launcher);
            Until(() => Find<Label>(Session(), "本次会话已结束（516）。\r\n请返回启动器后重试。") != null);
        }

        [Fact]
        public void SettingsOkAppliesToTheNextSessionAndSavesCancelChangesNothing()
        {
            LauncherForm launcher = Open();
            // OK with index 0 stores 16-bit and no clipboard. The Cancel that follows offers
            // different values that must not be kept.
            AnswerSettings(launcher, 0, false, "确定");
            AnswerSettings(launcher, 1, true, "取消");
            Preferences saved = Preferences.Load();
            Assert.Equal(16, saved.Quality);
            Assert.False(saved.Clipboard);
            Launch(launcher);
            RdpHost rdp = Find<RdpHost>(Session(), null);
            Assert.Equal(16, rdp.ColorDepth);
            Assert.False(rdp.AdvancedSettings9.RedirectClipboard);
        }

        [Fact]
        public void SavedChoicesComeBackAndAnUnwritableFileLeavesTheRunWorking()
        {
            string file = Path.Combine(home, "RedlineOperation", "preferences.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Clipboard=maybe fails bool.TryParse, so the default true stays. Quality=24 is one of
            // the accepted depths and is kept.
            File.WriteAllLines(file, new[] { "Account=QQ004", "Remember=True", "Quality=24", "Clipboard=maybe" });
            LauncherForm launcher = Open();
            Assert.Equal("QQ004", launcher.VisibleAccount);
            Launch(launcher);
            RdpHost rdp = Find<RdpHost>(Session(), null);
            Assert.Equal(24, rdp.ColorDepth);
            Assert.True(rdp.AdvancedSettings9.RedirectClipboard);
            // Both windows are disposed so the next Open and Session() start from a single fresh
            // pair.
            launcher.Dispose(); Session().Dispose();

            // A folder where the file should be: neither read nor written.
            File.Delete(file); Directory.CreateDirectory(file);
            // Load falls back to defaults when the path is a folder, and Save reports false
            // instead of throwing.
            Assert.False(Preferences.Load().Save());
            launcher = Open();
            // The default Account is empty, so the first profile is shown.
            Assert.Equal("QQ001", launcher.VisibleAccount);
            Launch(launcher);
            Until(() => Find<Label>(Session(), "登录已结束") != null);
            Find<Button>(Session(), "返回启动器").PerformClick();
            Until(() => launcher.Visible);
            Assert.NotNull(Find<Label>(launcher, "已返回；本机未能保存账号偏好。"));
        }

        [Fact]
        public void PreviewWritesTheLauncherAsPng()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            Program.Main(new[] { "--preview", file });
            // The preview keeps the 1120x680 layout size.
            using (Bitmap image = new Bitmap(file)) Assert.Equal(new Size(1120, 680), image.Size);
            File.Delete(file);
        }

        static LauncherForm Open()
        {
            LauncherForm launcher = new LauncherForm();
            launcher.Show();
            Until(() => launcher.Visible);
            return launcher;
        }

        static void Launch(LauncherForm launcher)
        {
            Password(launcher).Text = "secret";
            launcher.AcceptButton.PerformClick();
            Until(() => Session() != null && Session().Visible);
        }

        // Answers the dialog that the launcher's 设置 opens, from inside its modal loop.
        static void AnswerSettings(LauncherForm launcher, int quality, bool clipboard, string button)
        {
            // A Windows Forms timer ticks on the UI thread. Started before the click, it runs
            // inside the dialog's modal loop, while PerformClick below is still waiting for the
            // dialog to close.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate {
                    SettingsDialog dialog = Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault();
                    if (dialog == null || !dialog.Visible) return;
                    // Stopping first means the dialog is answered only once.
                    timer.Stop();
                    Find<ComboBox>(dialog, null).SelectedIndex = quality;
                    Find<CheckBox>(dialog, "共享剪贴板").Checked = clipboard;
                    Find<Button>(dialog, button).PerformClick();
                };
                timer.Start();
                Find<Button>(launcher, "设置").PerformClick();
            }
        }

        /// <summary>
        /// SingleOrDefault throws if two session windows are open at once.
        /// </summary>
        static SessionForm Session() { return Application.OpenForms.OfType<SessionForm>().SingleOrDefault(); }
        /// <summary>
        /// The text boxes are found by accessible name because their text changes during the tests.
        /// </summary>
        static TextBox Account(LauncherForm launcher) { return Find<TextBox>(launcher, null, "账号"); }
        static TextBox Password(LauncherForm launcher) { return Find<TextBox>(launcher, null, "密码"); }

        static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            // DoEvents lets posted callbacks and window messages run while waiting. After 10
            // seconds the final assert fails the test instead of hanging.
            while (!condition() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(condition());
        }

        // The first control of the type below root with this text (any text for null) and accessible name.
        static T Find<T>(Control root, string text, string name = null) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // A matching child returns at once; otherwise the search goes depth-first into
                // that child before moving to its siblings.
                T found = child is T && (text == null || child.Text == text) && (name == null || child.AccessibleName == name) ? (T)child : Find<T>(child, text, name);
                if (found != null) return found;
            }
            return null;
        }

        // The account list is a drop-down of its own; it is found by the messages it receives.
        sealed class MenuSpy : IMessageFilter
        {
            public ToolStripDropDown Menu;
            /// <summary>
            /// Keeps the first window handle that maps to a drop-down. Returning false lets every
            /// message through unchanged.
            /// </summary>
            public bool PreFilterMessage(ref Message m) { Menu = Menu ?? Control.FromHandle(m.HWnd) as ToolStripDropDown; return false; }
        }
    }
}
