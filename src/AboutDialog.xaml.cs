/*
 * Shows an about window whose label text is assembled when the window initializes, and opens its
 * hyperlinks in the system's default handler.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;

namespace PopUp3D
{
    /// <summary>
    /// Lógica de interacción para AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        readonly int[] POS = { 12, 11, 2, 18, 23, 17, 30, 13, 9, 27, 15, 20, 1, 8, 21, 24, 29, 14, 6, 25, 16, 5, 28, 3, 4, 22, 26, 10, 19, 7, 31 };
        readonly char[] CHARS = { '0', '2', 'o', 'b', 'e', 'a', 'z', '2', '©', 'n', ' ', 'o', 'P', '\n', ' ', 'r', 'i', '2', '3', 'r', 'P', 'p', 'd', 'p', 'u', 'F', 'a', ' ', 'l', 'D', 'a' };

        public AboutDialog()
        {
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnInitialized(object sender, System.EventArgs e)
        {
            // Each CHARS[i] is written at index POS[i] of an all-blank buffer. Both arrays must
            // have equal length, and every POS entry must lie inside the buffer or the indexer
            // throws. Indices absent from POS, such as 0, stay spaces.
            StringBuilder result = new StringBuilder("                                ", 31);
            for (int i = 0; i < POS.Length; i++)
            {
                result[POS[i]] = CHARS[i];
            }
            aboutLabel.Content = result.ToString();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
