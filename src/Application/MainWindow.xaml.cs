/*
 * Hosts the editor's main window: it wires menu commands and keyboard input to an application view
 * model, and implements the callbacks that the view model uses to build canvases, modules, plugs
 * and dialogs. Construction only restores saved settings. The view model is created in the Loaded
 * handler, which then reads the command line, may reopen the last document behind a crash marker,
 * and starts a periodic timer. Closing can be vetoed by the view model. Otherwise it detaches the
 * event handlers, saves window and snap settings plus the program version, and releases the view
 * model. The recent-files list is kept in Settings and mirrored into the File menu between two
 * named marker items.
 */
using Elsavex.Controls;
using Elsavex.Helpers;
using Microsoft.Win32;
using SynthEdit_CS_Interface;
using SynthEditCli;
using SynthEditWpf;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;



namespace Elsavex.Application
{
    public partial class MainWindow : Window, IMainWindow
    {
        /// <summary>
        /// Signature that InvokeMethod matches, so DeferredMessageBox can queue it through
        /// Dispatcher.BeginInvoke with the text and flags as arguments.
        /// </summary>
        public delegate void InvokeDelegate(string msg, int flags);

        /// <summary>
        /// Cap on Settings.recentFiles. AddRecentFile drops the oldest entry, at index 0, once the
        /// count goes past this.
        /// </summary>
        private static int maxRecentFiles = 16;

        /// <summary>
        /// Zero means no automatic export. The command-line switches set it to 2 or 3, and
        /// WindowOnLoaded passes that value to SaveAsVst before closing the window.
        /// </summary>
        private int autoSaveAsVst = 0;

        /// <summary>
        /// P/Invoke into the Windows shell that registers a path with the system's recent-documents
        /// list. AddRecentFile calls it for every file it records.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHAddToRecentDocs")]
        public static extern void SHAddToRecentDocs(uint uFlags, [MarshalAs(UnmanagedType.LPWStr)] string pv);

        /// <summary>
        /// Stays null until WindowOnLoaded runs and is set back to null at the end of
        /// MainWindow_Closing. Every handler that dereferences it assumes the window has loaded and
        /// has not closed.
        /// </summary>
        private ApplicationViewModel applicationViewModel = null;

        /// <summary>
        /// Loaded in the constructor. It is saved on close, and also when a leftover crash marker
        /// makes the Loaded handler drop a recent-file entry.
        /// </summary>
        public ApplicationSettings Settings;

        /// <summary>
        /// Static, so it is shared by every MainWindow. LoadInsertMenu replaces it with a freshly
        /// populated item each time it runs.
        /// </summary>
        public static System.Windows.Controls.MenuItem insertMenuStructure = null;

        #region Dependency properties...
        /// <summary>
        /// Defaults registered here: undo and redo disabled, menu texts "Undo" and "Redo", and
        /// snapping on. UpdateUndoMenus and the SnapEnabled setter change them.
        /// </summary>
        public static DependencyProperty CanUndoProperty
            = DependencyProperty.Register("CanUndo", typeof(Boolean), typeof(MainWindow), new FrameworkPropertyMetadata(false));

        public static DependencyProperty CanRedoProperty
            = DependencyProperty.Register("CanRedo", typeof(Boolean), typeof(MainWindow), new FrameworkPropertyMetadata(false));

        public static DependencyProperty UndoMenuTextProperty
            = DependencyProperty.Register("UndoMenuText", typeof(String), typeof(MainWindow), new FrameworkPropertyMetadata("Undo"));

        public static DependencyProperty RedoMenuTextProperty
            = DependencyProperty.Register("RedoMenuText", typeof(String), typeof(MainWindow), new FrameworkPropertyMetadata("Redo"));

        public static DependencyProperty SnapEnabledProperty
            = DependencyProperty.Register("SnapEnabled", typeof(Boolean), typeof(MainWindow), new FrameworkPropertyMetadata(true));

        public bool CanUndo
        {
            get { return (bool)this.GetValue(CanUndoProperty); }
            set { this.SetValue(CanUndoProperty, value); }
        }

        public bool CanRedo
        {
            get { return (bool)this.GetValue(CanRedoProperty); }
            set { this.SetValue(CanRedoProperty, value); }
        }

        public string UndoMenuText
        {
            get { return (string)this.GetValue(UndoMenuTextProperty); }
            set { this.SetValue(UndoMenuTextProperty, value); }
        }

        public string RedoMenuText
        {
            get { return (string)this.GetValue(RedoMenuTextProperty); }
            set { this.SetValue(RedoMenuTextProperty, value); }
        }


