using System.Windows;

namespace LiveScreenCaptureSample
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The recorded video to send comes as the first argument.
            Upload upload = new Upload();
            if (e.Args.Length > 0)
            {
                upload.Filename = e.Args[0];
            }
            upload.Show();
        }
    }
}
