/*
 * Turns mouse input on a view's canvas into engine edits. A press on a plug starts a rubber-band
 * wire; plugs near the cursor that can accept it light up, and releasing over one connects them. A
 * press on a module selects it and starts a move: the selected elements shift locally, and on
 * release the total offset goes to the engine in a single call. A press elsewhere clears the
 * selection. The static DragFrom lets plugs check whether they can accept the wire being drawn.
 */
using Elsavex.Application;
using SynthEditCli;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Elsavex.Controls
{
    // A view's canvas. The mouse selects, moves and wires modules; each change goes to the engine, which
    // owns the document and draws it anew.
    public class DragCanvas : Canvas
    {
        /// <summary>
        /// Shared by every canvas and set from outside; when true, drags and arrow-key steps are
        /// rounded to GridStep.
        /// </summary>
        public static bool SnapEnabled;

        // The plug a wire is being drawn from, for Plug.canAcceptConnection.
        public static Plug_base DragFrom;

        /// <summary>
        /// Pixels per grid step, used for snapped drags and arrow keys.
        /// </summary>
        private const int GridStep = 12;
        private readonly IntPtr frame;
        private readonly ApplicationViewModel appvm;
        /// <summary>
        /// pressedAt is where the press began. moved is the offset already applied to the selected
        /// elements during this drag, so each mouse move applies only the difference.
        /// </summary>
        private Point pressedAt;
        private Vector moved;
        private bool dragging;
        private Line wire;

        public DragCanvas(ContainerViewModel svm, IntPtr frame, ApplicationViewModel appvm)
        {
            DataContext = svm;
            this.frame = frame;
            this.appvm = appvm;
            Background = Brushes.White;
            Focusable = true;
            // A module type dragged from the browser; the browser inserts it where it lands.
            AllowDrop = true;
        }

        public void ActivateFrameWindow() => appvm.ActivateFrameWindow(frame);

        // The arrow keys: one grid step when snapping, else one pixel.
        public void DoDragging(double dx, double dy)
        {
            // dx and dy count steps, so with snapping on, dx 1 moves the selection 12 pixels.
            int step = SnapEnabled ? GridStep : 1;
            appvm.MoveSelection(dx * step, dy * step);
        }

        /// <summary>
        /// Plugs are found one level down, as logical children of the canvas's direct children
        /// (modules and junctions); plugs nested deeper are not found.
        /// </summary>
        private IEnumerable<Plug_base> Plugs => Children.OfType<FrameworkElement>().SelectMany(c => LogicalTreeHelper.GetChildren(c).OfType<Plug_base>());

        private T Find<T>(object source) where T : class
        {
            // Walks up from the hit element, through visual parents where possible and logical
            // parents for non-visuals such as text runs, and stops at this canvas, so a hit on the
            // canvas background gives null.
            for (var d = source as DependencyObject; d != null && d != this; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is T found)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The model of the canvas control that contains the hit, or null for empty canvas.
        /// </summary>
        private CugViewModel ModuleAt(object source) => (Find<MyCanvasControl>(source) as FrameworkElement)?.DataContext as CugViewModel;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Focus gives the canvas the keyboard, so arrow keys and edit commands reach it after
            // a click.
            Focus();
            pressedAt = e.GetPosition(this);
            moved = new Vector();
            // A press on a plug starts a wire even inside a module, because the plug is found
            // before the module.
            DragFrom = Find<Plug_base>(e.OriginalSource);
            if (DragFrom != null)
            {
                wire = new Line { X1 = DragFrom.ConnectionPoint.X, Y1 = DragFrom.ConnectionPoint.Y, X2 = pressedAt.X, Y2 = pressedAt.Y, Stroke = Brushes.OrangeRed, IsHitTestVisible = false };
                Children.Add(wire);
            }
            else
            {
                // A click on a selected module keeps the selection, so that all of it can be dragged.
                var module = ModuleAt(e.OriginalSource);
                bool add = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                // A click on empty canvas passes -1, which clears the selection unless Control is
                // held, in which case add keeps the others selected.
                if (module == null || add || !module.Selected)
                    appvm.Select(module?.Handle ?? -1, add);
                // Only a press on a module starts a move; on empty canvas, moving the mouse does
                // nothing.
                dragging = module != null;
            }
            // Capture keeps mouse moves and the release coming here even when the pointer leaves
            // the canvas.
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (wire != null)
            {
                wire.X2 = p.X;
                wire.Y2 = p.Y;
                // A plug lights up only when the cursor is within 10 pixels of its hole and it can
                // take the wire; Emphasized 1 marks the release target.
                foreach (var plug in Plugs)
                    plug.Emphasized = plug.MouseNearHole(p) && plug.canAcceptConnection() ? 1 : 0;
            }
            else if (dragging)
            {
                Vector d = p - pressedAt;
                // Snapping rounds the total offset, not each step; for example, d (17, 5) becomes
                // (12, 0), since 17/12 rounds to 1 and 5/12 rounds to 0.
                if (SnapEnabled)
                    d = new Vector(Math.Round(d.X / GridStep) * GridStep, Math.Round(d.Y / GridStep) * GridStep);
                foreach (FrameworkElement c in Children)
                {
                    if (c.DataContext is CugViewModel m && m.Selected)
                    {
                        // Each element shifts only by the change since the last move: if moved was
                        // (12, 0) and d is now (24, 0), each element moves 12 pixels.
                        SetLeft(c, GetLeft(c) + d.X - moved.X);
                        SetTop(c, GetTop(c) + d.Y - moved.Y);
                    }
                }
                moved = d;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            if (wire != null)
            {
                Children.Remove(wire);
                wire = null;
                // The first emphasized plug is the target, and every plug loses its emphasis
                // before the wire is connected.
                var target = Plugs.FirstOrDefault(p => p.Emphasized > 0);
                foreach (var plug in Plugs)
                    plug.Emphasized = 0;
                if (target != null)
                    appvm.Connect(DragFrom.ModuleId, ((Plug)DragFrom).Index, target.ModuleId, ((Plug)target).Index);
                DragFrom = null;
            }
            else if (dragging && moved.Length > 0)
            {
                // The whole drag becomes one engine edit with the rounded total offset; a press
                // and release without movement sends nothing.
                appvm.MoveSelection(moved.X, moved.Y);
            }
            dragging = false;
        }

        // On empty canvas the insert menu, whose items insert at the mouse; on a module, Replace.
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            var module = ModuleAt(e.OriginalSource);
            var menu = new ContextMenu();
            if (module == null)
            {
                // The shared insert menu item is detached from its current parent first, because a
                // WPF element can have only one logical parent.
                MenuItem insert = MainWindow.insertMenuStructure;
                (insert.Parent as ItemsControl)?.Items.Remove(insert);
                menu.Items.Add(insert);
            }
            else
            {
                var replace = new MenuItem { Header = "Replace..." };
                replace.Click += (s, a) => appvm.ReplaceModuleRequest(module.Handle);
                menu.Items.Add(replace);
            }
            // Handled stops the right-button release from bubbling further once the menu is open.
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
