/*
 * Only loads its XAML layout; no further behaviour here.
 */
using System.Windows.Controls;

namespace Elsavex.Controls
{
    public partial class ModulePropertyPane : UserControl
    {
        public ModulePropertyPane()
        {
            InitializeComponent();
        }
    }
}
