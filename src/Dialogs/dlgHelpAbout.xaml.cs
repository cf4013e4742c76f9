using System.Windows;

namespace SynthEditWpf
{
    public partial class dlgHelpAbout : Window
    {
        public dlgHelpAbout(string version, bool isStoreApp)
        {
            InitializeComponent();
            Version.Text = "Version " + version;
            // A store copy is licensed by the store: there is no registered user to show.
            if (isStoreApp)
                UserName.Visibility = Visibility.Collapsed;
        }

        private void OK_Click(object sender, RoutedEventArgs e) => Close();
    }
}
