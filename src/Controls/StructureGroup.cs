/*
 * Shows a group as a translucent blue box at its model's place and size, titled with its name.
 * Unlike Module, its size comes from the model and is never written back.
 */
using SynthEditCli;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elsavex.Controls
{
    // A group: a box of the model's size, behind the modules it gathers.
    public class StructureGroup : UserControl, MyCanvasControl
    {
        public StructureGroup(CugViewModel model)
        {
            CanvasItem.Place(this, model);
            Width = model.Width;
            Height = model.Height;
            // Alpha 40 out of 255, so the box only tints what lies beneath it.
            Background = new SolidColorBrush(Color.FromArgb(40, 70, 90, 160));
            BorderBrush = Brushes.SteelBlue;
            BorderThickness = new Thickness(1);
            Content = new TextBlock { Text = model.Name, Margin = new Thickness(4) };
        }

        public void Close() => CanvasItem.Close(this);

        public void ShowAdorner() => CanvasItem.ShowAdorner(this);
    }
}
