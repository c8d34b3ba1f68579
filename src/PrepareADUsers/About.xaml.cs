/*
 * Shows an About dialog that labels itself with the version of the assembly containing this window
 * class, and closes when its button is clicked.
 */
using System.CodeDom.Compiler;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PrepareADUsers
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            string versionFromAssembly = this.GetType().Assembly.GetName().Version.ToString();
            this.LabelProgramName.Content = "PrepareADUsers - Version " + versionFromAssembly;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window when it was opened with ShowDialog, which
            // then returns true.
            this.DialogResult = true;
        }
    }
}
