using System.Windows;
using System.Windows.Controls;
using Astronomy.Astro;

namespace Astronomy.Views;

/// <summary>Listar de guidade turerna; en tur startas i himlavyn med turpanelen.</summary>
public partial class ToursView : UserControl
{
    public ToursView()
    {
        InitializeComponent();
        TourList.ItemsSource = Tours.All;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Tour tour }) MainWindow.Instance?.StartTour(tour);
    }
}
