using System.Windows;

namespace LiveScreenCaptureSample
{
    /// <summary>
    /// Interaction logic for InstallEncoder.xaml
    /// </summary>
    public partial class InstallEncoder : Window
    {
        public InstallEncoder()
        {
            // Loads the XAML; labelinstalando and label2 stay null until then.
            InitializeComponent();
        }
    }
}
