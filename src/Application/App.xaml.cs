using System.Windows;

namespace SynthEditWpf
{
    public partial class App : System.Windows.Application
    {
        // The command line, read by MainWindow once it has loaded.
        public static string[] mArgs;

        protected override void OnStartup(StartupEventArgs e)
        {
            mArgs = e.Args;
            base.OnStartup(e);
        }
    }
}
