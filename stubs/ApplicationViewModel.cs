// Stands in for the native audio and document engine. It keeps the document in memory as XML (modules with
// their place, plugs and parameters, and the wires between plugs), saves and opens it, edits it with undo and
// draws it through IMainWindow. There is no audio: EngineRunning is only a flag.
using Elsavex.Application;
using Elsavex.Controls;
using Newtonsoft.Json;
using SynthEdit_CS_Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Linq;

namespace SynthEditCli
{
    public class folderInfo
    {
        public string description;
        public string extention;
        public string current_folder;
    }

    public class MessageBoxEventArgs : EventArgs
    {
        public string text;
        public int flags;
    }

    public class ModuleEventArgs : EventArgs
    {
        public int handle;
    }

    // The document: modules in drawing order, then wires whose ends are "module:plug".
    public class ContainerViewModel
    {
        public readonly XElement Doc = new XElement("document");

        public List<CugViewModel> Modules => Doc.Elements("module").Select(m => new CugViewModel(m)).ToList();

        public IEnumerable<XElement> Wires => Doc.Elements("wire");

        public Size GetBounds() => new Size(Modules.Select(m => m.X + m.Width).DefaultIfEmpty().Max(),
                                            Modules.Select(m => m.Y + m.Height).DefaultIfEmpty().Max());
    }

    public class ApplicationViewModel : INotifyPropertyChanged
    {
        private const string BuiltInModules = @"<types>
<module t='osc' n='Oscillator' c='Waveform'><plug n='Pitch' d='float' in='1' v='5'/><plug n='Pulse Width' d='float' in='1' v='0'/><plug n='Audio Out' d='audio'/><param n='Waveform' d='text' v='Sine'/><param n='Phase' d='float' v='0' hidden='1'/></module>
<module t='wave' n='Wave Player' c='Waveform'><plug n='Gate' d='float' in='1' v='0'/><plug n='Left' d='audio'/><plug n='Right' d='audio'/><param n='Filename' d='file' v=''/></module>
<module t='filter' n='Filter' c='Filters'><plug n='Signal In' d='audio' in='1'/><plug n='Cutoff' d='float' in='1' v='1000'/><plug n='Resonance' d='float' in='1' v='0.5'/><plug n='Signal Out' d='audio'/></module>
<module t='vca' n='VCA' c='Modifiers'><plug n='Signal In' d='audio' in='1'/><plug n='Volume' d='float' in='1' v='1'/><plug n='Signal Out' d='audio'/><param n='Curve' d='text' v='Linear'/></module>
<module t='slider' n='Slider' c='Controls'><plug n='Position' d='ui' in='1' v='0'/><plug n='Position Out' d='ui'/><plug n='Signal Out' d='float'/><param n='Caption' d='text' v='Level'/></module>
<module t='group' n='Group' c='Special'/>
<module t='junction' n='Junction' c='Special'><plug n='' d='any' in='1'/></module>
</types>";

        private readonly IMainWindow window;
        private readonly ContainerViewModel document = new ContainerViewModel();
        // Snapshots of the document with the edit that made each; current is the one shown.
        private readonly List<KeyValuePair<string, XElement>> history = new List<KeyValuePair<string, XElement>>();
        private readonly Queue<string> messages = new Queue<string>();
        private readonly Dictionary<string, folderInfo> folders = new Dictionary<string, folderInfo>();
        private XElement types;
        private XElement clipboard;
        private int current;
        private string path;
        private bool modified;
        private bool snap;
        private bool running;
        private HwndSource frame;
        private ScrollViewer root;
        private Canvas canvas;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler DoRefreshModuleBrowserEvent;
        public event EventHandler DoReplaceModuleEvent;
        public event EventHandler<MessageBoxEventArgs> DoDeferredMessageBox;

        public ApplicationViewModel(IMainWindow window)
        {
            this.window = window;
            types = XElement.Parse(BuiltInModules);
            ValueViewModel.Edited = Push;
            // No view yet: CreateDragCanvas hands the canvas the window's reference to this engine,
            // which is set only once this constructor returns.
            Load(new XElement("document"), null);
        }

        public bool EngineRunning
        {
            get { return running; }
            set
            {
                running = value;
                Notify("EngineRunning");
            }
        }

        public string Title => (path == null ? "Untitled" : Path.GetFileName(path)) + (modified ? " *" : "");

