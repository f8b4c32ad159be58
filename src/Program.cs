using System;
using System.Windows.Forms;

namespace RedlineOperation
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // --preview FILE renders the launcher to a PNG without loading preferences or opening a window.
            if (args.Length == 2 && args[0] == "--preview") { using (LauncherForm form = new LauncherForm(true)) form.RenderPreview(args[1]); return; }
            Application.Run(new LauncherForm());
        }
    }
}
