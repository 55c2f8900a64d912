using System.Windows;
using System.Windows.Controls;
using Obnorix.StudentApp.ViewModels;

namespace Obnorix.StudentApp.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();

    /// <summary>A PasswordBox has no bindable text, so the PIN is handed over from here.</summary>
    private async void OnSubmitPin(object sender, RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel home) return;
        await home.SubmitPinAsync(Pin.Password);
        Pin.Clear();
    }
}
