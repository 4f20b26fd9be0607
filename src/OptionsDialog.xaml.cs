/*
 * Options window whose controls bind to the application settings. It loads localized resources,
 * fills eight colour lists with the named System.Drawing.Color values, validates numeric boxes as
 * the user types and saves the settings on OK.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PopUp3D
{
    /// <summary>
    /// Lógica de interacción para OptionsDialog.xaml
    /// </summary>
    public partial class OptionsDialog : Window
    {
        public OptionsDialog()
        {
            // Runs before InitializeComponent so the dialog's resource dictionary is filled before
            // the XAML that may refer to it loads.
            MainWindow.GetLanguageResources(Resources);

            InitializeComponent();

            // Reflection picks the properties typed as Color, and each name yields a separate
            // Color added to every combo box.
            foreach (PropertyInfo pi in typeof(System.Drawing.Color).GetProperties())
                if (pi.PropertyType.FullName == "System.Drawing.Color")
                {
                    cutColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    mountainColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    valleyColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    gridColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    selectColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    toolsColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    toolsInvalidColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                    pointsColor.Items.Add(System.Drawing.Color.FromName(pi.Name));
                }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Pushes pending control values into the bound settings first; saving before this step
            // would store the previous values.
            foreach (BindingExpressionBase bindingExpression in BindingOperations.GetSourceUpdatingBindings(this))
                bindingExpression.UpdateSource();
            DialogResult = true;
            Properties.Settings.Default.Save();
            Close();
        }

        private void OnDefaultFoldingTextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateTextBox(defaultFolding);
        }

        private void ValidateTextBox(Control textBox)
        {
            BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);

            // Runs the binding's validation rules so errors show while typing, without writing to
            // the source. The box needs a bound Text, or GetBindingExpression returns null.
            be.ValidateWithoutUpdate();
        }

        private void OnLineWidhtTextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateTextBox(lineWidth);
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Reset();
            // Reset restores the settings' default values; InvalidateVisual only re-renders the
            // window.
            InvalidateVisual();
        }

        private void OnDpiTextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateTextBox(dpi);
        }

        /// <summary>
        /// The event can fire while InitializeComponent is still building the window, before
        /// instructions exists, hence the null check. Unchecking versoLines also clears and
        /// disables instructions.
        /// </summary>
        private void OnVersoLinesChanged(object sender, RoutedEventArgs e)
        {
            // Not, still not initialized
            if (instructions != null)
            {
                if (versoLines.IsChecked.Value == true)
                {
                    instructions.IsEnabled = true;
                }
                else
                {
                    instructions.IsChecked = false;
                    instructions.IsEnabled = false;
                }
            }
        }
    }
}