        // Module types, by category and name.
        public List<CugViewModel> ModuleTypes => types.Elements("module").Select(m => new CugViewModel(m)).OrderBy(m => m.Category).ThenBy(m => m.Name).ToList();

        // The modules of the document.
        public List<CugViewModel> Modules => document.Modules;

        public int ModuleCount() => types.Elements("module").Count();

        public void RescanModules()
        {
            types = XElement.Parse(BuiltInModules);
            DoRefreshModuleBrowserEvent?.Invoke(this, EventArgs.Empty);
        }

        public void PopulateInsertMenu(MenuItem root)
        {
            foreach (var category in ModuleTypes.GroupBy(m => m.Category))
            {
                var sub = new MenuItem { Header = category.Key };
                foreach (var type in category)
                {
                    var item = new MenuItem { Header = type.Name };
                    item.Click += (s, e) => window.DropModule(type.TypeId);
                    sub.Items.Add(item);
                }
                root.Items.Add(sub);
            }
        }

        public string RegisteredUser() => "Unregistered";

        public bool isStoreApp() => false;

        public void SetSnapEnabled(bool enabled) => snap = enabled;

        public void OnTimer()
        {
            while (messages.Count > 0)
                DoDeferredMessageBox?.Invoke(this, new MessageBoxEventArgs { text = messages.Dequeue() });
        }

        public void OnExit() => EngineRunning = false;

        #region Document...
        public void OnFileNew()
        {
            if (!DoFileClose())
                ShowView();
        }

        public bool OpenDocumentFile(string filename)
        {
            XElement loaded = null;
            try
            {
                loaded = XElement.Load(filename);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException)
            {
                // Left null, and told below like any file that is not a project.
            }
            if (loaded?.Name != "document")
            {
                messages.Enqueue("Can't open " + filename + ": it is missing or not a project.");
                return false;
            }
            if (DoFileClose())
                return false;
            Load(loaded, filename);
            ShowView();
            return true;
        }

        public string GetOpenComment() => (string)document.Doc.Attribute("comment") ?? "";

        public bool PlayOnStartup() => (bool?)document.Doc.Attribute("play") == true;

        // True when the user cancels.
        public bool DoFileClose()
        {
            if (modified)
            {
                var answer = MessageBox.Show("Save changes to " + Title + "?", "Close", MessageBoxButton.YesNoCancel);
                if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && Save() == "")
                    return true;
            }
            frame?.Dispose();
            frame = null;
            canvas = null;
            window.closeExcessWindows();
            Load(new XElement("document"), null);
            return false;
        }

        public string Save() => path == null ? SaveAs() : Write(path);

        // The file saved to, or "" when cancelled.
        public string SaveAs()
        {
            string name = path ?? "untitled.se1";
            if (frame == null || !window.FileDialog(false, "se1", ref name))
                return "";
            return Write(Path.Combine(getDefaultPath("se1"), name));
        }

        public void DocumentProperties()
        {
            var comment = new TextBox { Text = GetOpenComment(), AcceptsReturn = true, MinWidth = 300, MinHeight = 80 };
            var play = new CheckBox { Content = "Play on startup", IsChecked = PlayOnStartup() };
            if (frame != null && Ask("Document Properties", new Label { Content = "Comment, shown on opening:" }, comment, play))
            {
                document.Doc.SetAttributeValue("comment", comment.Text);
                document.Doc.SetAttributeValue("play", play.IsChecked == true);
                Push("Properties");
            }
        }

        public void Export(string file) => File.WriteAllText(file, JsonConvert.SerializeXNode(document.Doc, Formatting.Indented));

