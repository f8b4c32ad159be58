/*
 * Builds a fixed modal dialog from a Preferences object. The combo index maps through the depths
 * table to a colour depth, and the check box maps to clipboard sharing; both are read back after
 * ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RedlineOperation
{
    /// <summary>Quality and clipboard for the next session. The launcher applies and saves the choice on OK.</summary>
    public sealed class SettingsDialog : Form
    {
        /// <summary>
        /// Ordered to match the three combo items. Quality indexes this array with SelectedIndex,
        /// so reordering one without the other maps a choice to the wrong depth.
        /// </summary>
        static readonly int[] depths = {16,24,32};
        readonly ComboBox quality;
        readonly CheckBox clipboard;
        public int Quality { get { return depths[quality.SelectedIndex]; } }
        public bool Clipboard { get { return clipboard.Checked; } }

        public SettingsDialog(Preferences prefs)
        {
            Text="设置"; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false;
            StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(330,160); BackColor=Style.Dark; ForeColor=Style.Ink; Font=Style.Font(9);
            quality=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(110,20),Width=190,BackColor=Style.Field,ForeColor=Style.Ink};
            quality.Items.AddRange(new object[]{"16 位色（流畅）","24 位色","32 位色（最佳）"});
            // A depth outside the table makes IndexOf return -1, which Math.Max turns into index 0
            // (16-bit); 24 gives index 1.
            quality.SelectedIndex=Math.Max(0,Array.IndexOf(depths,prefs.Quality));
            clipboard=new CheckBox{Text="共享剪贴板",Location=new Point(110,62),AutoSize=true,Checked=prefs.Clipboard};
            // DialogResult makes a click close the modal dialog; AcceptButton and CancelButton
            // bind Enter and Esc to these buttons.
            Button ok=Style.Button("确定",90); ok.Location=new Point(110,108); ok.Height=32; ok.BackColor=Style.Accent; ok.DialogResult=DialogResult.OK;
            Button cancel=Style.Button("取消",90); cancel.Location=new Point(210,108); cancel.Height=32; cancel.DialogResult=DialogResult.Cancel;
            AcceptButton=ok; CancelButton=cancel;
            Controls.Add(new Label{Text="画面质量",Location=new Point(24,24),AutoSize=true,ForeColor=Style.Muted});
            Controls.Add(quality); Controls.Add(clipboard); Controls.Add(ok); Controls.Add(cancel);
        }
    }
}