        public bool SnapEnabled
        {
            get { return (bool)this.GetValue(SnapEnabledProperty); }
            // Bindings and XAML write the dependency property directly and skip this CLR setter.
            // The view model and DragCanvas are therefore only synced when code assigns
            // SnapEnabled, as WindowOnLoaded and EditSnapToGrid_Executed do. It needs
            // applicationViewModel to be non-null, so it cannot run before Loaded.
            set
            {
                this.SetValue(SnapEnabledProperty, value);

                applicationViewModel.SetSnapEnabled(value);
                DragCanvas.SnapEnabled = value;
            }
        }
        #endregion

        /// <summary>
        /// Created and started at the end of WindowOnLoaded, after any startup document has opened.
        /// It ticks on the UI thread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public MainWindow()
        {
            InitializeComponent();

            // Must come before UpdateRecentFilesMenu, which reads Settings.recentFiles to build
            // the File menu entries.
            Settings = ApplicationSettings.Load();

            // recent files list is not saved as a property apparently
            UpdateRecentFilesMenu();

            // Setting the top/left of the WPF window does not impact positioning of the win32 window
            // The HwndSource/ hwHost are measured on *scaled* values and so are positioned at 0,0 *until loaded*.
            Top = Settings.WindowTop;
            Left = Settings.WindowLeft;
            Width = Settings.WindowWidth;
            Height = Settings.WindowHeight; 

            // Only the value 1 restores the maximized state. MainWindow_Closing writes 1 for
            // maximized and 0 for normal.
            if (Settings.WindowState == 1)
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // Wire up the closing event now
            this.Closing += new CancelEventHandler(MainWindow_Closing);

            // And the loaded event (DocumentpPane position not correct till after loaded)
            this.Loaded += new RoutedEventHandler(WindowOnLoaded);
            
            // DragCanvas requires these messages to get handled to support key arrows
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(MainWindow_PreviewKeyDown);
        }

        /// <summary>
        /// Runs once the window is loaded. Everything that needs the view model is set up here, and
        /// the order matters: the view model first, then the module browser and event hooks, then
        /// snap state, bindings and menus, then command-line handling and opening a document, and
        /// finally the timer and any automatic export.
        /// </summary>
        private void WindowOnLoaded(object sender, RoutedEventArgs args)
        {
            applicationViewModel = new ApplicationViewModel(this);

            // A different stored version means the program changed since the last clean exit. That
            // triggers a module rescan. MainWindow_Closing stores the current version, so the
            // rescan runs once per version change.
            if (Settings.ProgramVersion != Assembly.GetExecutingAssembly().GetName().Version.ToString())
            {
                applicationViewModel.RescanModules();
            }

            moduleBrowser.Init(applicationViewModel, this);

            // These three subscriptions are removed again in MainWindow_Closing, before the view
            // model is released.
            applicationViewModel.DoRefreshModuleBrowserEvent += RefreshModuleBrowser;
            applicationViewModel.DoDeferredMessageBox += DeferredMessageBox;
            applicationViewModel.DoReplaceModuleEvent += ReplaceModuleDialog;

            SnapEnabled = Settings.SnapEnabled;

            // One-way, so clicking PowerButton never writes back into EngineRunning. The button
            // only reflects the engine state, which the start, stop and toggle commands change.
            System.Windows.Data.Binding binding0 = new System.Windows.Data.Binding("EngineRunning");
            binding0.Source = applicationViewModel;
            binding0.Mode = System.Windows.Data.BindingMode.OneWay;
            this.PowerButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, binding0);

            System.Windows.Data.Binding binding1 = new System.Windows.Data.Binding("Title");
            binding1.Source = applicationViewModel;
            binding1.Mode = System.Windows.Data.BindingMode.OneWay;
            this.SetBinding(System.Windows.Window.TitleProperty, binding1);

            LoadInsertMenu();

            // Takes the first top-level menu as the File menu. When the item named
            // ExportTextMenuItem is found, the same index is removed twice, because after the
            // first removal the separator that followed it moves into that slot. If no item has
            // that name, nothing is removed.
            System.Windows.Controls.MenuItem fileMenu = (System.Windows.Controls.MenuItem)this.mainMenu.Items[0];
            int i = 0;
            foreach (object subItem in fileMenu.Items)
            {
                if ((subItem as System.Windows.FrameworkElement).Name == "ExportTextMenuItem")
                {
                    fileMenu.Items.RemoveAt(i);
                    fileMenu.Items.RemoveAt(i); // remove separator
                    break;
                }
                i++;
            }

