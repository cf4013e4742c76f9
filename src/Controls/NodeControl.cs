using SynthEditCli;
using System.Windows.Controls;

namespace Elsavex.Controls
{
    // A junction: the dot of the plug that the engine sets as its Content.
    public class NodeControl : UserControl, MyCanvasControl
    {
        public NodeControl(CugViewModel model)
        {
            CanvasItem.Place(this, model);
        }

        public void Close() => CanvasItem.Close(this);

        public void ShowAdorner() => CanvasItem.ShowAdorner(this);
    }
}
