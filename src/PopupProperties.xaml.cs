/*
 * Dialog that edits a Popup set as its data context. OK first stores an undo state on the owning
 * main window, then pushes every pending binding into the source and closes with a true result.
 * The grid step buttons, digit-only input and the paper, orientation and text change handlers all
 * lead to UpdateGridStepSize. It shows the paper span in millimetres divided by the step count.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PopUp3D
{
    /// <summary>
    /// Interaction logic for PopupProperties.xaml
    /// </summary>
    public partial class PopupProperties : Window
    {
        internal  Popup PopupData { get => (Popup)DataContext; set => DataContext = value; }
        public PopupProperties()
        {
            MainWindow.GetLanguageResources(Resources);
            InitializeComponent();
            UpdateGridStepSize();
        }
        private void OnOk(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Owner).StoreUndo();
            // The undo snapshot is taken before the bindings are pushed, so it holds the values
            // from before the edit.
            foreach (var binding in BindingOperations.GetSourceUpdatingBindings(this))
            {
                binding.UpdateSource();
            }
            DialogResult = true;
            Close();
        }

        // Required to valid the controls with the new page count when the page size changes
        private void OnFoldingTextChanged(object sender, TextChangedEventArgs e)
        {
            folding.GetBindingExpression(TextBox.TextProperty).ValidateWithoutUpdate();
        }

        #region --- Grid buttons
        private void IncreaseGridStep(object sender, RoutedEventArgs e)
        {
            // Text is digits only; an empty box counts as 0.
            int.TryParse(gridStepNumber.Text, out int gridStepCount);
            gridStepCount++;
            gridStepNumber.Text = gridStepCount.ToString();
            UpdateGridStepSize();
        }

        private void DecreaseGridStep(object sender, RoutedEventArgs e)
        {
            int.TryParse(gridStepNumber.Text, out int gridStepCount);
            gridStepCount--;
            gridStepNumber.Text = gridStepCount.ToString();
            UpdateGridStepSize();
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Any input containing a non-digit is marked handled and so blocked, which means signs
            // and decimal points can't be typed.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void UpdateGridStepSize()
        {
            // Skips calls made before the step box exists, such as change events raised while
            // InitializeComponent builds the window.
            if (gridStepNumber != null)
            {
                var paperSize = (System.Drawing.Printing.PaperSize)paperList.SelectedItem;
                int gridStepCount;
                int.TryParse(gridStepNumber.Text, out gridStepCount);
                // A zero count shows a placeholder instead of dividing by zero.
                if (gridStepCount == 0)
                    gridStepSize.Content = "-- mm";
                else
                {
                    // Landscape measures along the paper height, otherwise along the width. For a
                    // 210 mm span and 4 steps the label reads 52.5 mm. For 297 mm and 7 steps it
                    // reads 42.4 mm after rounding to one decimal.
                    double stepSize = Math.Round((double)GeometricTools.PointsToMm(landscapeCheckbox.IsChecked == true ? paperSize.Height : paperSize.Width) / gridStepCount, 1);
                    gridStepSize.Content = stepSize.ToString() + " mm" ;
                }
            }
        }
        private void OnPaperSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateGridStepSize();
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateGridStepSize();
        }

        private void OnLandscapeChange(object sender, RoutedEventArgs e)
        {
            UpdateGridStepSize();
        }
        #endregion
    }
}
