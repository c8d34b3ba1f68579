using System.Collections.Generic;
using System.Windows;

namespace PrepareADUsers
{
    /// <summary>
    /// Interaction logic for ManualSelectionWindow.xaml
    /// </summary>
    public partial class ManualSelectionWindow : Window
    {
        /// <summary>Gewählter AD-Benutzer; null, wenn nichts gewählt wurde.</summary>
        public MainWindow.AdUserDto SelectedUser { get; private set; }

        public ManualSelectionWindow(List<MainWindow.AdUserDto> candidates)
        {
            InitializeComponent();
            // Die Einträge zeigen AdUserDto.ToString(), also "Name (login)".
            CandidateList.ItemsSource = candidates;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedUser = CandidateList.SelectedItem as MainWindow.AdUserDto;
            this.DialogResult = true;
        }
    }
}
