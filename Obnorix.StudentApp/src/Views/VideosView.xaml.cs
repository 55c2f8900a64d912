using System.Windows.Controls;

namespace Obnorix.StudentApp.Views;

public partial class VideosView : UserControl
{
    public VideosView() => InitializeComponent();
}
