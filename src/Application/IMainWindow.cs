/*
 * Declares the main window's side of the engine link: native handles and views in the document
 * pane, factories for the WPF elements that make up a canvas, and the undo menus, properties pane,
 * file dialog and module drops that the engine drives.
 */
using SynthEditCli;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SynthEdit_CS_Interface
{
    // What the engine calls back on the main window.
    public interface IMainWindow
    {
        IntPtr MainWindowHandle();
        void AddView(IntPtr fw, int t, int l, int b, int r);
        void CloseAllViews();
        bool ViewToFront(IntPtr doc_object, int view_flag);
        int closeExcessWindows();
        /// <summary>
        /// The canvas's hosting HwndSource comes back through source, and the caller sets the
        /// canvas as its root visual.
        /// </summary>
        Canvas CreateDragCanvas(ContainerViewModel svm, IntPtr viewHandle, IntPtr frameHandle, ref HwndSource source);
        StackPanel CreateModule(CugViewModel model);
        UserControl CreateStructureGroup(CugViewModel model);
        UserControl CreateJunction(CugViewModel model);
        FrameworkElement CreatePlug(PlugViewModel pvm, int docObHandle, int plugIdx);
        void ActivateFrame(FrameworkElement WpfObject_);
        void ShowProperties(CugViewModel datacontext);
        void UpdateUndoMenus(bool p_CanUndo, bool p_CanRedo, string undo_description, string redo_description);
        /// <summary>
        /// filename goes in as the suggested name and comes back as the chosen one; false means the
        /// dialog was cancelled.
        /// </summary>
        bool FileDialog(bool isOpenDialog, string extension, ref string filename);
        void DropModule(string uniqueid);
    }
}