        // Copies the wave files the document names into the folder of a file the user picks.
        public void ExportWaves()
        {
            string name = "";
            if (!window.FileDialog(false, "wav", ref name))
                return;
            string folder = Path.GetDirectoryName(Path.Combine(getDefaultPath("wav"), name));
            foreach (var wave in Modules.SelectMany(m => m.Parameters).Where(p => p.Datatype == "file" && !string.IsNullOrEmpty(p.Value)))
            {
                string source = Path.Combine(getDefaultPath("wav"), wave.Value);
                try
                {
                    File.Copy(source, Path.Combine(folder, Path.GetFileName(source)), true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    messages.Enqueue(e.Message);
                }
            }
        }

        // Saves, then writes the plug-in's patch description beside the project: format 2 or 3, 0 asks.
        public bool SaveAsVst(int format)
        {
            if (format == 0)
            {
                var answer = MessageBox.Show("Save as a VST3 plug-in? No saves a VST2 one.", "Save as Plugin", MessageBoxButton.YesNoCancel);
                if (answer == MessageBoxResult.Cancel)
                    return false;
                format = answer == MessageBoxResult.Yes ? 3 : 2;
            }
            if (Save() == "")
                return false;
            new XElement("plugin", new XAttribute("format", format), new XAttribute("name", Path.GetFileNameWithoutExtension(path)),
                Modules.SelectMany(m => m.Parameters.Where(p => !p.Hidden).Select(p => new XElement("parameter",
                    new XAttribute("module", m.Name), new XAttribute("name", p.Name), new XAttribute("value", p.Value ?? "")))))
                .Save(Path.ChangeExtension(path, format == 3 ? ".vst3.xml" : ".vst2.xml"));
            return true;
        }

        private static string PreferenceFile => Path.Combine(ApplicationSettings.Folder, "preferences.txt");

        public bool LoadLastFile() => !File.Exists(PreferenceFile) || File.ReadAllText(PreferenceFile) == "True";

        public void EditPreferences()
        {
            var reopen = new CheckBox { Content = "Open the last project at startup", IsChecked = LoadLastFile() };
            if (Ask("Preferences", reopen))
            {
                Directory.CreateDirectory(ApplicationSettings.Folder);
                File.WriteAllText(PreferenceFile, reopen.IsChecked.ToString());
            }
        }

        private void Load(XElement loaded, string file)
        {
            document.Doc.ReplaceAll(loaded.Attributes(), loaded.Nodes());
            path = file;
            history.Clear();
            current = -1;
            Push("");
            modified = false;
            Notify("Title");
        }

        private string Write(string file)
        {
            try
            {
                document.Doc.Save(file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                messages.Enqueue(e.Message);
                return "";
            }
            path = file;
            modified = false;
            Notify("Title");
            return file;
        }

        private static bool Ask(string title, params Control[] fields)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };
            foreach (var field in fields)
                panel.Children.Add(field);
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(ok);
            var dialog = new Window { Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, Owner = System.Windows.Application.Current.MainWindow };
            ok.Click += (s, e) => dialog.DialogResult = true;
            return dialog.ShowDialog() == true;
        }
        #endregion

        #region Folders...
        public folderInfo getFolderInfo(string extension)
        {
            folderInfo info;
            if (!folders.TryGetValue(extension, out info))
            {
                folders[extension] = info = new folderInfo
                {
                    description = extension == "se1" ? "Projects" : extension.ToUpper() + " files",
                    extention = extension,
                    current_folder = getDefaultPath(extension)
                };
            }
            return info;
        }

        public string getDefaultPath(string extension) => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public void setFolderInfoCurrent(string extension, string folder) => getFolderInfo(extension).current_folder = folder;
        #endregion

        #region View...
        public void ActivateFrameWindow(IntPtr view) => window.ViewToFront(view, 0);

        // A frame window for the document, shown by the window's document pane, with the canvas inside.
        private void ShowView()
        {
            window.CloseAllViews();
            frame = new HwndSource(new HwndSourceParameters("view", 600, 400) { ParentWindow = window.MainWindowHandle(), WindowStyle = (int)(WS.CHILD | WS.VISIBLE) });
            window.AddView(frame.Handle, 0, 0, 400, 600);
            HwndSource source = null;
            canvas = window.CreateDragCanvas(document, frame.Handle, frame.Handle, ref source);
            source.RootVisual = root = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            Draw();
        }

        private void Draw()
        {
            if (canvas == null)
                return;
            foreach (var shown in canvas.Children.OfType<MyCanvasControl>())
                shown.Close();
            canvas.Children.Clear();
            var plugs = new Dictionary<string, Plug_base>();
            foreach (var m in Modules)
            {
                var made = new List<FrameworkElement>();
                for (int i = 0; i < m.Plugs_.Count; i++)
                {
                    made.Add(window.CreatePlug(m.Plugs_[i], m.Handle, i));
                    plugs[m.Plugs_[i].Key] = (Plug_base)made[i];
                }
                if (m.TypeId == "group")
                {
                    canvas.Children.Add(window.CreateStructureGroup(m));
                }
                else if (m.TypeId == "junction")
                {
                    var junction = window.CreateJunction(m);
                    junction.Content = made[0];
                    canvas.Children.Add(junction);
                }
                else
                {
                    var module = window.CreateModule(m);
                    made.ForEach(p => module.Children.Add(p));
                    canvas.Children.Add(module);
                }
            }
            foreach (var wire in document.Wires)
                canvas.Children.Add(new Connector(plugs[(string)wire.Attribute("a")], plugs[(string)wire.Attribute("b")]));
            ShowSelection();
        }