            // Load last documents, must be last
            string fileToOpen = null;
            // Arguments starting with "/" are switches. "/autosavevst" and "/autosavevst2" select
            // 2, "/autosavevst3" selects 3, and any other switch is ignored. Every other argument
            // is added to the recent files, but only the last one is opened. For example, the
            // arguments "a b" record a and then b, and open b.
            for (int n = 0; n < SynthEditWpf.App.mArgs.Count(); ++n)
            {
                string s = SynthEditWpf.App.mArgs[n];

                if (s.StartsWith("/"))
                {
                    if (s == "/autosavevst" || s == "/autosavevst2")
                    {
                        this.autoSaveAsVst = 2;
                    }
                    if(s == "/autosavevst3")
                    {
                        this.autoSaveAsVst = 3;
                    }
                }
                else
                {   
                    fileToOpen = s;
                    AddRecentFile(fileToOpen);
                }
            }

            if (fileToOpen != null)
            {
                OpenFile(fileToOpen);
            }
            else
            {
                // The marker logic runs when LoadLastFile returns true, or whenever an automatic
                // export was requested, even if that call returned false.
                if (applicationViewModel.LoadLastFile() || (this.autoSaveAsVst != 0))
                {
                    // if loading last file crashes, go to a crash-free state gracefully.
                    if (Settings.recentFiles.Count > 0)
                    {
                        string marker_file = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"SynthEdit\crashed-on-load.txt");

                        try
                        {
                            // A marker still on disk means the previous start never got past
                            // OpenFile. The entry that was about to be opened, the last one, is
                            // dropped and saved. The code below then opens whatever entry is now
                            // last, if any.
                            if (System.IO.File.Exists(marker_file))
                            {
                                // Then last time the project file load crashed! Give up and don't open file
                                Settings.recentFiles.RemoveAt(Settings.recentFiles.Count() - 1);
                                Settings.Save();
                            }
                            else
                            {
                                // If the file load crashes, this marker file will still exist next time
                                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marker_file));
                                using (System.IO.FileStream fs = System.IO.File.OpenWrite(marker_file))
                                {
                                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                                    {
                                        sw.Write("SynthEdit crashed while loading the most recent file.");
                                    }
                                }
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            // Perhaps a concurrent version is running?
                        }

                        // The count is checked again because the removal above may have emptied
                        // the list.
                        if (Settings.recentFiles.Count > 0)
                        {
                            OpenFile(Settings.recentFiles.Last());
                        }

                        // The marker is deleted only after OpenFile returns. A crash inside
                        // OpenFile leaves it on disk for the next start. File.Delete does nothing
                        // when the marker is already absent; its folder was created before the write.
                        System.IO.File.Delete(marker_file);
                    }
                }
            } // no files specified on command line

            // set processing timer
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // 24 ms between ticks, roughly 41 calls per second to OnTimer on the UI thread.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 24);
            dispatcherTimer.Start();

            // Automatic export mode saves with the selected variant and then queues Close at
            // ApplicationIdle priority. The close therefore waits until pending dispatcher work
            // has drained, and it still goes through MainWindow_Closing, which the view model can
            // veto.
            if (this.autoSaveAsVst != 0)
            {
                applicationViewModel.SaveAsVst(this.autoSaveAsVst);
                Dispatcher.BeginInvoke(new Action(this.Close), DispatcherPriority.ApplicationIdle);
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            applicationViewModel.OnTimer();
        }

        /// <summary>
        /// Called once on load and again after every module browser refresh. Each call builds a new
        /// Insert menu item in the static field and lets the view model fill it.
        /// </summary>
        private void LoadInsertMenu()
        {
            // replace insert menu
            insertMenuStructure = new System.Windows.Controls.MenuItem();

            insertMenuStructure.Header = "Insert";
            applicationViewModel.PopulateInsertMenu(insertMenuStructure);
        }

        /// <summary>
        /// Raised by the view model. It rebuilds the module browser and then the Insert menu, so
        /// both reflect the same module list.
        /// </summary>
        private void RefreshModuleBrowser(object sender, EventArgs e)
        {
            ModuleBrowser.RefreshModuleBrowser(this.applicationViewModel, this, this.moduleBrowser);
            this.LoadInsertMenu();
        }

        private void ReplaceModuleDialog(object sender, EventArgs e)
        {
            // The handler expects the event to carry ModuleEventArgs, whose handle tells the modal
            // replace dialog which module to work on.
            ModuleEventArgs args = e as ModuleEventArgs;

            var rdlg = new SynthEditWpf.Dialogs.ReplaceDialog(applicationViewModel, args.handle);
            rdlg.Owner = this;
            rdlg.ShowDialog();
        }

        /// <summary>
        /// Shows the text in a message box owned by this window. The flags argument is not read.
        /// </summary>
        public void InvokeMethod(string msg, int flags)
        {
            System.Windows.MessageBox.Show(this, msg);
        }

        /// <summary>
        /// BeginInvoke posts the message box to the dispatcher queue at Send priority. It returns
        /// at once, so the view model code that raised the event is not blocked inside a modal box.
        /// </summary>
        private void DeferredMessageBox(object sender, MessageBoxEventArgs args)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                new InvokeDelegate(this.InvokeMethod), args.text, args.flags);
        }

        /////////////////////


        public Canvas CreateDragCanvas(ContainerViewModel svm, IntPtr viewHandle, IntPtr frameHandle, ref HwndSource source)
        {
            // Create child window
            HwndSourceParameters myhwndsourceparameters = new HwndSourceParameters("");
            myhwndsourceparameters.Height = 10;
            myhwndsourceparameters.Width = 10;
            myhwndsourceparameters.ParentWindow = viewHandle;
            myhwndsourceparameters.WindowStyle = (int)(WS.CHILD | WS.VISIBLE);

            source = new HwndSource(myhwndsourceparameters);

            DragCanvas canvas = new DragCanvas(svm, frameHandle, applicationViewModel);

            int snapSize = 12;
            int maxSize = 7000;
            int minSize = 1000;

            System.Windows.Size size = svm.GetBounds();
            // This pads the content bounds by 1000, rounds down to the snap step and clamps the
            // result to 1000..7000.
            // Example: a width of 2500 becomes 3492, and a width of 6500 is clamped to 7000.
            size.Width = Math.Max(minSize, Math.Min(maxSize, (int)(size.Width + 1000.0) / snapSize * snapSize));
            size.Height = Math.Max(minSize, Math.Min(maxSize, (int)(size.Height + 1000.0) / snapSize * snapSize));
            canvas.Height = size.Height;
            canvas.Width = size.Width;

            // Notify document pane of the new canvas
            DocumentPane.OnCanvasAdded(frameHandle, source);

            return canvas;
        }

        /// <summary>
        /// Returns early when the same context is already shown, so repeated selection of one
        /// module does not rebuild the views. Passing null clears both lists, which OpenFile, New
        /// and Close rely on before the documents behind them go away.
        /// </summary>
        public void ShowProperties(CugViewModel datacontext)
        {
            if (modulePropertyPane.DataContext == datacontext)
                return;

            modulePropertyPane.DataContext = datacontext;

            if (datacontext != null)
            {
                // Setup filtering on the list of plugs and parameters.

                System.Windows.Data.ListCollectionView plugview =
                    new System.Windows.Data.ListCollectionView(datacontext.Plugs_);

                plugview.Filter = new Predicate<object>(PropertiesPaneHelper.FilterPropertyPlugs);

                modulePropertyPane.ModulePlugs.ItemsSource = plugview;

                System.Windows.Data.ListCollectionView view =
                    new System.Windows.Data.ListCollectionView(datacontext.Parameters);

                view.Filter = new Predicate<object>(PropertiesPaneHelper.FilterParameters);

                // Parameters are listed by Name in ascending order. Plugs keep the model's own
                // order.
                view.SortDescriptions.Add(
                    new System.ComponentModel.SortDescription("Name",
                    System.ComponentModel.ListSortDirection.Ascending));

               modulePropertyPane.ModuleParameters.ItemsSource = view;
            }
            else
            {
                modulePropertyPane.ModulePlugs.ItemsSource = null;
                modulePropertyPane.ModuleParameters.ItemsSource = null;
            }
        }

        public StackPanel CreateModule(CugViewModel model)
        {
            return new Module(model);
        }

        public UserControl CreateStructureGroup(CugViewModel model)
        {
            // Only a group with both dimensions zero gets the 200 by 200 starting size. A group
            // with just one zero dimension keeps it.
            if (model.Width == 0 && model.Height == 0)
            {
                model.Width = model.Height = 200; // default starting size
            }
            return new StructureGroup(model);
        }

        public UserControl CreateJunction(CugViewModel model)
        {
            return new NodeControl(model);
        }

        /// <summary>
        /// Assumes the element sits directly inside a DragCanvas and asks that canvas to activate
        /// its frame window.
        /// </summary>
        public void ActivateFrame(System.Windows.FrameworkElement WpfObject_)
        {
            (WpfObject_.Parent as DragCanvas).ActivateFrameWindow();
        }

        public System.Windows.FrameworkElement CreatePlug(PlugViewModel pvm, int docObHandle, int plugIdx)
        {
            return new Plug(pvm, docObHandle, plugIdx);
        }

        /// <summary>
        /// A preview handler on the window runs before the focused element gets the key. When the
        /// focused element itself is a DragCanvas, each arrow key drags by one unit in its
        /// direction and marks the event handled. That stops the default arrow-key handling, such
        /// as focus movement. All other keys pass through.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var focusedElem = Keyboard.FocusedElement;

            if (focusedElem is DragCanvas)
            {
                switch (e.Key)
                {
                    case Key.Left:
                        (focusedElem as DragCanvas).DoDragging(-1, 0);
                        e.Handled = true;
                        break;
                    case Key.Right:
                        (focusedElem as DragCanvas).DoDragging(1, 0);
                        e.Handled = true;
                        break;
                    case Key.Up:
                        (focusedElem as DragCanvas).DoDragging(0, -1);
                        e.Handled = true;
                        break;
                    case Key.Down:
                        (focusedElem as DragCanvas).DoDragging(0, 1);
                        e.Handled = true;
                        break;
                }
            }
        }

        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowProperties(null);

            applicationViewModel.OnFileNew();
        }

        /// <summary>
        /// Opening does not touch the recent-files list; each caller adds the entry itself. After a
        /// successful open, a non-empty document comment is shown, and the engine starts if the
        /// document asks to play on startup. A failed open does neither.
        /// </summary>
        private void OpenFile(string filename)
        {
            ShowProperties(null);    // must be early to prevent back reference to gui elements being closed.

            if (applicationViewModel.OpenDocumentFile(filename))
            {
                string comment = applicationViewModel.GetOpenComment();
                if (comment.Count() > 0)
                {
                    System.Windows.MessageBox.Show(comment);
                }

                if (applicationViewModel.PlayOnStartup())
                {
                    applicationViewModel.EngineRunning = true;
                }
            }
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The filter offers documents first, so that is the default selection, with backups as
            // a second choice.
            dlg.DefaultExt = ".se1"; // Default file extension
            dlg.Filter = "SynthEdit documents (.se1)|*.se1";
            dlg.Filter += "|SynthEdit Backups (*.se1backup)|*.se1backup"; // Filter files by extension

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                OpenFile(filename);
                AddRecentFile(filename);
            }
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowProperties(null);    // must be early to prevent back reference to gui elements being closed.

            applicationViewModel.DoFileClose();
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // An empty result means nothing was saved, so the recent list only records real save
            // paths. SaveAs_Executed applies the same rule through Length.
            string s = applicationViewModel.Save();

            if (s != "")
            {
                AddRecentFile(s);
            }
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string s = applicationViewModel.SaveAs();
            if (s.Length > 0)
                AddRecentFile(s);
        }

        private void HelpAbout_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The version string is cut at fixed search offsets into a short major and minor part
            // and a build part, which are shown as "<short> Build: <build>". The dialog is opened
            // modeless through Show.
            string version_full = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string version_short = version_full.Substring(0, version_full.IndexOf(".", 5));
            string version_trunc = version_short.Substring(0, version_full.IndexOf(".", 3));
            string version_build = version_short.Substring(version_full.IndexOf(".", 2) + 1);

            var dlg = new SynthEditWpf.dlgHelpAbout(version_trunc + " Build: " + version_build, applicationViewModel.isStoreApp());
            dlg.Owner = this; // Not .MainWindow as that is reported as "Null" for some reason. This allows us to centre.
            dlg.UserName.Text = applicationViewModel.RegisteredUser();
            dlg.ModuleCount.Text = "Modules Available: " + this.applicationViewModel.ModuleCount();
            
            dlg.Show();
        }

        /// <summary>
        /// Moves the file to the end of the list, the newest position, by removing any earlier copy
        /// before appending. With 16 entries already, adding a new file makes 17, so index 0, the
        /// oldest, is removed. The menu is then rebuilt.
        /// </summary>
        private void AddRecentFile(string filename)
        {
            // Remove existing
            Settings.recentFiles.Remove(filename);

            Settings.recentFiles.Add(filename);
            if (Settings.recentFiles.Count > maxRecentFiles)
                Settings.recentFiles.RemoveAt(0);

            UpdateRecentFilesMenu();

            SHAddToRecentDocs(3, filename);
        }

        /// <summary>
        /// Counts the items strictly between the items named RecentFilesTop and RecentFilesBottom,
        /// removes them, and inserts one item per recent file at the same index. Each insert lands
        /// above the previous one, so a list a, b, c shows as c, b, a with the newest at the top.
        /// Without a RecentFilesTop item nothing is removed and the entries go at the very top of
        /// the menu.
        /// </summary>
        private void UpdateRecentFilesMenu()
        {
            System.Windows.Controls.MenuItem menuRoot = (System.Windows.Controls.MenuItem)this.mainMenu.Items[0];

            int itemsToRemove = -1;
            int startInsert = 0;
            int i = 0;
            foreach (object subItem in menuRoot.Items)
            {
                if ((subItem as FrameworkElement).Name == "RecentFilesBottom")
                {
                    break;
                }
                if (itemsToRemove >= 0)
                {
                    itemsToRemove++;
                }
                if ((subItem as FrameworkElement).Name == "RecentFilesTop")
                {
                    itemsToRemove = 0;
                    startInsert = i + 1;
                }

                i++;
            }
            for (int j = 0; j < itemsToRemove; j++)
            {
                menuRoot.Items.RemoveAt(startInsert);
            }

            foreach (string filename in Settings.recentFiles)
            {
                var subItem = new System.Windows.Controls.MenuItem();
                subItem.Header = filename;
                menuRoot.Items.Insert(startInsert, subItem);
                subItem.Click += new RoutedEventHandler(OpenRecentDocument);
            }
        }

        /// <summary>
        /// The menu header holds the full path. Reopening also moves the entry to the newest
        /// position.
        /// </summary>
        private void OpenRecentDocument(object sender, RoutedEventArgs args)
        {
            var subItem = sender as System.Windows.Controls.MenuItem;

            OpenFile(subItem.Header as string);
            AddRecentFile(subItem.Header as string);
        }

        /// <summary>
        /// Closes the document through the same path as the Close command, then reopens the newest
        /// recent file.
        /// </summary>
        private void ReloadCurrentProject()
        {
            // Reload (may have been updated by SaveAs)
            Close_Executed(null, null);
            if (Settings.recentFiles.Count > 0)
            {
                OpenFile(Settings.recentFiles.Last());
            }
        }

        private void SaveAsVst_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The reload is queued at Background priority, so it runs only after the current
            // command has finished and pending higher-priority work is done.
            if (applicationViewModel.SaveAsVst(0))
            {
                //  To update last file menu this is called later
                Dispatcher.BeginInvoke(new Action(this.ReloadCurrentProject), DispatcherPriority.Background);
            }
        }

        private void Properties_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.DocumentProperties();
        }

        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private IntPtr CurrentView()
        {
            return this.DocumentPane.GetView();
        }

        /// <summary>
        /// GetViewUnderMouse returns the native view under the cursor and fills in the point. Zero
        /// means the cursor is not over a view, and nothing is inserted. The device transform's
        /// scale factors, for example 1.5 on a 150% display, are passed along so the view model can
        /// convert the point. The target frame is activated afterwards.
        /// </summary>
        public void DropModule(string uniqueid)
        {
            System.Windows.Point point = new System.Windows.Point();
            IntPtr ptr = DocumentPane.GetViewUnderMouse(ref point);

            if (ptr != IntPtr.Zero)
            {
                var s = PresentationSource.FromVisual(this);
                double dpiScaleX = s.CompositionTarget.TransformToDevice.M11;
                double dpiScaleY = s.CompositionTarget.TransformToDevice.M22;

                applicationViewModel.InsertModule(ptr, uniqueid, point, dpiScaleX, dpiScaleY);

                applicationViewModel.ActivateFrameWindow(ptr);
            }
        }

        // Find the full doc object window and insert current module
        public void DropModuleInCurrent(string uniqueid)
        {
            IntPtr ptr = CurrentView();
            if (ptr != IntPtr.Zero)
            {
                // No mouse position is involved here, so the point (-1, -1) and a scale of 1.0 are
                // passed in place of real cursor data.
                applicationViewModel.InsertModule(ptr, uniqueid, new System.Windows.Point(-1, -1), 1.0, 1.0);
            }
        }

        /// <summary>
        /// The edit commands below all act on the view that DocumentPane reports as current.
        /// </summary>
        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditUndo(CurrentView());
        }

        private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditRedo(CurrentView());
        }

        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditCut(CurrentView());
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditCopy(CurrentView());
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditPaste(CurrentView());
        }

        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditDelete(CurrentView());
        }

        private void Find_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens the same modal replace dialog as ReplaceModuleDialog, passing -1 in place of a
            // module handle.
            var rdlg = new SynthEditWpf.Dialogs.ReplaceDialog(applicationViewModel, -1);
            rdlg.Owner = this;
            rdlg.ShowDialog();
        }

        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditSelectAll(CurrentView());
        }

        private void EditToFront_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditToFront(CurrentView());
        }

        private void EditToBack_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditToBack(CurrentView());
        }

        private void EditContain_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditContain(CurrentView());
        }

        private void EditPreferences_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EditPreferences();
        }

        private void EditSnapToGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Goes through the CLR setter, so the view model and DragCanvas follow the new state.
            SnapEnabled = !SnapEnabled;
        }

        private void AudioStart_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EngineRunning = true;
        }

        private void AudioStop_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EngineRunning = false;
        }

        private void ToggleAudioStart_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.EngineRunning = !applicationViewModel.EngineRunning;
        }

        /// <summary>
        /// A true result from DoFileClose cancels the window close and leaves handlers, bindings
        /// and settings untouched. Otherwise the handlers are detached and the binding cleared
        /// before the view model is released, and settings are saved. A minimized window leaves the
        /// stored WindowState unchanged.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (applicationViewModel.DoFileClose())
            {
                e.Cancel = true;
                return;
            }

            applicationViewModel.DoRefreshModuleBrowserEvent -= RefreshModuleBrowser;
            applicationViewModel.DoDeferredMessageBox -= DeferredMessageBox;
            applicationViewModel.DoReplaceModuleEvent -= ReplaceModuleDialog;

            // Remove databinding from start/stop button.
            System.Windows.Data.BindingOperations.ClearBinding(
                this.PowerButton,
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty
                );

            // Save window size
            Settings.SnapEnabled = SnapEnabled;
            Settings.WindowTop = Top;
            Settings.WindowLeft = Left;
            Settings.WindowWidth = Width;
            Settings.WindowHeight = Height;

            if (this.WindowState == WindowState.Maximized)
            {
                Settings.WindowState = 1;
            }
            else if (this.WindowState == WindowState.Normal)
            {
                Settings.WindowState = 0;
            }

            Settings.ProgramVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Settings.Save();

            e.Cancel = false;


            // OnExit runs only after settings are saved. The field is then cleared, so no handler
            // can reach the released view model.
            applicationViewModel.OnExit();
            applicationViewModel = null;
        }

        /// <summary>
        /// This and the next three members forward native view management to DocumentPane.
        /// </summary>
        public void AddView(IntPtr fw, int t, int l, int b, int r)
        {
            this.DocumentPane.AddView(fw, t, l, b, r);
        }

        public void CloseAllViews()
        {
            this.DocumentPane.closeWindows();
        }

        public bool ViewToFront(IntPtr doc_object, int view_flag)
        {
            return this.DocumentPane.ViewToFront(doc_object, view_flag);
        }

        public int closeExcessWindows()
        {
            return this.DocumentPane.closeExcessWindows();
        }

        public IntPtr MainWindowHandle()
        {
            // The handle is IntPtr.Zero until the window's native window has been created.
            WindowInteropHelper wih = new WindowInteropHelper(this);
            return wih.Handle;
        }

        /// <summary>
        /// Averages the two resource colors channel by channel and packs the result with red in the
        /// low byte, then green, then blue, dropping alpha. For example, reds of 200 and 100 give
        /// 150 in bits 0 to 7.
        /// </summary>
        public int GetApproximateModuleFillColor()
        {
            System.Windows.Media.Color c1 = (System.Windows.Media.Color)this.FindResource("moduleColor");
            System.Windows.Media.Color c2 = (System.Windows.Media.Color)this.FindResource("moduleFillFadeEnd");
            int r = (c1.R + c2.R) / 2;
            int g = (c1.G + c2.G) / 2;
            int b = (c1.B + c2.B) / 2;
            return (r | (g << 8) | (b << 16));
        }

        // IMainWindow interface
        public void UpdateUndoMenus(bool p_CanUndo, bool p_CanRedo, string undo_description, string redo_description)
        {
            // Setting these dependency properties notifies anything bound to them, such as the
            // undo and redo menu items.
            this.CanUndo = p_CanUndo;
            this.CanRedo = p_CanRedo;
            this.UndoMenuText = undo_description;
            this.RedoMenuText = redo_description;
        }

        /// <summary>
        /// Hands a fixed web address to the shell, which opens it in the default handler.
        /// OnlineNews_Click does the same with another address.
        /// </summary>
        private void OnlineQA_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.maker.example/qa/");
        }

        private void OnlineNews_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://tech.groups.yahoo.com/group/syntheditusers/");
        }

        private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The build environment always has the HELP file in the source folder not the output.
            if (AppDomain.CurrentDomain.BaseDirectory.Contains(@"C:\SE\My Projects\SynthEdit\"))
                System.Diagnostics.Process.Start(@"..\..\synthedit.chm");
            else
               System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory
                                                        + "\\synthedit.chm");
            
        }

        /// <summary>
        /// Shows an open or save dialog and returns true when the user confirms. On success,
        /// filename is rewritten relative to the extension's default path when it lies under it,
        /// and the folder chosen is stored as the current folder for that extension. The open
        /// dialog accepts names that do not exist yet, because CheckFileExists is off.
        /// </summary>
        public bool FileDialog(bool isOpenDialog, string extension, ref string filename)
        {
            FileDialog dlg;
            if (isOpenDialog)
            {
                dlg = new OpenFileDialog();
                (dlg as OpenFileDialog).CheckFileExists = false;

            }
            else
                dlg = new SaveFileDialog();

             folderInfo info = this.applicationViewModel.getFolderInfo(extension);

             dlg.FileName = filename; // Default file name
             dlg.DefaultExt = extension; // Default file extension

            // A "bmp" request also accepts png files, an empty extension shows only All Files, and
            // every other extension gets its own described filter plus All Files.
            if (extension == "bmp")
                dlg.Filter = string.Format("{0} (*.{1},*.png)|*.{1};*.png|All Files (*.*)|*.*", info.description, info.extention); // Filter files by extension
            else
                if (extension == "")
                    dlg.Filter = "All Files (*.*)|*.*"; // Filter files by extension
                else
                    dlg.Filter = string.Format("{0} (*.{1})|*.{1}|All Files (*.*)|*.*", info.description, info.extention); // Filter files by extension

            filename = filename.Replace ('/', '\\');

            string folder = "";
            int pos = filename.LastIndexOf('\\');
            if (pos > -1)
            {
                folder = filename.Substring (0, pos);
            }

            string default_path = this.applicationViewModel.getDefaultPath(extension);
            // With no name given, the dialog starts in the stored current folder. A folder without
            // a drive colon counts as relative and is resolved under the default path. For "bmp"
            // it goes under skins\default first, so "images\knob.png" starts in
            // <default>\skins\default\images.
            if (filename == "")
            {
                folder = info.current_folder;
            }
            else
                if (folder.IndexOf(':') < 0)
                {
                    if (extension == "bmp")
                        folder = System.IO.Path.Combine ("skins\\default", folder);
                    folder = System.IO.Path.Combine (default_path, folder);
                }
            dlg.InitialDirectory = folder;

            bool? dialogResult = dlg.ShowDialog();

            if (dialogResult == true)
            {
                filename = dlg.FileName;
                this.applicationViewModel.setFolderInfoCurrent(info.extention, System.IO.Path.GetDirectoryName(filename));

                // The test is a case-insensitive prefix match. For example, with a default path
                // ending in Audio, the choice ...\Audio\drums\kick.wav becomes drums\kick.wav once
                // the leading backslash is trimmed. For "bmp" only the bare file name is kept. A
                // path outside the default path stays absolute.
                if (default_path.Length <= filename.Length && string.Compare(default_path, (filename.Substring(0, default_path.Length)), true) == 0)
                {
                    if (extension == "bmp")
                        filename = System.IO.Path.GetFileName (filename);
                    else
                        filename = filename.Substring(default_path.Length);
                }
                filename = filename.TrimStart(new char[] { '\\' });
            }
            return (dialogResult == true);
        }

        private void ExportWaves_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            applicationViewModel.ExportWaves();
        }

        private void ExportJson_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The chosen path goes to the view model's Export. Cancelling the dialog exports
            // nothing.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".txt"; // Default file extension
            dlg.Filter = "SynthEdit Json documents (.txt)|*.txt";
            dlg.Filter = "SynthEdit Json documents (.json)|*.json";

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                applicationViewModel.Export(dlg.FileName);
            }
        }

    }
}
