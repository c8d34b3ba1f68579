using System.Windows;

namespace PrepareADUsers
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Worker-Modus: von UpdaterClient.StartUpdateAsync gestartet, ohne Fenster
            if (e.Args.Length > 0 && e.Args[0] == "--update-worker")
            {
                await UpdaterClient.RunUpdateWorkerAsync(e.Args);
                Shutdown();
                return;
            }

            MainWindow window = new MainWindow();
            window.Show();
        }
    }
}