        private void ShowSelection()
        {
            foreach (FrameworkElement e in canvas.Children)
            {
                if (e is MyCanvasControl control && ((CugViewModel)e.DataContext).Selected)
                    control.ShowAdorner();
                else
                    (e as MyCanvasControl)?.Close();
            }
            var selected = Selection.ToList();
            window.ShowProperties(selected.Count == 1 ? selected[0] : null);
        }
        #endregion

        #region Edits...
        private IEnumerable<CugViewModel> Selection => Modules.Where(m => m.Selected).ToList();

        private bool IsView(IntPtr view) => frame != null && view == frame.Handle;

        private bool HasSelection(IntPtr view) => IsView(view) && Selection.Any();

        // Every edit ends here: a snapshot to undo to, and the menus told.
        private void Push(string description)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(new KeyValuePair<string, XElement>(description, new XElement(document.Doc)));
            current = history.Count - 1;
            modified = true;
            Menus();
        }

        private void Edited(string description)
        {
            Push(description);
            Draw();
        }

        private void Menus()
        {
            bool canRedo = current < history.Count - 1;
            window.UpdateUndoMenus(current > 0, canRedo, "Undo " + history[current].Key, canRedo ? "Redo " + history[current + 1].Key : "Redo");
            Notify("Title");
        }

        private void Restore(int index)
        {
            current = index;
            document.Doc.ReplaceAll(history[index].Value.Attributes(), history[index].Value.Nodes());
            modified = true;
            Menus();
            Draw();
        }

        private int NextHandle() => Modules.Select(m => m.Handle).DefaultIfEmpty().Max() + 1;

        private XElement NewModule(string uniqueid)
        {
            var module = new XElement(types.Elements("module").First(t => (string)t.Attribute("t") == uniqueid));
            module.SetAttributeValue("id", NextHandle());
            return module;
        }

        // Whether a wire ends on the module, at plug fromPlug or later.
        private static bool Touches(XElement wire, int handle, int fromPlug = 0) =>
            wire.Attributes().Any(end => end.Value.StartsWith(handle + ":") && int.Parse(end.Value.Split(':')[1]) >= fromPlug);

        // The point is in the view's pixels; (-1,-1) puts the module below the others.
        public void InsertModule(IntPtr view, string uniqueid, Point point, double dpiScaleX, double dpiScaleY)
        {
            if (!IsView(view))
                return;
            var module = new CugViewModel(NewModule(uniqueid));
            Point at = point.X < 0 ? new Point(24, Modules.Select(m => m.Y + m.Height + 12).DefaultIfEmpty(24).Max())
                                   : root.TranslatePoint(new Point(point.X / dpiScaleX, point.Y / dpiScaleY), canvas);
            if (snap)
                at = new Point(Math.Round(at.X / 12) * 12, Math.Round(at.Y / 12) * 12);
            module.X = at.X;
            module.Y = at.Y;
            foreach (var m in Selection)
                m.Selected = false;
            module.Selected = true;
            document.Doc.Add(module.Element);
            Edited("Insert " + module.Name);
        }

        // A click selects the module (-1: none); add keeps the rest selected.
        public void Select(int handle, bool add)
        {
            foreach (var m in Modules)
                m.Selected = m.Handle == handle || add && m.Selected;
            ShowSelection();
            var shown = canvas.Children.OfType<FrameworkElement>().FirstOrDefault(e => (e.DataContext as CugViewModel)?.Handle == handle);
            if (shown != null)
                window.ActivateFrame(shown);
        }

        public void MoveSelection(double dx, double dy)
        {
            foreach (var m in Selection)
            {
                m.X += dx;
                m.Y += dy;
            }
            Edited("Move");
        }

        public void Connect(int fromModule, int fromPlug, int toModule, int toPlug)
        {
            document.Doc.Add(new XElement("wire", new XAttribute("a", fromModule + ":" + fromPlug), new XAttribute("b", toModule + ":" + toPlug)));
            Edited("Connect");
        }

        // Asks the window to offer module types for this module.
        public void ReplaceModuleRequest(int handle) => DoReplaceModuleEvent?.Invoke(this, new ModuleEventArgs { handle = handle });

        // The module becomes one of the type, in the same place; wires to plugs it lacks go.
        public void ReplaceModule(int handle, string uniqueid)
        {
            var old = Modules.First(m => m.Handle == handle);
            var replacement = new CugViewModel(NewModule(uniqueid));
            replacement.Element.SetAttributeValue("id", handle);
            replacement.X = old.X;
            replacement.Y = old.Y;
            replacement.Selected = old.Selected;
            document.Wires.Where(w => Touches(w, handle, replacement.Plugs_.Count)).Remove();
            old.Element.ReplaceWith(replacement.Element);
            Edited("Replace");
        }

        public void EditUndo(IntPtr view)
        {
            if (IsView(view) && current > 0)
                Restore(current - 1);
        }

        public void EditRedo(IntPtr view)
        {
            if (IsView(view) && current < history.Count - 1)
                Restore(current + 1);
        }

        public void EditCut(IntPtr view)
        {
            EditCopy(view);
            Delete(view, "Cut");
        }

        // The selected modules and the wires between them.
        public void EditCopy(IntPtr view)
        {
            if (!HasSelection(view))
                return;
            var handles = new HashSet<string>(Selection.Select(m => m.Handle.ToString()));
            clipboard = new XElement("document", Selection.Select(m => m.Element),
                document.Wires.Where(w => w.Attributes().All(end => handles.Contains(end.Value.Split(':')[0]))));
        }

        // The copy lands beside the original, selected, with handles of its own.
        public void EditPaste(IntPtr view)
        {
            if (!IsView(view) || clipboard == null)
                return;
            var copy = new XElement(clipboard);
            var renamed = new Dictionary<string, string>();
            int next = NextHandle();
            foreach (var m in Selection)
                m.Selected = false;
            foreach (var m in copy.Elements("module").Select(e => new CugViewModel(e)))
            {
                renamed[m.Handle.ToString()] = next.ToString();
                m.Element.SetAttributeValue("id", next++);
                m.X += 24;
                m.Y += 24;
            }
            foreach (var end in copy.Elements("wire").Attributes())
                end.Value = renamed[end.Value.Split(':')[0]] + ":" + end.Value.Split(':')[1];
            document.Doc.Add(copy.Elements());
            Edited("Paste");
        }

        public void EditDelete(IntPtr view) => Delete(view, "Delete");

        private void Delete(IntPtr view, string description)
        {
            if (!HasSelection(view))
                return;
            foreach (var m in Selection)
            {
                document.Wires.Where(w => Touches(w, m.Handle)).Remove();
                m.Element.Remove();
            }
            Edited(description);
        }

        public void EditSelectAll(IntPtr view)
        {
            if (!IsView(view))
                return;
            foreach (var m in Modules)
                m.Selected = true;
            ShowSelection();
        }

        public void EditToFront(IntPtr view)
        {
            if (!HasSelection(view))
                return;
            foreach (var m in Selection)
            {
                m.Element.Remove();
                document.Doc.Add(m.Element);
            }
            Edited("Bring to Front");
        }

        public void EditToBack(IntPtr view)
        {
            if (!HasSelection(view))
                return;
            foreach (var m in Selection.Reverse())
            {
                m.Element.Remove();
                document.Doc.AddFirst(m.Element);
            }
            Edited("Send to Back");
        }

        // A group box sized round the selection, behind it.
        public void EditContain(IntPtr view)
        {
            if (!HasSelection(view))
                return;
            var selection = Selection;
            var group = new CugViewModel(NewModule("group"));
            group.X = selection.Min(m => m.X) - 12;
            group.Y = selection.Min(m => m.Y) - 24;
            group.Width = selection.Max(m => m.X + m.Width) + 12 - group.X;
            group.Height = selection.Max(m => m.Y + m.Height) + 12 - group.Y;
            document.Doc.AddFirst(group.Element);
            Edited("Contain");
        }
        #endregion

        private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
