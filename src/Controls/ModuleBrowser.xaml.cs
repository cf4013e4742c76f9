/*
 * Lists the engine's module types; Init fills the list, and it is refilled the same way after a
 * rescan. The selected item's type id is what a double click or a drag hands to the window. A
 * double click inserts through DropModuleInCurrent. A drag starts only after the mouse moves past
 * the system drag distance with the left button down, and DropModule runs only if the drop target
 * accepted a copy.
 */
using Elsavex.Application;
using SynthEditCli;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elsavex.Controls
{
    // The engine's module types. A double click inserts one into the current view; one dragged onto a view
    // is inserted where it lands.
    public partial class ModuleBrowser : UserControl
    {
        private MainWindow window;
        private Point pressedAt;

        public ModuleBrowser()
        {
            InitializeComponent();
        }

        public void Init(ApplicationViewModel appvm, MainWindow window)
        {
            this.window = window;
            Types.ItemsSource = appvm.ModuleTypes;
        }

        public static void RefreshModuleBrowser(ApplicationViewModel appvm, MainWindow window, ModuleBrowser browser) => browser.Init(appvm, window);

        /// <summary>
        /// Null when nothing is selected, so no insert or drag starts.
        /// </summary>
        private string Chosen => (Types.SelectedItem as CugViewModel)?.TypeId;

        private void Types_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Chosen != null)
                window.DropModuleInCurrent(Chosen);
        }

        private void Types_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => pressedAt = e.GetPosition(Types);

        private void Types_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // DoDragDrop blocks until the drop ends, so this condition reads the result of the
            // whole drag.
            if (e.LeftButton == MouseButtonState.Pressed && Chosen != null
                && (e.GetPosition(Types) - pressedAt).Length > SystemParameters.MinimumHorizontalDragDistance
                && DragDrop.DoDragDrop(Types, Chosen, DragDropEffects.Copy) == DragDropEffects.Copy)
                window.DropModule(Chosen);
        }
    }
}
