using SynthEditCli;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SynthEditWpf.Dialogs
{
    // Handle -1 finds a module of the document and selects it; a module's handle replaces that module with a
    // module type. The text box filters the list by name.
    public partial class ReplaceDialog : Window
    {
        private readonly ApplicationViewModel appvm;
        private readonly int handle;

        public ReplaceDialog(ApplicationViewModel appvm, int handle)
        {
            InitializeComponent();
            this.appvm = appvm;
            this.handle = handle;
            if (handle != -1)
                Title = "Replace";
            Choices.ItemsSource = handle == -1 ? appvm.Modules : appvm.ModuleTypes;
            Filter.Focus();
        }

        private void Filter_TextChanged(object sender, TextChangedEventArgs e) =>
            Choices.Items.Filter = item => ((CugViewModel)item).Name.IndexOf(Filter.Text, StringComparison.OrdinalIgnoreCase) >= 0;

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            var chosen = Choices.SelectedItem as CugViewModel;
            if (chosen == null)
                return;
            if (handle == -1)
                appvm.Select(chosen.Handle, false);
            else
                appvm.ReplaceModule(handle, chosen.TypeId);
            Close();
        }
    }
}
