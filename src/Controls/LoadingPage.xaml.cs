using System.Windows.Controls;

namespace Talnoren.WinDACPUtility.Controls
{
    /// <summary>
    /// Interaction logic for LoadingPage.xaml
    /// </summary>
    public partial class LoadingPage : UserControl
    {
        public LoadingPage()
        {
            InitializeComponent();
        }
    }
}
