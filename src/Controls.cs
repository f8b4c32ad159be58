using System.Drawing;
using System.Windows.Forms;

namespace RedlineOperation
{
    public static class Style
    {
        public static readonly Color Dark = Color.FromArgb(12,19,24);
        public static readonly Color Field = Color.FromArgb(24,36,43);
        public static readonly Color Muted = Color.FromArgb(138,152,161);
        public static readonly Color Ink = Color.FromArgb(232,237,240);
        public static readonly Color Accent = Color.FromArgb(214,40,48);

        public static Font Font(float size, FontStyle style = FontStyle.Regular) { return new Font("Microsoft YaHei", size, style); }

        public static Button Button(string text,int width)
        {
            Button b=new Button{Text=text,Width=width,FlatStyle=FlatStyle.Flat,BackColor=Field,ForeColor=Ink,Font=Font(9),Cursor=Cursors.Hand,TabStop=false};
            b.FlatAppearance.BorderSize=0; return b;
        }

        // The program has no art file: the icon is the one the executable carries.
        public static Icon LoadIcon() { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
    }

    /// <summary>
    /// Fills the launcher and paints its placeholder art: the top bar under the top buttons and the
    /// login card behind the fields. It paints in the 1120x680 layout, scaled to its width, so the
    /// art stays behind the controls after FitScreen scales the form.
    /// </summary>
    public sealed class LauncherCanvas : Panel
    {
        public LauncherCanvas() { Dock=DockStyle.Fill; BackColor=Style.Dark; DoubleBuffered=true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float scale = Width / 1120f;
            e.Graphics.ScaleTransform(scale, scale);
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(9,16,20))) e.Graphics.FillRectangle(bar, 0, 0, 1120, 58);
            using (SolidBrush card = new SolidBrush(Color.FromArgb(15,24,29))) e.Graphics.FillRectangle(card, 736, 250, 336, 360);
            using (SolidBrush accent = new SolidBrush(Style.Accent)) e.Graphics.FillRectangle(accent, 736, 250, 336, 3);
            using (Font title = Style.Font(14, FontStyle.Bold)) using (SolidBrush ink = new SolidBrush(Style.Ink)) e.Graphics.DrawString("赤域行动", title, ink, 28, 15);
        }
    }

    /// <summary>The panel around a text box; its border turns to the accent while the box has focus.</summary>
    public sealed class InputFrame : Panel
    {
        public bool Active;

        public InputFrame() { BackColor=Style.Field; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Active ? Style.Accent : Color.FromArgb(44,58,66))) e.Graphics.DrawRectangle(border, 0, 0, Width-1, Height-1);
        }
    }

    public sealed class ActionButton : Button
    {
        public ActionButton()
        {
            Text="开始行动"; FlatStyle=FlatStyle.Flat; BackColor=Style.Accent; ForeColor=Style.Ink;
            Font=Style.Font(12,FontStyle.Bold); Cursor=Cursors.Hand; FlatAppearance.BorderSize=0;
        }

        // While a session starts the button is disabled; it is then shown muted.
        protected override void OnEnabledChanged(System.EventArgs e)
        {
            BackColor = Enabled ? Style.Accent : Style.Field;
            base.OnEnabledChanged(e);
        }
    }
}
