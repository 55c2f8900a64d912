using System.Windows.Controls;

namespace Obnorix.StudentApp.Views;

public partial class ExamView : UserControl
{
    public ExamView() => InitializeComponent();
}
