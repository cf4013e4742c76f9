/*
 * Module, StructureGroup and NodeControl share this canvas behaviour. Place binds an element to
 * its model and sets its left and top from the model. ShowAdorner draws a blue selection frame
 * around the element, clearing its earlier adorners first so that repeated calls do not stack
 * frames.
 */
using SynthEditCli;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Elsavex.Controls
{
    // What Module, StructureGroup and NodeControl share: their place on the canvas and the selection adorner.
    public static class CanvasItem
    {
        public static void Place(FrameworkElement element, CugViewModel model)
        {
            element.DataContext = model;
            Canvas.SetLeft(element, model.X);
            Canvas.SetTop(element, model.Y);
        }

        public static void ShowAdorner(UIElement element)
        {
            Close(element);
            // An element that is not yet in a visual tree with an adorner layer gets no frame,
            // because the null check skips it.
            AdornerLayer.GetAdornerLayer(element)?.Add(new Selection(element));
        }

        public static void Close(UIElement element)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            // With no layer, the empty array makes the loop do nothing, so a null layer is never
            // dereferenced.
            foreach (var adorner in layer?.GetAdorners(element) ?? new Adorner[0])
                layer.Remove(adorner);
        }

        private class Selection : Adorner
        {
            public Selection(UIElement element) : base(element)
            {
                // The frame is not hit-testable, so clicks pass through it to the element and the
                // canvas.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc) =>
                dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 2), new Rect(AdornedElement.RenderSize));
        }
    }
}
