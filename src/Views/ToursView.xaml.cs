using System.Windows.Controls;

namespace Astronomy.Views;

public partial class ToursView : UserControl
{
    public ToursView()
    {
        InitializeComponent();
    }
}
