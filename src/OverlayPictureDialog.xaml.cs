/*
 * Edits the overlay picture settings of a Popup, which is held as the window's DataContext.
 * Pressing OK rejects a path to a missing file, records an undo step on the owning MainWindow,
 * then writes every pending binding back into the Popup and closes the dialog. Browse fills the
 * path from a file picker. Editing the path enables the first-layer option only for TIFF files.
 */
using System;
using System.Windows;

namespace PopUp3D
{
    public partial class OverlayPictureDialog : Window
    {
        public OverlayPictureDialog()
        {
            MainWindow.GetLanguageResources(Resources);
            InitializeComponent();
        }

        internal Popup PopupData
        {
            get { return (Popup)DataContext; }
            set { DataContext = value; }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty path is accepted; only a non-empty path has to name an existing file.
            if (fileNameEdit.Text.Length > 0 && !System.IO.File.Exists(fileNameEdit.Text))
            {
                MessageBox.Show(this, string.Format(Properties.Resources.FileNotExistingError, fileNameEdit.Text),
                                Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ((MainWindow)Owner).StoreUndo();
            // StoreUndo runs just above, before the edited values are written back into the Popup.
            foreach (System.Windows.Data.BindingExpressionBase b in System.Windows.Data.BindingOperations.GetSourceUpdatingBindings(this))
            {
                b.UpdateSource();
            }
            DialogResult = true;
            Close();
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.FileName = fileNameEdit.Text;
            openFileDialog.Filter = Properties.Resources.ImportFilter;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                fileNameEdit.Text = openFileDialog.FileName;
            }
        }

        private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire while InitializeComponent is still building the window, before
            // firstLayerCheck exists.
            if (firstLayerCheck != null)
            {
                string ext;
                try
                {
                    ext = System.IO.Path.GetExtension(fileNameEdit.Text).ToLower();
                }
                catch (ArgumentException)
                {
                    // A path holding a character that paths forbid has no extension.
                    ext = "";
                }
                // For example, "scan.TIF" yields ".tif" and enables the box, while "a.png"
                // disables it and also forces it checked.
                firstLayerCheck.IsEnabled = ext.Equals(".tif", StringComparison.CurrentCultureIgnoreCase) || ext.Equals(".tiff", StringComparison.CurrentCultureIgnoreCase);
                if (!ext.Equals(".tif", StringComparison.CurrentCultureIgnoreCase) && !ext.Equals(".tiff", StringComparison.CurrentCultureIgnoreCase))
                {
                    firstLayerCheck.IsChecked = true;
                }
            }
        }
    }
}
