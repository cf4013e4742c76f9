/*
 * Draws a straight wire between two plugs' connection points. Each plug keeps its connectors and
 * calls Update when its point moves, which makes WPF recompute the line.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace Elsavex.Controls
{
    // The wire between two plugs, following their connection points.
    public class Connector : Shape
    {
        private readonly Plug_base from;
        private readonly Plug_base to;

        public Connector(Plug_base from, Plug_base to)
        {
            this.from = from;
            this.to = to;
            Stroke = Brushes.DarkSlateBlue;
            StrokeThickness = 1.5;
            IsHitTestVisible = false;
            from.AddConnector(this);
            to.AddConnector(this);
        }

        /// <summary>
        /// The geometry is rebuilt on each measure, so it reads the plugs' current points.
        /// </summary>
        protected override Geometry DefiningGeometry => new LineGeometry(from.ConnectionPoint, to.ConnectionPoint);

        public void Update()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }
    }
}
