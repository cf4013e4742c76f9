using SynthEditCli;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Elsavex.Controls
{
    // A plug of a module: its name, and the hole at the module's edge where its wires end.
    public class Plug : FrameworkElement, Plug_base
    {
        public readonly PlugViewModel Model;
        public readonly int Index;
        private readonly int docObHandle;
        private readonly List<Connector> connectors = new List<Connector>();
        private Point connectionPoint;
        private double emphasized;

        public Plug(PlugViewModel pvm, int docObHandle, int plugIdx)
        {
            Model = pvm;
            Index = plugIdx;
            this.docObHandle = docObHandle;
            ToolTip = pvm.Datatype;
            // The hole on the canvas, two levels up: module or junction, then the canvas.
            LayoutUpdated += (s, e) =>
            {
                if ((Parent as FrameworkElement)?.Parent is DragCanvas canvas)
                    ConnectionPoint = TranslatePoint(Hole, canvas);
            };
            MouseEnter += (s, e) => emphasizeLines();
            MouseLeave += (s, e) => emphasizeLines();
        }

        public int ModuleId => docObHandle;

        public double Emphasized
        {
            get { return emphasized; }
            set
            {
                emphasized = value;
                InvalidateVisual();
            }
        }

        public Point ConnectionPoint
        {
            get { return connectionPoint; }
            set
            {
                // Unchanged, or each wire's new layout would move it again, endlessly.
                if (value == connectionPoint)
                    return;
                connectionPoint = value;
                connectors.ForEach(c => c.Update());
            }
        }

        public bool isUiPlug() => Model.Datatype == "ui";

        public void AddConnector(Connector c) => connectors.Add(c);

        // Towards the plug a wire is drawn from: an output to an input (either for a junction) of another
        // module, and ui plugs only to ui plugs.
        public bool canAcceptConnection()
        {
            var from = DragCanvas.DragFrom as Plug;
            return from != null && from.ModuleId != ModuleId && from.isUiPlug() == isUiPlug()
                && (from.Model.Input != Model.Input || from.Model.Datatype == "any" || Model.Datatype == "any");
        }

        public bool MouseNearHole(Point p) => (p - ConnectionPoint).Length < 10;

        public void emphasizeLines() => connectors.ForEach(c => c.StrokeThickness = IsMouseOver ? 3 : 1.5);

        private Point Hole => new Point(Model.Input ? 4 : ActualWidth - 4, ActualHeight / 2);

        private FormattedText Label => new FormattedText(Model.Name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        protected override Size MeasureOverride(Size availableSize) => new Size(Label.Width + 20, 16);

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(emphasized > 0 ? Brushes.Orange : Brushes.Transparent, null, new Rect(RenderSize));
            dc.DrawEllipse(Brushes.Black, null, Hole, 3, 3);
            var label = Label;
            dc.DrawText(label, new Point(Model.Input ? 10 : ActualWidth - 10 - label.Width, 1));
        }
    }
}
