using Elsavex.Controls;
using SynthEditCli;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// In MainWindow's namespace: there a plain "Module" would also name System.Reflection.Module.
namespace Elsavex.Application
{
    // A module: its title, then the plugs the engine adds.
    public class Module : StackPanel, MyCanvasControl
    {
        public Module(CugViewModel model)
        {
            CanvasItem.Place(this, model);
            MinWidth = 100;
            Background = new LinearGradientBrush((Color)FindResource("moduleColor"), (Color)FindResource("moduleFillFadeEnd"), 90);
            Children.Add(new TextBlock { Text = model.Name, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            // The engine places new modules and sizes groups by the laid-out size.
            SizeChanged += (s, e) =>
            {
                model.Width = ActualWidth;
                model.Height = ActualHeight;
            };
        }

        public void Close() => CanvasItem.Close(this);

        public void ShowAdorner() => CanvasItem.ShowAdorner(this);
    }
}
