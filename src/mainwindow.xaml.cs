/*
 * Edits a paper pop-up design in two linked forms: m_popup holds the flat sheet of cut and fold
 * lines, and m_paperPopup builds the folded 3D model shown in the viewport `view`. Menu, toolbar
 * and key handlers set the current Action. The mouse handlers dispatch on that Action: left-button
 * down starts a temporary tool, moves update its preview, and release commits it to m_popup. A
 * committing step stores an undo snapshot first, then rebuilds the 3D model with CreatePaperPopup,
 * then re-syncs menus and toolbars through the Enable* methods. Camera rotation, panning and zoom
 * change the camera or the model offset and leave the design alone. The sentinels NO_POINT and
 * NO_VECTOR_3D stand for "no point" and "no drag" throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using Image = System.Windows.Controls.Image;
using InputDevice = System.Windows.Input.InputDevice;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using PrintDialog = System.Windows.Controls.PrintDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using Thread = System.Threading.Thread;
using ToolBar = System.Windows.Controls.ToolBar;
using Vector = System.Windows.Vector;

namespace PopUp3D
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    #region Class MainWindow
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Current tool mode. Its integer values index m_actionButtons and m_actionMenus, whose
        /// size InitializeActionArrays takes from the member count, so a new member needs a slot
        /// assigned there. ExtrudePolygon, BezierEdit and EditPaste are set by code partway through
        /// another tool rather than by a button.
        /// </summary>
        public enum Action
        {
            None,
            Select,
            Rotate,
            Translate,
            Cut,
            ValleyFold,
            MountainFold,
            Box,
            ExtractPolygon,
            ExtrudePolygon,
            RectangularHole,
            PolygonHole,
            MovePolygon,
            BezierStart,
            BezierEdit,
            Ellipse,
            SlideLines,
            MoveLines,
            EditPaste,
            Join,
            Border
        }

        /// <summary>
        /// Compared by value (== / !=) to mean "no point": GetPopupPoint's result is tested against
        /// it after every hit test, and m_translatePoint and m_cameraTranslatePoint hold it while
        /// no drag is running.
        /// </summary>
        public static readonly System.Windows.Point NO_POINT = new System.Windows.Point(-Double.MaxValue, -Double.MaxValue);
        public static readonly Point3D NO_POINT_3D = new Point3D(-Double.MaxValue, -Double.MaxValue, -Double.MaxValue);
        /// <summary>
        /// Held in m_cameraTrackBall while no trackball rotation is in progress;
        /// RotateCamera(Point) does nothing while it is set.
        /// </summary>
        public static readonly Vector3D NO_VECTOR_3D = new Vector3D(-Double.MaxValue, -Double.MaxValue, -Double.MaxValue);

        /// <summary>
        /// Distance moved along the camera's look direction per wheel notch, PageUp/PageDown or
        /// zoom command; ZoomCamera rejects a step that would leave the m_minZoom..m_maxZoom range.
        /// </summary>
        private const double ZOOM_STEP = 10.0;
        /// <summary>
        /// Smallest allowed camera distance from the origin, copied into m_minZoom by
        /// InitializeCamera.
        /// </summary>
        private const double MIN_ZOOM = 100.0;

        /// <summary>
        /// The camera starts on the X axis at this fraction of the paper height. Example: height
        /// 297 gives a start distance of 267.3, a far plane of 3.5 × 267.3 = 935.55 and a maximum
        /// zoom distance of 1.5 × 267.3 = 400.95.
        /// </summary>
        private static readonly double DEFAULT_CAMERA_POSITION_FACTOR = 0.9;
        private static readonly double DEFAULT_CAMERA_FAR_PLANE_FACTOR = 3.5;
        private static readonly double MAX_ZOOM_FACTOR = 1.5;
        /// <summary>
        /// Degrees turned per arrow key press in OnKeyDown.
        /// </summary>
        private const double ROTATE_STEP = 2;

        /// <summary>
        /// StoreUndo keeps at most this many snapshots; adding a 21st removes the oldest.
        /// </summary>
        private const int MAX_UNDO = 20;
        /// <summary>
        /// Divisor that turns mouse pixels into model units, scaled by camera distance so a drag
        /// moves further when zoomed out. Example: at distance 350, a 10-pixel drag moves 10 × 350
        /// / 700 = 5 units.
        /// </summary>
        private const double CAMERA_TRANSLATE_FACTOR = 700.0;

        /// <summary>
        /// PrintTicket sizes are in WPF units of 1/96 inch, while System.Drawing.Printing.PaperSize
        /// takes hundredths of an inch. Example: a width of 816 units (8.5 in) becomes 816 × 100 /
        /// 96 = 850.
        /// </summary>
        private const double PRINT_CONVERSION_FACTOR = 100.0 / 96.0;

        /// <summary>
        /// The flat design. RestoreUndo replaces this reference with a snapshot object, so code
        /// must read the field each time rather than keep an older reference.
        /// </summary>
        private Popup m_popup;
        /// <summary>
        /// Undo snapshots from UndoCopy, oldest first; the last entry is the most recent and is the
        /// one RestoreUndo takes.
        /// </summary>
        private List<Popup> m_undo;
        /// <summary>
        /// Folded 3D model and hit-testing helper built from m_popup; created once in OnInitialized
        /// and reset, not recreated, for new or opened designs.
        /// </summary>
        private PaperPopup m_paperPopup;
        /// <summary>
        /// Path of the current file; an empty string means the design has no file yet, which routes
        /// saving through Save As and keeps Save disabled.
        /// </summary>
        private string m_filename;

        private Action m_action;
        /// <summary>
        /// Indexed by (int)Action; a null entry means the action has no toolbar button or menu item
        /// of its own.
        /// </summary>
        private ToggleButton[] m_actionButtons;
        private MenuItem[] m_actionMenus;

        /// <summary>
        /// Unit trackball vector from the previous mouse move while rotating, so each move rotates
        /// by the difference from the last one.
        /// </summary>
        private Vector3D m_cameraTrackBall;
        /// <summary>
        /// Screen position where a geometry drag began (polygon move, extrusion, line move); move
        /// vectors and extrusion depth are measured from it, and it is reset to NO_POINT when the
        /// drag ends.
        /// </summary>
        private System.Windows.Point m_translatePoint;
        /// <summary>
        /// Last mouse position of a camera pan; TranslateCamera moves by the change since this
        /// point and then updates it, so panning is incremental.
        /// </summary>
        private System.Windows.Point m_cameraTranslatePoint;
        /// <summary>
        /// Position of the last right-button release in the view; the context-menu commands act on
        /// this point rather than on the mouse position when the item is clicked.
        /// </summary>
        private System.Windows.Point m_contextPoint;

        /// <summary>
        /// Camera distance bounds for ZoomCamera, set in InitializeCamera from the paper size.
        /// </summary>
        private double m_minZoom, m_maxZoom;

        private SplashScreen m_splashScreen;

        #region Constructor, Initialize and Language
        /// <summary>
        /// The splash is shown top-most without auto-close and closed at the end of OnInitialized.
        /// Culture and the language dictionary are set before InitializeComponent so the XAML's
        /// resource lookups find the translated strings when the controls are built.
        /// </summary>
        public MainWindow()
        {
            m_splashScreen = new SplashScreen("Resources/SplashScreen.jpg");
            m_splashScreen.Show(false, true);


            m_filename = "";
            m_popup = new Popup();
            m_undo = new List<Popup>();

            
            m_cameraTrackBall = NO_VECTOR_3D;
            m_translatePoint = NO_POINT;
            // Select is the starting tool; the matching toggle controls are checked later in
            // OnInitialized, because they only exist after InitializeComponent.
            m_action = Action.Select;

            // The UI culture is copied from the regional culture; GetLanguageResources then
            // chooses its dictionary from CurrentCulture.
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;
            GetLanguageResources(Resources);
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the named controls exist. Order: action arrays and toolbar sync, saved option
        /// toggles, a blank or command-line design, the bitmap, the 3D model, the camera, the help
        /// page, and finally the splash screen.
        /// </summary>
        private void OnInitialized(object sender, EventArgs e)
        {
            InitializeActionArrays();
            UpdateOptionsToolbar();
            EnableMenuAndToolbarButtons();
            EnableFoldMenuAndToolbarButtons();

            menuGrid.IsChecked = Properties.Settings.Default.GridDisplay;
            menuSnap.IsChecked = Properties.Settings.Default.Snap;
            menuFold.IsChecked = Properties.Settings.Default.Fold;
            menuPoints.IsChecked = Properties.Settings.Default.ShowPoints;
            menuToolsSelect.IsChecked = true;
            // The static DPI is set before the grid step and bitmap are computed below.
            Popup.DPI = Properties.Settings.Default.Dpi;

            m_popup.UpdateGridStep();

            // A blank design exists even when no file is given; if loading the command-line file
            // fails, Default is called again.
            m_popup.Default();

            // Element 0 is the program path; element 1, if present, is opened as a design file and
            // any further arguments are ignored.
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();
            if (commandLineArgs.Length > 1)
            {
                if (m_popup.Load(commandLineArgs[1]))
                {
                    // The path is stored as given, so later Save calls write over the opened file.
                    m_filename = commandLineArgs[1];
                }
                else
                {
                    ShowErrorMessageBox(Properties.Resources.errorLoading + commandLineArgs[1]);
                    m_popup.Default();
                }
            }

            // Created after any load, so it is made for the design that is finally in m_popup.
            m_popup.InitBitmap();

            // Built only after m_popup holds its final content; the offset comes from the design's
            // default before the first 3D build.
            m_paperPopup = new PaperPopup(m_popup, view);
            m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());
            CreatePaperPopup();

            InitializeCamera();

            string installationPath = null;
            try
            {
                // The install folder is read from the InstallDir value under
                // HKLM\SOFTWARE\Popup3D; a missing key or value reaches the catch through the
                // thrown exception and shows the setup error.
                RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Popup3D");
                if (reg != null)
                {
                    Object value = reg.GetValue("InstallDir");
                    if (value != null)
                        installationPath = value.ToString();
                    reg.Close();
                }
                if (installationPath == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                ShowErrorMessageBox("Invalid setup, help isn't available. Please reinstall the program");
            }
            // The help file path is InstallDir followed directly by Help/Index.html, so the stored
            // value is expected to end with a path separator.
            helpPage.Navigate(string.Format("file:///{0}Help/Index.html", installationPath));

            // Closes the splash with a two-second fade-out.
            m_splashScreen.Close(new System.TimeSpan(0, 0, 2));
        }

        /// <summary>
        /// Loads the language dictionary into the given resources; internal and static so other
        /// windows can load the same strings. The first two letters of the culture name pick
        /// French.xaml, English.xaml or German.xaml, and any other language falls back to English.
        /// Example: "de-CH" gives "de" and German.xaml. Existing merged dictionaries are cleared
        /// first, so a second call replaces the language instead of stacking another dictionary.
        /// </summary>
        internal static void GetLanguageResources(ResourceDictionary resources)
        {
            try
            {
                // Dictionary files are looked up in a Languages folder next to the executing
                // assembly.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                resources.MergedDictionaries.Clear();
                string dictionaryPath = "";
                switch (Thread.CurrentThread.CurrentCulture.ToString().Substring(0, 2))
                {
                    case "fr":
                        dictionaryPath = "French.xaml";
                        break;
                    case "en":
                        dictionaryPath = "English.xaml";
                        break;
                    case "de":
                        dictionaryPath = "German.xaml";
                        break;

                    default:
                        dictionaryPath = "English.xaml";
                        break;
                }
                resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(path + "\\Languages\\" + dictionaryPath, UriKind.Absolute) });
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region File operations
        /// <summary>
        /// Produces "Popup3D" for a design without a file, or "Popup3D - " followed by the full
        /// path of the current file.
        /// </summary>
        private void UpdateWindowTitle()
        {
            Title = "Popup3D";
            if (m_filename.Length > 0)
            {
                Title += " - " + m_filename;
            }
        }
        internal void ShowErrorMessageBox(string message)
        {
            MessageBox.Show(message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>
        /// Asks to save only when the design is modified; No closes without saving. After Yes, a
        /// cancelled save dialog or a failed save sets e.Cancel so the window stays open with the
        /// work intact.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_popup.IsModified)
            {
                if (MessageBox.Show(Properties.Resources.SaveModifiedPopup, Properties.Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    if (m_filename.Length == 0)
                    {
                        // Configure save file dialog box
                        SaveFileDialog dlg = new SaveFileDialog
                        {
                            FileName = "Popup.pop",
                            Filter = Properties.Resources.popupFilter
                        };

                        // Show save file dialog box
                        bool? result = dlg.ShowDialog();

                        // Process save file dialog box results
                        if (result == true)
                        {
                            if (!m_popup.Save(dlg.FileName))
                            {
                                MessageBox.Show(Properties.Resources.errorSavingFile + dlg.FileName, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                                // The save failed; Save is enabled only if the design is still
                                // modified and already has a file name.
                                EnableSave(m_popup.IsModified && m_filename.Length > 0);
                                e.Cancel = true;
                            }
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                    else if (!m_popup.Save(m_filename))
                    {
                        MessageBox.Show(Properties.Resources.errorSavingFile + m_filename, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                    }
                }
            }
            UpdateWindowTitle();
        }
        #endregion

        #region Toolbar & Menu Buttons
        /// <summary>
        /// Must run before the first UpdateActions call, which indexes both arrays for every Action
        /// value. Actions with no control of their own get null slots.
        /// </summary>
        private void InitializeActionArrays()
        {
            int count = Enum.GetNames(typeof(Action)).Length;
            m_actionButtons = new ToggleButton[count];
            m_actionMenus = new MenuItem[count];

            m_actionButtons[(int)Action.None] = null;
            m_actionMenus[(int)Action.None] = null;

            m_actionButtons[(int)Action.Select] = toolbarSelect;
            m_actionMenus[(int)Action.Select] = menuToolsSelect;

            m_actionButtons[(int)Action.Rotate] = toolbarRotate;
            m_actionMenus[(int)Action.Rotate] = menuViewRotateCamera;

            m_actionButtons[(int)Action.Translate] = toolbarTranslate;
            m_actionMenus[(int)Action.Translate] = menuViewTranslate;

            m_actionButtons[(int)Action.Cut] = toolbarCut;
            m_actionMenus[(int)Action.Cut] = menuToolsCut;

            m_actionButtons[(int)Action.ValleyFold] = toolbarValleyFold;
            m_actionMenus[(int)Action.ValleyFold] = menuToolsValleyFold;

            m_actionButtons[(int)Action.MountainFold] = toolbarMountainFold;
            m_actionMenus[(int)Action.MountainFold] = menuToolsMountainFold;

            m_actionButtons[(int)Action.Box] = toolbarBox;
            m_actionMenus[(int)Action.Box] = menuTools3DBox;

            m_actionButtons[(int)Action.ExtractPolygon] = toolbarExtractPolygon;
            m_actionMenus[(int)Action.ExtractPolygon] = menuToolsExtractPolygon;

            m_actionButtons[(int)Action.ExtrudePolygon] = null;
            m_actionMenus[(int)Action.ExtrudePolygon] = null;

            m_actionButtons[(int)Action.RectangularHole] = toolbarRectangularHole;
            m_actionMenus[(int)Action.RectangularHole] = menuToolsBoxCut;

            m_actionButtons[(int)Action.PolygonHole] = toolbarPolygonHole;
            m_actionMenus[(int)Action.PolygonHole] = menuToolsPolygonHole;

            m_actionButtons[(int)Action.MovePolygon] = toolbarMovePolygon;
            m_actionMenus[(int)Action.MovePolygon] = menuToolsMovePolygon;

            m_actionButtons[(int)Action.BezierStart] = toolbarBezierCut;
            m_actionMenus[(int)Action.BezierStart] = menuToolsBezierCut;

            m_actionButtons[(int)Action.BezierEdit] = null;
            m_actionMenus[(int)Action.BezierEdit] = null;

            m_actionButtons[(int)Action.Ellipse] = toolbarEllipse;
            m_actionMenus[(int)Action.Ellipse] = menuToolsEllipseCut;

            m_actionButtons[(int)Action.SlideLines] = toolbarSlideLines;
            m_actionMenus[(int)Action.SlideLines] = menuToolsSlideLines;

            m_actionButtons[(int)Action.MoveLines] = toolbarMoveLines;
            m_actionMenus[(int)Action.MoveLines] = menuToolsMoveLines;

            m_actionButtons[(int)Action.EditPaste] = null;
            m_actionMenus[(int)Action.EditPaste] = null;

            m_actionButtons[(int)Action.Join] = toolbarJoin;
            m_actionMenus[(int)Action.Join] = menuToolsJoinPolygon;

            m_actionButtons[(int)Action.Border] = null;
            m_actionMenus[(int)Action.Border] = null;
        }
        private void EnableSave(bool status)
        {
            menuFileSave.IsEnabled = status;
            toolbarSave.IsEnabled = status;
        }
        /// <summary>
        /// Returns to the Select tool and re-syncs the toggle controls in one step.
        /// </summary>
        private void SetSelectAction()
        {
            m_action = Action.Select;
            UpdateActions();
        }
        /// <summary>
        /// Checks the button and menu item of m_action and unchecks all others, skipping null
        /// slots. Code that sets m_action directly without this call (BezierEdit, ExtrudePolygon,
        /// EditPaste) leaves the previous tool's controls checked.
        /// </summary>
        private void UpdateActions()
        {
            foreach (Action act in Enum.GetValues(typeof(Action)))
            {
                if (m_actionButtons[(int)act] != null)
                {
                    m_actionButtons[(int)act].IsChecked = m_action == act;
                }
                if (m_actionMenus[(int)act] != null)
                {
                    m_actionMenus[(int)act].IsChecked = m_action == act;
                }
            }
        }
        private void UpdateOptionsToolbar()
        {
            gridButton.IsChecked = Properties.Settings.Default.GridDisplay;
            foldButton.IsChecked = Properties.Settings.Default.Fold;
            snapButton.IsChecked = Properties.Settings.Default.Snap;
            showPointsButton.IsChecked = Properties.Settings.Default.ShowPoints;
        }

        /// <summary>
        /// Errors are shown in red; any other message resets the text to black.
        /// </summary>
        private void UpdateStatusLine(string message, bool error = false)
        {
            statusBarText.Text = message;
            if (error)
            {
                statusBarText.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                statusBarText.Foreground = System.Windows.Media.Brushes.Black;
            }
            statusBarText.InvalidateVisual();
        }

        /// <summary>
        /// Derives every edit command's enabled state from the current design, undo list and
        /// clipboard, so it is called after anything that changes selection, history, clipboard or
        /// the overlay picture. Undo needs at least one snapshot. Most line commands need a
        /// selected line, Paste needs text on the clipboard, and overlay update needs a picture
        /// path.
        /// </summary>
        private void EnableMenuAndToolbarButtons()
        {
            toolbarUndo.IsEnabled = m_undo.Count > 0;
            menuEditUndo.IsEnabled = m_undo.Count > 0;
            bool lineSelected = m_popup.HasSelectedLines();
            menuEditDelete.IsEnabled = lineSelected;
            toolbarDelete.IsEnabled = lineSelected;
            menuEditExtend.IsEnabled = lineSelected;
            menuEditCopy.IsEnabled = lineSelected;
            toolbarEditCopy.IsEnabled = lineSelected;
            menuEditCut.IsEnabled = lineSelected;
            toolbarEditCut.IsEnabled = lineSelected;
            menuEditPaste.IsEnabled = Clipboard.ContainsText();
            toolbarEditPaste.IsEnabled = Clipboard.ContainsText();

            menuEditInvertFold.IsEnabled = m_popup.HasSelectedFolds();

            menuEditHorizontalMirror.IsEnabled = lineSelected;
            toolbarHorizontalMirror.IsEnabled = lineSelected;
            menuEditVerticalMirror.IsEnabled = lineSelected;
            toolbarVerticalMirror.IsEnabled = lineSelected;

            menuToolsSlideLines.IsEnabled = lineSelected;
            toolbarSlideLines.IsEnabled = lineSelected;
            menuToolsMoveLines.IsEnabled = lineSelected;
            toolbarMoveLines.IsEnabled = lineSelected;

            menuUpdateOverlay.IsEnabled = m_popup.Picture.Length > 0;
            toolbarOverlayUpdate.IsEnabled = m_popup.Picture.Length > 0;

            // Save is enabled only for a modified design that already has a file; an unnamed
            // design has to go through Save As.
            EnableSave(m_popup.IsModified && m_filename.Length > 0);
        }
        /// <summary>
        /// Uses the right-click point converted to sheet coordinates (with grid step and snapping)
        /// to decide which context commands apply. Line commands need a line near that point,
        /// Invert Fold needs a fold near it, and Paste only needs clipboard text.
        /// </summary>
        private void EnableContextMenu()
        {
            Point ptPopup = GetPopupPoint(m_contextPoint, GridStep());
            bool lineHit = m_popup.LineNearPoint(ptPopup);
            contextDelete.IsEnabled = lineHit;
            contextCopy.IsEnabled = lineHit;
            contextCut.IsEnabled = lineHit;
            contextPaste.IsEnabled = Clipboard.ContainsText();
            contextExtend.IsEnabled = lineHit;
            contextInvertFold.IsEnabled = m_popup.FoldNearPoint(ptPopup);
        }
        /// <summary>
        /// Box, extract, move-polygon and join tools are enabled only while the Fold option is on;
        /// their mouse handlers also check the setting.
        /// </summary>
        private void EnableFoldMenuAndToolbarButtons()
        {
            toolbarBox.IsEnabled = Properties.Settings.Default.Fold;
            menuTools3DBox.IsEnabled = Properties.Settings.Default.Fold;
            toolbarExtractPolygon.IsEnabled = Properties.Settings.Default.Fold;
            menuToolsExtractPolygon.IsEnabled = Properties.Settings.Default.Fold;
            toolbarMovePolygon.IsEnabled = Properties.Settings.Default.Fold;
            menuToolsMovePolygon.IsEnabled = Properties.Settings.Default.Fold;
            toolbarJoin.IsEnabled = Properties.Settings.Default.Fold;
            menuToolsJoinPolygon.IsEnabled = Properties.Settings.Default.Fold;
        }
        /// <summary>
        /// Captures the view's screen pixels as currently shown. scale converts WPF units to
        /// physical pixels: a 1920-pixel-wide screen reported as 1280 units gives 1.5, so an
        /// 800×600 view becomes a 1200×900 bitmap. The caller owns the returned bitmap and must
        /// dispose it, as OnViewCapture does.
        /// </summary>
        private Bitmap ViewBitmap()
        {
            Size size = view.RenderSize;
            double scale = Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
            System.Drawing.Size screenSize = new System.Drawing.Size((int)(size.Width * scale), (int)(size.Height * scale));
            Bitmap bitmap = new Bitmap(screenSize.Width, screenSize.Height);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
            Point pt = new Point(0.0, 0.0);
            Point screenOrigin = view.PointToScreen(pt);
            // Copies from the view's top-left corner in screen coordinates into the bitmap origin.
            g.CopyFromScreen((int)screenOrigin.X, (int)screenOrigin.Y, 0, 0, screenSize);
            g.Dispose();
            return bitmap;
        }
        #endregion

        #region Event Handlers (Move, Size)

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the help column (column 2) from growing past half the window width.
            viewGrid.ColumnDefinitions[2].MaxWidth = ActualWidth / 2;
        }
        #endregion

        #region Popup management
        /// <summary>
        /// Order matters: the design is reset first, because the camera and model offset are
        /// computed from its default size and offset, and the 3D model is rebuilt last. Undo
        /// history is discarded.
        /// </summary>
        private void NewPopup()
        {
            m_popup.ResetPaper();
            m_popup.Default();
            InitializeCamera();

            m_undo.Clear();
            m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());
            m_paperPopup.Reset();
            CreatePaperPopup();
        }
        /// <summary>
        /// Rebuilds the 3D model from the design, folded only if the Fold option is on, and reports
        /// folds that cannot fold by marking them in the design. With AutoCorrectFolds on and
        /// inverted folds found, the design's folds are fixed and the model is built once more. Any
        /// exception is shown in red on the status line instead of a message box, and the material
        /// is still refreshed.
        /// </summary>
        private void CreatePaperPopup()
        {
            try
            {
                m_paperPopup.CreatePaperPopup(m_popup, Properties.Settings.Default.Fold);

                List<PopupTempLine> invalidFolds = m_paperPopup.InvalidFolds();
                m_popup.UpdateInvalidFolds(invalidFolds);

                if (Properties.Settings.Default.AutoCorrectFolds && m_paperPopup.InvertedFolds.Count > 0)
                {
                    m_popup.FixInvertedFolds(m_paperPopup.InvertedFolds);
                    m_paperPopup.CreatePaperPopup(m_popup, Properties.Settings.Default.Fold);
                }

                UpdateMaterial();

                // The status uses the invalid-fold list from the first build, even when a second
                // build followed the auto-correction.
                if (invalidFolds.Count > 0)
                {
                    UpdateStatusLine(Properties.Resources.InvalidFoldsError, true);
                }
                else
                {
                    UpdateStatusLine(Properties.Resources.Ready);
                }
            }
            catch (Exception exception)
            {
                UpdateMaterial();
                UpdateStatusLine(exception.Message, true);
            }
        }
        private void UpdateMaterial()
        {
            m_paperPopup.UpdateMaterial(m_popup);
        }
        private double GridStep()
        {
            return m_popup.GetGridStep();
        }
        /// <summary>
        /// Converts a mouse point in the view to sheet coordinates by hit-testing the 3D model; the
        /// result is NO_POINT when the hit test gives NO_POINT. With Snap on, a found point is
        /// replaced by its snapped position unless SnapPoint itself returns NO_POINT. Callers that
        /// pick an existing line pass 0 instead of GridStep(); snapping still applies to them when
        /// Snap is on.
        /// </summary>
        private System.Windows.Point GetPopupPoint(System.Windows.Point mousePoint, double gridStep)
        {
            System.Windows.Point sheetPoint = m_paperPopup.GetHitPoint(view, mousePoint, gridStep);
            if (sheetPoint != NO_POINT)
            {
                if (Properties.Settings.Default.Snap)
                {
                    System.Windows.Point pointSnap = m_popup.SnapPoint(sheetPoint);
                    if (pointSnap != NO_POINT)
                    {
                        return pointSnap;
                    }
                }
            }
            return sheetPoint;
        }
        /// <summary>
        /// Runs after slides, moves, pastes and joins. With Fold on, it asks the 3D model for the
        /// lines it reports as merged, deletes them from the design and rebuilds; with nothing to
        /// delete, no rebuild happens.
        /// </summary>
        private void MergePolygons()
        {
            if (Properties.Settings.Default.Fold)
            {
                List<PopupLine> mergedLines = m_paperPopup.MergedLines();
                if (mergedLines.Count > 0)
                {
                    // false: the merged lines come from the model, so the design's lines lying
                    // on them are deleted.
                    m_popup.DeleteLines(mergedLines, false);
                    CreatePaperPopup();
                }
            }
        }
        #endregion

        #region Event Handlers (Menu & Toolbar)
        /// <summary>
        /// Returns false to abort the caller's New or Open. Cancel aborts and No discards the
        /// changes. Yes saves through Save or Save As, and the IsModified flag afterwards serves as
        /// the success test: a failed save or cancelled dialog leaves it set and aborts.
        /// </summary>
        private bool CheckSaveModifiedPopup(object sender, RoutedEventArgs e)
        {
            if (m_popup.IsModified)
            {
                MessageBoxResult result = MessageBox.Show(Properties.Resources.SaveModifiedPopup, Properties.Resources.NewPopup, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Cancel)
                {
                    return false;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    if (m_filename.Length == 0)
                    {
                        OnFileSaveAs(sender, e);
                    }
                    else
                    {
                        OnFileSave(sender, e);
                    }
                    if (m_popup.IsModified)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Nothing happens if the user cancels the save prompt; otherwise the design, camera, undo
        /// history, file name and tool are all reset.
        /// </summary>
        private void OnFileNew(object sender, RoutedEventArgs e)
        {
            if (!CheckSaveModifiedPopup(sender, e))
                return;
            NewPopup();
            m_filename = "";

            UpdateWindowTitle();

            SetSelectAction();

            EnableMenuAndToolbarButtons();
            EnableFoldMenuAndToolbarButtons();
        }
        /// <summary>
        /// After a failed load the design is reset to default, while the previous file name and
        /// undo list are kept. In either case the camera and 3D model are rebuilt for what m_popup
        /// now holds.
        /// </summary>
        private void OnFileOpen(object sender, RoutedEventArgs e)
        {
            if (!CheckSaveModifiedPopup(sender, e))
                return;

            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = Properties.Resources.popupFilter
            };

            if (dlg.ShowDialog() == true)
            {
                if (!m_popup.Load(dlg.FileName))
                {
                    MessageBox.Show(Properties.Resources.errorLoading + dlg.FileName, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    m_popup.Default();
                    m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());
                }
                else
                {
                    // A successful load starts a new history: undo snapshots are dropped and Save
                    // stays disabled until the next change.
                    m_filename = dlg.FileName;
                    m_undo.Clear();
                    EnableSave(false);
                    SetSelectAction();
                }
                InitializeCamera();
                m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());
                CreatePaperPopup();
            }

            // The path is stored, as at startup, so the title shows it after opening.
            UpdateWindowTitle();

            EnableMenuAndToolbarButtons();
            EnableFoldMenuAndToolbarButtons();
        }
        /// <summary>
        /// Writes to m_filename without asking, so it expects a non-empty name: the Save command is
        /// enabled only when one exists, and Ctrl+S and CheckSaveModifiedPopup send unnamed designs
        /// to Save As instead. A successful save clears the undo history.
        /// </summary>
        private void OnFileSave(object sender, RoutedEventArgs e)
        {
            if (!m_popup.Save(m_filename))
            {
                MessageBox.Show(Properties.Resources.errorSavingFile + m_filename, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                EnableSave(m_popup.IsModified && m_filename.Length > 0);
            }
            else
            {
                m_undo.Clear();
                EnableSave(false);
            }
            UpdateWindowTitle();

            EnableMenuAndToolbarButtons();
            EnableFoldMenuAndToolbarButtons();
        }
        /// <summary>
        /// Suggests Popup.pop only for a design without a file name. m_filename changes only when
        /// the save succeeds, so a failed Save As keeps the old name.
        /// </summary>
        private void OnFileSaveAs(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            if (m_filename.Length == 0)
            {
                dlg.FileName = "Popup.pop";
            }
            dlg.Filter = Properties.Resources.popupFilter;

            if (dlg.ShowDialog() == true)
            {
                if (!m_popup.Save(dlg.FileName))
                {
                    MessageBox.Show(Properties.Resources.errorSavingFile + dlg.FileName, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableSave(m_popup.IsModified && m_filename.Length > 0);
                }
                else
                {
                    m_undo.Clear();
                    EnableSave(false);
                    m_filename = dlg.FileName;
                }
            }
            UpdateWindowTitle();

            EnableMenuAndToolbarButtons();
            EnableFoldMenuAndToolbarButtons();
        }
        /// <summary>
        /// The suggested name drops every ".pop" occurrence from the file name, e.g. a path ending
        /// in card.pop gives "card". The format is chosen from the extension, ignoring case; an
        /// extension other than png, jpg, tif or svg leaves exportResult false and shows the save
        /// error.
        /// </summary>
        private void OnFileExportImage(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            if (m_filename.Length == 0)
            {
                dlg.FileName = "Popup";
            }
            else
            {
                dlg.FileName = Path.GetFileName(m_filename.Replace(".pop", ""));
            }
            dlg.Filter = Properties.Resources.ExportFilter;

            if (dlg.ShowDialog() == true)
            {
                string extension = Path.GetExtension(dlg.FileName);
                bool exportResult = false;
                if (extension.Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                {
                    exportResult = m_popup.ExportPng(dlg.FileName);
                }
                if (extension.Equals(".jpg", StringComparison.CurrentCultureIgnoreCase))
                {
                    exportResult = m_popup.ExportJpg(dlg.FileName);
                }
                if (extension.Equals(".tif", StringComparison.CurrentCultureIgnoreCase))
                {
                    exportResult = m_popup.ExportTiff(dlg.FileName);
                }
                if (extension.Equals(".svg", StringComparison.CurrentCultureIgnoreCase))
                {
                    exportResult = m_popup.ExportSvg(dlg.FileName);
                }
                if (!exportResult)
                {
                    MessageBox.Show(Properties.Resources.errorSavingFile + dlg.FileName, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                UpdateMaterial();
            }
        }
        /// <summary>
        /// Two warnings come first, each letting the user abort: invalid lines in the design and a
        /// model that does not fold correctly. The WPF PrintDialog is used only to choose
        /// orientation and page size; a System.Drawing PrintDocument then prints, with
        /// m_popup.PrintPage drawing each page.
        /// </summary>
        private void OnFilePrint(object sender, RoutedEventArgs e)
        {
            if (m_popup.HasInvalidLines() && MessageBox.Show(Properties.Resources.InvalidLinesInPopupPrintError, Properties.Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                return;
            if (m_paperPopup.InvalidFolding && MessageBox.Show(Properties.Resources.InvalidFoldingPopupPrintError, Properties.Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                return;

            try
            {
                System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog
                {
                    PageRangeSelection = System.Windows.Controls.PageRangeSelection.AllPages,
                    UserPageRangeEnabled = false
                };
                if (m_popup.Landscape)
                {
                    printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                }

                if (printDialog.ShowDialog() == true)
                {
                    // Page counter read by PrintPage; it is reset so a new print job starts from
                    // page 1.
                    m_popup.PrintedPage = 1;
                    System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
                    if (printDialog.PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape)
                    {
                        pd.DefaultPageSettings.Landscape = true;
                    }
                    if (m_filename.Length == 0)
                    {
                        pd.DocumentName = "Popup";
                    }
                    else
                    {
                        // The document name shown in the print queue is the file name without
                        // ".pop", or "Popup" for an unnamed design.
                        pd.DocumentName = Path.GetFileName(m_filename.Replace(".pop", ""));
                    }

                    pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("PrintPaper", (int)((double)printDialog.PrintTicket.PageMediaSize.Width * PRINT_CONVERSION_FACTOR), (int)((double)printDialog.PrintTicket.PageMediaSize.Height * PRINT_CONVERSION_FACTOR));
                    pd.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(m_popup.PrintPage);
                    pd.Print();
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }
        }
        private void OnFileExit(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void OnEditCut(object sender, RoutedEventArgs e)
        {
            EditCut();
        }
        private void OnEditCopy(object sender, RoutedEventArgs e)
        {
            EditCopy();
        }
        private void OnEditPaste(object sender, RoutedEventArgs e)
        {
            EditPaste();
        }
        private void OnEditInvertFold(object sender, RoutedEventArgs e)
        {
            InvertSelectedFolds();
        }
        private void OnEditExtendLines(object sender, RoutedEventArgs e)
        {
            EditExtend();
        }

        /// <summary>
        /// A positive step moves the camera forward along its look direction, toward the model.
        /// </summary>
        private void OnViewZoomIn(object sender, RoutedEventArgs e)
        {
            ZoomCamera(ZOOM_STEP);
        }
        private void OnViewZoomOut(object sender, RoutedEventArgs e)
        {
            ZoomCamera(-ZOOM_STEP);
        }
        /// <summary>
        /// Saves a screenshot of the view as PNG or JPEG; any other extension is saved as PNG.
        /// After the dialog closes, the view is invalidated and the thread waits one second before
        /// ViewBitmap copies the screen pixels, so the captured area is not the dialog that was
        /// just over it.
        /// </summary>
        private void OnViewCapture(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            if (m_filename.Length == 0)
            {
                dlg.FileName = "Popup";
            }
            else
            {
                dlg.FileName = Path.GetFileName(m_filename.Replace(".pop", ""));
            }
            dlg.Filter = Properties.Resources.CaptureFilter;
            if (dlg.ShowDialog() == true)
            {
                view.InvalidateVisual();
                Thread.Sleep(1000);
                string extension = Path.GetExtension(dlg.FileName);
                System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Png;
                if (extension.Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                {
                    format = System.Drawing.Imaging.ImageFormat.Png;
                }
                if (extension.Equals(".jpg", StringComparison.CurrentCultureIgnoreCase))
                {
                    format = System.Drawing.Imaging.ImageFormat.Jpeg;
                }
                try
                {
                    using (Bitmap bitmap = ViewBitmap())
                    {
                        bitmap.Save(dlg.FileName, format);
                    }
                }
                catch (Exception exception)
                {
                    ShowErrorMessageBox(exception.Message);
                }
            }
        }

        private void OnToolsUndo(object sender, RoutedEventArgs e)
        {
            RestoreUndo();
        }
        private void OnToolsSelect(object sender, RoutedEventArgs e)
        {
            m_action = Action.Select;
            UpdateActions();
        }
        private void OnToolsRotate(object sender, RoutedEventArgs e)
        {
            m_action = Action.Rotate;
            UpdateActions();
        }
        private void OnToolsTranslate(object sender, RoutedEventArgs e)
        {
            m_action = Action.Translate;
            UpdateActions();
        }
        /// <summary>
        /// Restores the up and look directions here; InitializeCamera then resets position, zoom
        /// bounds and rotation. The model offset also returns to the design's default, undoing any
        /// panning.
        /// </summary>
        private void OnToolsResetCamera(object sender, RoutedEventArgs e)
        {
            camera.UpDirection = new Vector3D(0, -1, 0);
            camera.LookDirection = new Vector3D(-1, 0, 0);
            m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());

            InitializeCamera();
            CreatePaperPopup();
        }
        private void OnToolsCut(object sender, RoutedEventArgs e)
        {
            m_action = Action.Cut;
            UpdateActions();
        }
        private void OnToolsMountainFold(object sender, RoutedEventArgs e)
        {
            m_action = Action.MountainFold;
            UpdateActions();
        }
        private void OnToolsValleyFold(object sender, RoutedEventArgs e)
        {
            m_action = Action.ValleyFold;
            UpdateActions();
        }
        private void OnToolsSlideLines(object sender, RoutedEventArgs e)
        {
            m_action = Action.SlideLines;
            UpdateActions();
        }
        private void OnToolsMoveLines(object sender, RoutedEventArgs e)
        {
            m_action = Action.MoveLines;
            UpdateActions();
        }
        private void OnToolsBezierCut(object sender, RoutedEventArgs e)
        {
            m_action = Action.BezierStart;
            UpdateActions();
        }
        private void OnToolsEllipseCut(object sender, RoutedEventArgs e)
        {
            m_action = Action.Ellipse;
            UpdateActions();
        }
        private void OnToolsBox(object sender, RoutedEventArgs e)
        {
            m_action = Action.Box;
            UpdateActions();
        }
        private void OnToolsExtractPolygon(object sender, RoutedEventArgs e)
        {
            m_action = Action.ExtractPolygon;
            UpdateActions();
        }
        private void OnToolsRectangularHole(object sender, RoutedEventArgs e)
        {
            m_action = Action.RectangularHole;
            UpdateActions();
        }
        private void OnToolsPolygonHole(object sender, RoutedEventArgs e)
        {
            m_action = Action.PolygonHole;
            UpdateActions();
        }
        private void OnToolsMovePolygon(object sender, RoutedEventArgs e)
        {
            m_action = Action.MovePolygon;
            UpdateActions();
        }
        private void OnToolsDelete(object sender, RoutedEventArgs e)
        {
            DeleteSelectedLines();
        }
        /// <summary>
        /// After OK, everything that depends on the options is recomputed in order: grid step, DPI,
        /// both bitmaps, the overlay, the toggle controls, the temporary materials and the 3D
        /// model.
        /// </summary>
        private void OnToolsOptions(object sender, RoutedEventArgs e)
        {
            OptionsDialog dlg = new OptionsDialog
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                m_popup.UpdateGridStep();
                Popup.DPI = Properties.Settings.Default.Dpi;
                m_popup.InitBitmap();
                m_popup.InitOverlayBitmap();
                m_popup.TryUpdateOverlayBitmap();
                UpdateOptionsToolbar();
                m_paperPopup.CreateTempMaterials();
                CreatePaperPopup();
            }
        }
        private void OnToolsJoin(object sender, RoutedEventArgs e)
        {
            m_action = Action.Join;
            UpdateActions();
        }
        /// <summary>
        /// The dialog edits m_popup directly through PopupData; on OK the overlay bitmap is rebuilt
        /// and the view redrawn, with load errors shown in a message box.
        /// </summary>
        private void OnOverlayPicture(object sender, RoutedEventArgs e)
        {
            OverlayPictureDialog dlg = new OverlayPictureDialog
            {
                PopupData = m_popup,
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    m_popup.UpdateOverlayBitmap();
                    UpdateMaterial();
                }
                catch (Exception exception)
                {
                    ShowErrorMessageBox(exception.Message);
                }
            }
            EnableMenuAndToolbarButtons();
        }
        private void OnOverlayPictureUpdate(object sender, RoutedEventArgs e)
        {
            try
            {
                m_popup.UpdateOverlayBitmap();
                UpdateMaterial();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }
        }
        /// <summary>
        /// The dialog writes paper and orientation straight into m_popup, so the old values are
        /// kept to put back. A change of paper or orientation resets the design only if the user
        /// accepts; refusing restores the old values. The 3D model is rebuilt after any OK.
        /// </summary>
        private void OnSheetProperties(object sender, RoutedEventArgs e)
        {
            PopupProperties dlg = new PopupProperties();
            System.Drawing.Printing.PaperSize oldPaper = m_popup.Paper;
            bool oldLandscape = m_popup.Landscape;
            dlg.PopupData = m_popup;
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                if ((oldPaper != m_popup.Paper || oldLandscape != m_popup.Landscape))
                {
                    if (MessageBox.Show(Properties.Resources.ResetPopupWarning, Properties.Resources.Warning, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        m_popup.Default();
                        // The reset design, on its new paper, is not saved yet.
                        m_popup.IsModified = true;
                        InitializeCamera();

                        m_undo.Clear();
                        InitializeCamera();
                        m_paperPopup.SetModelOffset(m_popup.GetDefaultOffset());
                    }
                    else
                    {
                        m_popup.Paper = oldPaper;
                        m_popup.Landscape = oldLandscape;
                    }
                }
                CreatePaperPopup();
            }
        }

        /// <summary>
        /// The snapshot is stored before mirroring; on failure RestoreUndo brings back that
        /// snapshot and removes it from the list, so the failed edit leaves no history entry.
        /// </summary>
        private void OnToolsVerticalMirrorClick(object sender, RoutedEventArgs e)
        {
            try
            {
                StoreUndo();
                m_popup.VerticalMirrorLines();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                RestoreUndo();
                m_popup.ResetAllTempTools();
            }
            CreatePaperPopup();
        }
        private void OnToolsHorizontalMirrorClick(object sender, RoutedEventArgs e)
        {
            try
            {
                StoreUndo();
                m_popup.HorizontalMirrorLines();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                RestoreUndo();
                m_popup.ResetAllTempTools();
            }
            CreatePaperPopup();
        }

        /// <summary>
        /// Each option toggle flips the saved setting, then syncs both the toolbar button and the
        /// menu item, since either can raise this handler.
        /// </summary>
        private void OnOptionsGrid(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.GridDisplay = !Properties.Settings.Default.GridDisplay;
            gridButton.IsChecked = Properties.Settings.Default.GridDisplay;
            menuGrid.IsChecked = Properties.Settings.Default.GridDisplay;
            UpdateMaterial();
        }
        private void OnOptionsSnap(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Snap = !Properties.Settings.Default.Snap;
            snapButton.IsChecked = Properties.Settings.Default.Snap;
            menuSnap.IsChecked = Properties.Settings.Default.Snap;
            UpdateMaterial();
        }
        /// <summary>
        /// Turning folding off drops out of the fold-only tools into Select, rebuilds the model
        /// flat and disables those tools.
        /// </summary>
        private void OnOptionsFold(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Fold = !Properties.Settings.Default.Fold;
            foldButton.IsChecked = Properties.Settings.Default.Fold;
            menuFold.IsChecked = Properties.Settings.Default.Fold;
            if (!Properties.Settings.Default.Fold)
            {
                if (m_action == Action.MovePolygon || m_action == Action.ExtractPolygon || m_action == Action.Box || m_action == Action.Join)
                {
                    SetSelectAction();
                    UpdateActions();
                }
            }
            CreatePaperPopup();
            EnableFoldMenuAndToolbarButtons();
        }
        private void OnOptionsShowPoints(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ShowPoints = !Properties.Settings.Default.ShowPoints;
            menuPoints.IsChecked = Properties.Settings.Default.ShowPoints;
            showPointsButton.IsChecked = Properties.Settings.Default.ShowPoints;
            UpdateMaterial();
        }

        private void OnHelp(object sender, RoutedEventArgs e)
        {
            ToggleHelp();
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            dlg.ShowDialog();
        }
        #endregion

        #region Event Handlers (Mouse Camera)
        /// <summary>
        /// Places the camera on the +X axis at 0.9 × paper height, sets the far plane and zoom
        /// bounds from that distance, then replaces the rotation with an identity
        /// AxisAngleRotation3D and turns it -20° about Y and 20° about Z for the default view.
        /// RotateCamera(Vector3D, double) expects this RotateTransform3D/AxisAngleRotation3D pair
        /// to be in place.
        /// </summary>
        private void InitializeCamera()
        {
            camera.Position = new Point3D(m_popup.Size.Height * DEFAULT_CAMERA_POSITION_FACTOR, 0, 0);
            camera.FarPlaneDistance = DEFAULT_CAMERA_FAR_PLANE_FACTOR * camera.Position.X;
            m_minZoom = MIN_ZOOM;
            m_maxZoom = MAX_ZOOM_FACTOR * camera.Position.X;

            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(GeometricTools.Y_AXIS, 0));

            RotateCamera(GeometricTools.Y_AXIS, -20);
            RotateCamera(GeometricTools.Z_AXIS, 20);

            m_cameraTranslatePoint = NO_POINT;
        }
        /// <summary>
        /// Only the sign of the wheel delta is used, so each notch zooms by one step whatever its
        /// size. Marking the event handled stops the surrounding controls from scrolling; the
        /// border's handler does not do this.
        /// </summary>
        private void OnViewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ZoomCamera(ZOOM_STEP * Math.Sign(e.Delta));
            e.Handled = true;
        }

        private void OnBorderMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ZoomCamera(ZOOM_STEP * Math.Sign(e.Delta));
        }

        /// <summary>
        /// Moves the camera along LookDirection and accepts the new position only if its rounded
        /// distance from the origin stays within the zoom bounds; a step that would cross a bound
        /// is dropped whole. Example: with look direction (-1,0,0) and position (120,0,0), steps of
        /// 10 reach 110 and then 100, and the next step to 90 is refused.
        /// </summary>
        private void ZoomCamera(double step)
        {
            PerspectiveCamera camera = (PerspectiveCamera)view.Camera;
            Point3D newPosition = camera.Position + camera.LookDirection * step;
            double newRadius = Math.Round((newPosition - new Point3D()).Length);
            if (newRadius >= m_minZoom && newRadius <= m_maxZoom)
            {
                camera.Position = newPosition;
            }
        }

        /// <summary>
        /// Maps a view point onto a unit sphere. tx and ty run from -1 to 1 between the view's
        /// edges, and the remaining component is sqrt(1 - tx² - ty²), clamped to 0 outside the
        /// circle before normalising. The components are ordered (w, ty, tx) to fit a camera on the
        /// X axis. Example: the view centre gives (1,0,0); the bottom-right corner gives tz = -1,
        /// so w = 0 and the result is (0, 0.707, 0.707).
        /// </summary>
        private Vector3D TrackBall(Point p)
        {
            double tx = (p.X / (view.ActualWidth / 2) - 1);
            double ty = (p.Y / (view.ActualHeight / 2) - 1);
            double tz = 1 - tx * tx - ty * ty;
            double tw = tz > 0 ? Math.Sqrt(tz) : 0;
            Vector3D tv = new Vector3D(tw, ty, tx);
            tv.Normalize();
            return tv;
        }
        /// <summary>
        /// Captures the mouse so moves outside the view still reach the rotation, and records the
        /// starting trackball vector.
        /// </summary>
        private void StartCameraRotation(System.Windows.Point p)
        {
            view.CaptureMouse();
            m_cameraTrackBall = TrackBall(p);
        }
        /// <summary>
        /// Rotates by the arc between the previous and current trackball vectors: the cross product
        /// gives the axis and AngleBetween the angle in degrees. A zero angle is skipped, so no
        /// rotation is built from a zero axis. The current vector becomes the next reference.
        /// </summary>
        private void RotateCamera(System.Windows.Point p)
        {
            if (m_cameraTrackBall != NO_VECTOR_3D)
            {
                Vector3D nextTrackBall = TrackBall(p);
                Vector3D axis = Vector3D.CrossProduct(m_cameraTrackBall, nextTrackBall);
                double angle = Vector3D.AngleBetween(m_cameraTrackBall, nextTrackBall);
                if (angle != 0)
                {
                    RotateCamera(axis, angle);
                }
                m_cameraTrackBall = nextTrackBall;
            }
        }

        /// <summary>
        /// Composes the new rotation into the camera's existing AxisAngleRotation3D through
        /// quaternion multiplication and writes the result back into that object, which updates the
        /// camera. The angle is negated before composing. The cast expects the transform set up by
        /// InitializeCamera.
        /// </summary>
        private void RotateCamera(Vector3D axis, double angle)
        {
            Quaternion quaternionRotation = new Quaternion(axis, -angle);
            AxisAngleRotation3D rotation = ((RotateTransform3D)camera.Transform).Rotation as AxisAngleRotation3D;
            Quaternion currentRotation = new Quaternion(rotation.Axis, rotation.Angle);
            currentRotation *= quaternionRotation;
            rotation.Axis = currentRotation.Axis;
            rotation.Angle = currentRotation.Angle;
        }

        /// <summary>
        /// Clears the trackball sentinel so later moves without a button do not rotate, and
        /// releases the capture.
        /// </summary>
        private void EndCameraRotation()
        {
            m_cameraTrackBall = NO_VECTOR_3D;
            view.ReleaseMouseCapture();
        }

        private void StartCameraTranslation(System.Windows.Point p)
        {
            view.CaptureMouse();
            m_cameraTranslatePoint = p;
        }
        /// <summary>
        /// Pans by moving the 3D model's offset; the camera stays put. Right is the cross product
        /// of the camera's rotated up and look directions, and the pixel delta is scaled by camera
        /// distance / CAMERA_TRANSLATE_FACTOR. Example: at distance 350, a 10-pixel move right
        /// shifts the model 5 units along the right vector.
        /// </summary>
        private void TranslateCamera(System.Windows.Point p)
        {
            if (m_cameraTranslatePoint != NO_POINT)
            {
                Vector moveVector = p - m_cameraTranslatePoint;
                Vector3D up = camera.Transform.Transform(camera.UpDirection);
                Vector3D direction = camera.Transform.Transform(camera.LookDirection);
                Vector3D right = Vector3D.CrossProduct(up, direction);
                right.Normalize();
                Vector3D moveTotal = right * moveVector.X + up * moveVector.Y;
                double distance = (camera.Position - new Point3D()).Length;
                m_paperPopup.UpdateModelOffset(moveTotal * distance / CAMERA_TRANSLATE_FACTOR);
                m_cameraTranslatePoint = p;
            }
        }

        private void EndCameraTranslation()
        {
            view.ReleaseMouseCapture();
            m_cameraTranslatePoint = NO_POINT;
        }
        #endregion

        #region Event Handlers (Keys)
        /// <summary>
        /// Ctrl shortcuts require Control alone: Keyboard.Modifiers must equal Control exactly, so
        /// Ctrl+Shift+Z, for example, is ignored. Arrow keys rotate and PageUp/PageDown zoom
        /// without modifiers.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.PageUp:
                    ZoomCamera(ZOOM_STEP);
                    break;

                case Key.PageDown:
                    ZoomCamera(-ZOOM_STEP);
                    break;

                case Key.Left:
                    RotateCamera(GeometricTools.Y_AXIS, -ROTATE_STEP);
                    break;

                case Key.Right:
                    RotateCamera(GeometricTools.Y_AXIS, ROTATE_STEP);
                    break;

                case Key.Up:
                    RotateCamera(GeometricTools.Z_AXIS, ROTATE_STEP);
                    break;

                case Key.Down:
                    RotateCamera(GeometricTools.Z_AXIS, -ROTATE_STEP);
                    break;

                // Escape drops every temporary tool in both models and ends any geometry drag.
                // Follow-on states return to the tool that started them: an extrusion goes back to
                // picking its polygon, a Bezier edit back to its start, and a paste back to
                // Select.
                case Key.Escape:
                    view.ReleaseMouseCapture();
                    m_paperPopup.ResetAllTempTools();
                    m_popup.ResetAllTempTools();
                    m_translatePoint = NO_POINT;
                    UpdateMaterial();

                    actionToolbar.IsEnabled = true;
                    if (m_action == Action.ExtrudePolygon)
                    {
                        m_action = Action.ExtractPolygon;
                    }
                    if (m_action == Action.BezierEdit)
                    {
                        m_action = Action.BezierStart;
                    }
                    if (m_action == Action.EditPaste)
                    {
                        SetSelectAction();
                    }
                    break;

                // Return finishes a Bezier being edited by cutting it into the design, the same as
                // a Ctrl release.
                case Key.Return:
                    if (m_action == Action.BezierEdit)
                    {
                        view.ReleaseMouseCapture();
                        EditCutBezier();
                    }
                    break;

                case Key.Z:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        RestoreUndo();
                        EnableSave(m_filename.Length > 0);
                    }
                    break;

                case Key.Delete:
                    DeleteSelectedLines();
                    break;

                case Key.C:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        EditCopy();
                    }
                    break;
                case Key.V:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        EditPaste();
                    }
                    break;
                case Key.X:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        EditCut();
                    }
                    break;

                case Key.N:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnFileNew(sender, e);
                    }
                    break;
                case Key.O:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnFileOpen(sender, e);
                    }
                    break;
                // Ctrl+S uses Save when the design has a file name and Save As otherwise.
                case Key.S:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (m_filename.Length > 0)
                        {
                            OnFileSave(sender, e);
                        }
                        else
                        {
                            OnFileSaveAs(sender, e);
                        }
                    }
                    break;
                case Key.P:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnFilePrint(sender, e);
                    }
                    break;
                case Key.B:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsBox(sender, e);
                    }
                    break;
                case Key.E:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsExtractPolygon(sender, e);
                    }
                    break;
                case Key.R:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsRectangularHole(sender, e);
                    }
                    break;
                case Key.T:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsSelect(sender, e);
                    }
                    break;
                case Key.H:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnHelp(sender, e);
                    }
                    break;
                case Key.I:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnOverlayPicture(sender, e);
                    }
                    break;
                case Key.U:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnOverlayPictureUpdate(sender, e);
                    }
                    break;

                case Key.F1:
                    ToggleHelp();
                    break;
                case Key.M:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsMovePolygon(sender, e);
                    }
                    break;
                case Key.J:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        OnToolsJoin(sender, e);
                    }
                    break;
            }
        }
        /// <summary>
        /// Extrusion depth from the pixel distance between m_translatePoint and the mouse, scaled
        /// like panning; direction is lost, so the result is never negative. With grid display on
        /// it is rounded to a multiple of the grid step using Math.Round's round-half-to-even.
        /// Example: 50 px at distance 350 gives 25; with grid step 10, 2.5 rounds to 2, so the
        /// depth is 20. m_translatePoint must hold the drag start, which ExtractPolygon sets before
        /// switching to ExtrudePolygon.
        /// </summary>
        private double GetMove(System.Windows.Point mousePosition)
        {
            double radius = (camera.Position - new Point3D()).Length;

            double move = (m_translatePoint - mousePosition).Length * radius / CAMERA_TRANSLATE_FACTOR;
            if (Properties.Settings.Default.GridDisplay)
            {
                move = GridStep() * Math.Round(move / GridStep());
            }
            return move;
        }
        /// <summary>
        /// Sheet-space offset from the drag start to the current mouse point, both converted (and
        /// snapped) with the current camera. Returns a zero vector when no drag is running or the
        /// current point misses the sheet.
        /// </summary>
        private Vector GetMoveVector(System.Windows.Point mousePosition)
        {
            if (m_translatePoint != NO_POINT)
            {
                System.Windows.Point ptStart = GetPopupPoint(m_translatePoint, GridStep());
                System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());

                if (ptEnd != NO_POINT)
                {
                    return ptEnd - ptStart;
                }
            }
            return new Vector();
        }
        #endregion

        #region Event Handlers (Mouse View)
        /// <summary>
        /// Starts the current tool at the click. e.Handled is set only when the tool really
        /// started, except for MovePolygon, which always marks it. Select and RectangularHole both
        /// start a rubber-band box; the 3D Box tool starts only with folding on.
        /// </summary>
        private void OnViewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (m_action)
            {
                case Action.Translate:
                    StartCameraTranslation(e.GetPosition(view));
                    break;

                case Action.Rotate:
                    StartCameraRotation(e.GetPosition(view));
                    break;

                case Action.Cut:
                case Action.ValleyFold:
                case Action.MountainFold:
                case Action.BezierStart:
                    if (StartTempLine(e.GetPosition(view), m_action))
                    {
                        e.Handled = true;
                    }
                    break;

                case Action.Box:
                    if (Properties.Settings.Default.Fold)
                    {
                        if (StartTempBox(e.GetPosition(view)))
                        {
                            e.Handled = true;
                        }
                    }
                    break;

                case Action.Select:
                case Action.RectangularHole:
                    if (StartTempBox(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }

                    break;

                case Action.MovePolygon:
                    StartPolygonMove(e.GetPosition(view));
                    e.Handled = true;
                    break;

                case Action.BezierEdit:
                    if (StartBezierEdit(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
                case Action.Ellipse:
                    if (StartEllipse(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
                case Action.SlideLines:
                    if (StartSlideLines(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
                case Action.MoveLines:
                    if (StartMoveLines(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
            }
        }
        /// <summary>
        /// The middle button overrides the current tool: with Shift it pans, otherwise it rotates.
        /// Both do nothing unless a middle-button drag set their sentinel in MiddleButtonDown.
        /// </summary>
        private void OnViewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if(e.MiddleButton == MouseButtonState.Pressed)
            {
                if(Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    TranslateCamera(e.GetPosition(view));
                }
                else
                {
                    RotateCamera(e.GetPosition(view));
                }
                return;
            }
            switch (m_action)
            {
                case Action.Translate:
                    TranslateCamera(e.GetPosition(view));
                    break;

                case Action.Rotate:
                    RotateCamera(e.GetPosition(view));
                    break;

                case Action.Cut:
                case Action.BezierStart:
                    // Cuts and Bezier start lines pass both flags only while Ctrl alone is held.
                    if (UpdateTempLine(e.GetPosition(view), Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Control))
                    {
                        e.Handled = true;
                    }
                    break;

                case Action.ValleyFold:
                case Action.MountainFold:
                    // Fold lines always pass horizontal = true and vertical = false.
                    if (UpdateTempLine(e.GetPosition(view), true, false))
                    {
                        e.Handled = true;
                    }
                    break;

                case Action.Box:
                    UpdateTemp3DBox(e.GetPosition(view));
                    break;
                case Action.Select:
                case Action.RectangularHole:
                    if (UpdateTempBox(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;

                case Action.PolygonHole:
                    UpdatePolygonEnd(e.GetPosition(view));
                    break;

                case Action.ExtractPolygon:
                    // Polygon preview and polygon moves run only while the 3D hit test has a hit
                    // polygon.
                    if (m_paperPopup.HitPolygon != null)
                    {
                        UpdatePolygonEnd(e.GetPosition(view));
                    }
                    break;

                case Action.ExtrudePolygon:
                    MoveTempExtrusionPolygons(e.GetPosition(view));
                    break;

                case Action.MovePolygon:
                    if (m_paperPopup.HitPolygon != null)
                    {
                        UpdatePolygonMove(e.GetPosition(view));
                    }
                    break;
                case Action.BezierEdit:
                    if (UpdateTempBezier(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
                case Action.Ellipse:
                    if (UpdateTempEllipse(e.GetPosition(view)))
                    {
                        e.Handled = true;
                    }
                    break;
                case Action.SlideLines:
                    UpdateSlideLines(e.GetPosition(view));
                    break;
                case Action.MoveLines:
                    UpdateMoveLines(e.GetPosition(view));
                    break;
                case Action.EditPaste:
                    UpdatePasteLines(e.GetPosition(view));
                    break;
            }
        }
        /// <summary>
        /// Release commits or advances the current tool. Camera drags end and fall back to Select.
        /// A Bezier start line becomes an editable curve (BezierEdit), and in BezierEdit a Ctrl
        /// release cuts the curve while a plain release only ends the current handle drag.
        /// </summary>
        private void OnViewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            switch (m_action)
            {
                case Action.Select:
                    Select(e.GetPosition(view));
                    e.Handled = true;
                    break;

                case Action.Translate:
                    EndCameraTranslation();
                    SetSelectAction();
                    e.Handled = true;
                    break;

                case Action.Rotate:
                    EndCameraRotation();
                    SetSelectAction();
                    e.Handled = true;
                    break;
                case Action.Cut:
                case Action.ValleyFold:
                case Action.MountainFold:
                    CreateLineFromTempLine();
                    e.Handled = true;
                    break;
                case Action.Box:
                    CreateBox();
                    e.Handled = true;
                    break;
                case Action.RectangularHole:
                    CutRectangularHole();
                    e.Handled = true;
                    break;
                case Action.ExtractPolygon:
                    ExtractPolygon(e.GetPosition(view));
                    e.Handled = true;
                    break;
                case Action.PolygonHole:
                    CutPolygonHole(e.GetPosition(view));
                    e.Handled = true;
                    break;
                case Action.ExtrudePolygon:
                    ExtrudePolygon();
                    e.Handled = true;
                    break;
                case Action.MovePolygon:
                    MovePolygon();
                    e.Handled = true;
                    break;
                case Action.BezierStart:
                    StartBezierEdit();
                    e.Handled = true;
                    break;
                case Action.BezierEdit:
                    view.ReleaseMouseCapture();
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        EditCutBezier();
                    }
                    else
                    {
                        m_popup.EndTempBezierUpdate();
                    }
                    e.Handled = true;
                    break;
                case Action.Ellipse:
                    CutEllipse();
                    e.Handled = true;
                    break;
                case Action.SlideLines:
                    SlideTempLines();
                    e.Handled = true;
                    break;
                case Action.MoveLines:
                    MoveTempLines();
                    e.Handled = true;
                    break;
                case Action.EditPaste:
                    EndPaste();
                    e.Handled = true;
                    break;
                case Action.Join:
                    JoinPolygons(e.GetPosition(view));
                    e.Handled = true;
                    break;
            }
        }
        /// <summary>
        /// The context point is recorded and the menu items enabled on every right-button release,
        /// before any tool handling. With a tool in progress, a right click steps it back: the last
        /// polygon point is removed, or the extrusion, Bezier, line move or paste is cancelled.
        /// </summary>
        private void OnViewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_contextPoint = e.GetPosition(view);
            EnableContextMenu();
            switch (m_action)
            {
                case Action.PolygonHole:
                    if (m_popup.TempPolygon != null)
                    {
                        RemoveTempPolygonPoint(e.GetPosition(view));
                        e.Handled = true;
                    }
                    break;

                case Action.ExtractPolygon:
                    if (m_popup.ExtrusionPolygon != null)
                    {
                        RemoveExtrusionPolygonPoint(e.GetPosition(view));
                        e.Handled = true;
                    }
                    break;

                case Action.ExtrudePolygon:
                    if (m_paperPopup.TempPolygonCount > 0)
                    {
                        CancelExtrudePolygon();
                        e.Handled = true;
                    }
                    break;

                case Action.BezierStart:
                case Action.BezierEdit:
                    if (m_popup.TempBezier != null)
                    {
                        CancelBezier();
                        e.Handled = true;
                    }
                    break;
                case Action.MoveLines:
                    if (m_popup.TempLines != null)
                    {
                        m_popup.ResetAllTempTools();
                        UpdateMaterial();
                        e.Handled = true;
                    }
                    break;
                case Action.EditPaste:
                    if (m_popup.TempLines != null)
                    {
                        view.ReleaseMouseCapture();
                        m_popup.ResetAllTempTools();
                        SetSelectAction();
                        UpdateMaterial();
                        e.Handled = true;
                    }
                    break;
            }
        }
        /// <summary>
        /// Middle-button drags are handled here and in OnViewMouseMove, independent of the current
        /// Action.
        /// </summary>
        private void OnViewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.MiddleButton == MouseButtonState.Pressed)
            {
                MiddleButtonDown(e);
            }
        }
        /// <summary>
        /// Runs on any button release; it ends both kinds of camera drag and releases the mouse
        /// capture.
        /// </summary>
        private void OnViewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MiddleButtonUp();
        }
        #endregion

        #region Border
        /// <summary>
        /// The border around the viewport lets camera drags start outside the model. Positions are
        /// still taken relative to `view`, so the trackball and pan math use the viewport's
        /// coordinates.
        /// </summary>
        private void OnBorderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (m_action)
            {
                case Action.Rotate:
                    StartCameraRotation(e.GetPosition(view));
                    break;
                case Action.Translate:
                    StartCameraTranslation(e.GetPosition(view));
                    break;
            }

        }

        private void OnBorderMouseMove(object sender, MouseEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    TranslateCamera(e.GetPosition(view));
                }
                else
                {
                    RotateCamera(e.GetPosition(view));
                }
                return;
            }
            switch (m_action)
            {
                case Action.Rotate:
                    RotateCamera(e.GetPosition(view));
                    break;

                case Action.Translate:
                    TranslateCamera(e.GetPosition(view));
                    break;
            }
        }

        /// <summary>
        /// A left click on the border in Select mode clears the line selection.
        /// </summary>
        private void OnBorderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            switch (m_action)
            {
                case Action.Select:
                    m_popup.DeselectAllLines();
                    EnableMenuAndToolbarButtons();
                    UpdateMaterial();
                    break;

                case Action.Rotate:
                    EndCameraRotation();
                    SetSelectAction();
                    break;
                case Action.Translate:
                    EndCameraTranslation();
                    SetSelectAction();
                    break;
            }
        }

        /// <summary>
        /// Clears the selection on a right click outside the view; right clicks whose
        /// OriginalSource is the view keep it, so the context menu can act on it.
        /// </summary>
        private void OnBorderMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_action == Action.Select && e.OriginalSource != view)
            {
                m_popup.DeselectAllLines();
                UpdateMaterial();
            }
        }

        private void OnBorderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.MiddleButton == MouseButtonState.Pressed)
            {
                MiddleButtonDown(e);
            }
        }
        private void OnBorderMouseUp(object sender, MouseButtonEventArgs e)
        {
            MiddleButtonUp();
        }
        /// <summary>
        /// Shift chooses panning, otherwise rotation; MiddleButtonUp ends whichever one started.
        /// </summary>
        private void MiddleButtonDown(MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                StartCameraTranslation(e.GetPosition(view));
            }
            else
            {
                StartCameraRotation(e.GetPosition(view));
            }
        }
        private void MiddleButtonUp()
        {
            EndCameraTranslation();
            EndCameraRotation();
        }
        #endregion

        #region Event Handlers (Context Menu)
        private void OnContextDelete(object sender, RoutedEventArgs e)
        {
            DeleteLine(m_contextPoint);
        }
        private void OnContextExtend(object sender, RoutedEventArgs e)
        {
            ExtendLine(m_contextPoint);
        }
        private void OnContextCut(object sender, RoutedEventArgs e)
        {
            // The two false flags match a click with neither Alt nor Shift in SelectFromPoint; the
            // line under the context point is selected before the cut.
            m_popup.SelectLine(GetPopupPoint(m_contextPoint, GridStep()), false, false);
            EditCut();
        }
        private void OnContextCopy(object sender, RoutedEventArgs e)
        {
            m_popup.SelectLine(GetPopupPoint(m_contextPoint, GridStep()), false, false);
            EditCopy();
        }
        private void OnContextPaste(object sender, RoutedEventArgs e)
        {
            EditPaste();
        }
        private void OnContextInvertFold(object sender, RoutedEventArgs e)
        {
            InvertFold(m_contextPoint);
        }
        #endregion

        #region Event Handlers (Actions)
        /// <summary>
        /// Captures the mouse even when the press misses the sheet; returns true only when a start
        /// point was found and the temporary line began.
        /// </summary>
        private bool StartTempLine(System.Windows.Point mousePoint, Action action)
        {
            view.CaptureMouse();
            System.Windows.Point ptStart = GetPopupPoint(mousePoint, GridStep());
            if (ptStart != NO_POINT)
            {
                m_popup.SetTempLineStart(ptStart, action);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Redraws only when UpdateTempLineEnd reports a change; returns true whenever the mouse is
        /// over the sheet, so the move is marked handled.
        /// </summary>
        private bool UpdateTempLine(System.Windows.Point mousePosition, bool horizontal, bool vertical)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
            if (ptEnd != NO_POINT)
            {
                if (m_popup.UpdateTempLineEnd(ptEnd, horizontal, vertical))
                {
                    UpdateMaterial();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The snapshot is taken just before the line goes into the design. On failure the
        /// temporary line is dropped. Either way the tool returns to Select.
        /// </summary>
        private void CreateLineFromTempLine()
        {
            try
            {
                view.ReleaseMouseCapture();
                StoreUndo();
                m_popup.CreateLineFromTempLine();
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                UpdateMaterial();
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// The point is converted with grid step 0; with Snap on it is still snapped before the
        /// line near it is deleted.
        /// </summary>
        private void DeleteLine(System.Windows.Point mousePoint)
        {
            try
            {
                StoreUndo();
                m_popup.DeleteLine(GetPopupPoint(mousePoint, 0));
                CreatePaperPopup();
                EnableMenuAndToolbarButtons();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// On failure RestoreUndo brings back the snapshot taken above and removes it.
        /// </summary>
        private void DeleteSelectedLines()
        {
            if (m_popup.HasSelectedLines())
            {
                try
                {
                    StoreUndo();
                    m_popup.DeleteSelectedLines();
                    CreatePaperPopup();
                }
                catch (Exception exception)
                {
                    ShowErrorMessageBox(exception.Message);
                    RestoreUndo();
                }
            }
            EnableMenuAndToolbarButtons();
        }
        private void ExtendLine(System.Windows.Point mousePoint)
        {
            try
            {
                StoreUndo();
                m_popup.ExtendLine(GetPopupPoint(mousePoint, 0));
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                UpdateMaterial();
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// Refreshes the 3D hit objects first, so HitPolygon matches the press point passed to
        /// SetTempBoxStart. The box starts only where ValidExtrusionStartingPoint accepts the
        /// point, and this applies to selection rectangles and rectangular holes too.
        /// </summary>
        private bool StartTempBox(System.Windows.Point mousePoint)
        {
            view.CaptureMouse();
            m_paperPopup.UpdateHitObjects(view, mousePoint, GridStep(), true, true);
            System.Windows.Point ptStart = GetPopupPoint(mousePoint, GridStep());
            if (ptStart != NO_POINT && m_paperPopup.ValidExtrusionStartingPoint(ptStart))
            {
                m_popup.SetTempBoxStart(ptStart, m_paperPopup.HitPolygon);
                return true;
            }
            return false;
        }
        private bool UpdateTempBox(System.Windows.Point mousePosition)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
            if (ptEnd != NO_POINT)
            {
                // The 2D box passes true as the last argument, the 3D box in UpdateTemp3DBox
                // passes false; Ctrl alone sets the first flag.
                if (m_popup.UpdateTempBoxCorner(ptEnd, Keyboard.Modifiers == ModifierKeys.Control, true))
                {
                    UpdateMaterial();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Cuts the rubber-band rectangle out of the design, clears both models' temporary state
        /// and rebuilds; on failure only the temporary state is cleared.
        /// </summary>
        private void CutRectangularHole()
        {
            try
            {
                view.ReleaseMouseCapture();
                StoreUndo();
                m_popup.CutRectangularHole();
                m_popup.ResetAllTempTools();
                m_paperPopup.ResetAllTempTools();
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                m_paperPopup.ResetAllTempTools();
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// With folding on, starts a move only when the hit object can move. The mouse is captured,
        /// the screen anchor is recorded and the design makes its moving copy of the hit polygon.
        /// Otherwise nothing starts.
        /// </summary>
        private void StartPolygonMove(System.Windows.Point mousePosition)
        {
            if (Properties.Settings.Default.Fold)
            {
                m_paperPopup.UpdateHitObjects(view, mousePosition, GridStep(), true, true);
                if (m_paperPopup.MoveableHit)
                {
                    view.CaptureMouse();
                    m_translatePoint = mousePosition;
                    m_popup.CreateMovingPolygon(m_paperPopup.HitPolygon);
                }
            }
        }
        private void UpdatePolygonMove(System.Windows.Point mousePosition)
        {
            try
            {
                if (Properties.Settings.Default.Fold)
                {
                    System.Windows.Vector vector = GetMoveVector(mousePosition);
                    // The X component is zeroed, so a polygon moves only along the sheet's Y
                    // direction.
                    vector.X = 0;

                    // The trial move is checked on the 3D model first; the design's moving polygon
                    // follows only when TempValid. The preview material then shows whether the
                    // design reports a collision.
                    m_paperPopup.UpdatePolygonMove(m_popup.MovingPolygon, m_popup.FoldingAngle, vector, out Action action);
                    if (m_paperPopup.TempValid)
                    {
                        bool collision = m_popup.UpdateMovingPolygon(vector);
                        m_paperPopup.UpdateTempMaterial(!collision);
                    }
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                m_paperPopup.ResetAllTempTools();
            }
        }
        /// <summary>
        /// On release, with a movable hit, the drag ends. When MoveValid holds, a snapshot is
        /// stored and new polygons and lines are computed from the hit fold's extrusion geometry
        /// into `lines`. These replace the moving polygon; if no polygons come back, an error is
        /// shown and the design keeps its lines. Temporary state is cleared and Select restored
        /// whether or not the move was valid.
        /// </summary>
        private void MovePolygon()
        {
            try
            {
                if (Properties.Settings.Default.Fold)
                {
                    if (m_paperPopup.MoveableHit)
                    {
                        view.ReleaseMouseCapture();
                        m_translatePoint = NO_POINT;
                        if (m_paperPopup.MoveValid())
                        {
                            StoreUndo();
                            List<PopupLine> lines = new List<PopupLine>();
                            // true, unlike CreateBox and ExtrudePolygon: the hit polygon's holes
                            // move with the front polygon.
                            List<PopupPolygon> polygons = m_paperPopup.GetExtrusionPopupLines(m_paperPopup.HitFold, lines, true);
                            if (polygons != null)
                            {
                                m_popup.DeleteMovingPolygon();
                                m_popup.InsertPopupPolygons(polygons, lines);
                            }
                            else
                            {
                                ShowErrorMessageBox(Properties.Resources.InvalidExtrusionError);
                            }
                            CreatePaperPopup();
                        }
                        m_popup.ResetAllTempTools();
                        m_paperPopup.ResetAllTempTools();
                        SetSelectAction();
                    }
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                m_paperPopup.ResetAllTempTools();
                SetSelectAction();
                CreatePaperPopup();
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// Starts dragging a Bezier handle at the pressed sheet point; used while in BezierEdit.
        /// </summary>
        private bool StartBezierEdit(System.Windows.Point mousePosition)
        {
            System.Windows.Point ptStart = GetPopupPoint(mousePosition, 0);
            if (ptStart != NO_POINT)
            {
                m_popup.StartTempBezierUpdate(ptStart);
                UpdateMaterial();
                return true;
            }
            return false;
        }
        private bool UpdateTempBezier(System.Windows.Point mousePosition)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, 0);
            if (ptEnd != NO_POINT)
            {
                if (m_popup.UpdateTempBezier(ptEnd))
                {
                    UpdateMaterial();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Ends the initial Bezier line drag. When CreateTempBezier succeeds, the action becomes
        /// BezierEdit without UpdateActions, so the Bezier button stays checked; otherwise the tool
        /// stays at BezierStart.
        /// </summary>
        private void StartBezierEdit()
        {
            view.ReleaseMouseCapture();
            if (m_popup.CreateTempBezier())
            {
                UpdateMaterial();
                m_action = Action.BezierEdit;
            }
        }
        /// <summary>
        /// Cuts the temporary curve into the design and returns to Select. On failure the curve is
        /// discarded and m_action is left unchanged.
        /// </summary>
        private void EditCutBezier()
        {
            try
            {
                StoreUndo();
                m_popup.CutBezier();
                m_popup.ResetAllTempTools();
                CreatePaperPopup();
                SetSelectAction();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                UpdateMaterial();
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Drops the temporary curve and waits for a new start line.
        /// </summary>
        private void CancelBezier()
        {
            m_popup.ResetAllTempTools();
            UpdateMaterial();
            m_action = Action.BezierStart;
        }

        /// <summary>
        /// The first point is converted with grid step 0, while UpdateTempEllipse uses the grid
        /// step for the following moves.
        /// </summary>
        private bool StartEllipse(System.Windows.Point mousePoint)
        {
            System.Windows.Point ptStart = GetPopupPoint(mousePoint, 0);
            if (ptStart != NO_POINT)
            {
                m_popup.CreateEllipse(ptStart);
                UpdateMaterial();
                return true;
            }
            return false;
        }
        private bool UpdateTempEllipse(System.Windows.Point mousePosition)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
            if (ptEnd != NO_POINT)
            {
                if (m_popup.UpdateTempEllipse(ptEnd, Keyboard.Modifiers == ModifierKeys.Control))
                {
                    UpdateMaterial();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same commit pattern as the other cuts: snapshot, cut, clear temporary state, rebuild,
        /// then Select whatever the outcome.
        /// </summary>
        private void CutEllipse()
        {
            try
            {
                view.ReleaseMouseCapture();
                StoreUndo();
                m_popup.CutEllipse();
                m_popup.ResetAllTempTools();
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                UpdateMaterial();
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// Runs only after StartTempBox created a box. Hit objects are refreshed on every move. The
        /// corner is updated only while the mouse is on the sheet, but the 3D preview is updated
        /// with the box in every case.
        /// </summary>
        private void UpdateTemp3DBox(System.Windows.Point mousePosition)
        {
            if (m_popup.TempBox != null)
            {
                m_paperPopup.UpdateHitObjects(view, mousePosition, GridStep(), true, true);
                System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
                if (ptEnd != NO_POINT)
                {
                    m_popup.UpdateTempBoxCorner(ptEnd, Keyboard.Modifiers == ModifierKeys.Control, false);
                    UpdateMaterial();
                }
                m_paperPopup.UpdateBox(m_popup.TempBox);
            }
        }
        /// <summary>
        /// Commits only if the 3D preview is valid; otherwise both temporary states are dropped.
        /// The design's temporary box is cleared before StoreUndo, so the snapshot is taken without
        /// it. GetExtrusionPopupLines fills `lines` and returns the polygons, or null, in which
        /// case an error is shown and the design keeps its lines.
        /// </summary>
        private void CreateBox()
        {
            try
            {
                view.ReleaseMouseCapture();
                if (m_paperPopup.TempValid)
                {
                    m_popup.ResetAllTempTools();
                    StoreUndo();
                    List<PopupLine> lines = new List<PopupLine>();
                    List<PopupPolygon> polygons = m_paperPopup.GetExtrusionPopupLines(m_paperPopup.BoxFold, lines, false);
                    if (polygons != null)
                    {
                        m_popup.InsertPopupPolygons(polygons, lines);
                    }
                    else
                    {
                        ShowErrorMessageBox(Properties.Resources.InvalidExtrusionError);
                    }
                    m_paperPopup.ResetAllTempTools();
                    CreatePaperPopup();
                }
                else
                {
                    m_paperPopup.ResetAllTempTools();
                    m_popup.ResetAllTempTools();
                    UpdateMaterial();
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                RestoreUndo();
                m_paperPopup.ResetAllTempTools();
                m_popup.ResetAllTempTools();
                CreatePaperPopup();
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Previews the next polygon edge to the current sheet point for PolygonHole and
        /// ExtractPolygon; Ctrl alone sets both constraint flags.
        /// </summary>
        private void UpdatePolygonEnd(System.Windows.Point mousePoint)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePoint, GridStep());
            if (ptEnd != NO_POINT)
            {
                if (m_popup.UpdatePolygonEnd(ptEnd, Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Control))
                {
                    UpdateMaterial();
                }
            }
        }
        /// <summary>
        /// When RemovePointTempPolygon returns true, the whole temporary polygon is dropped and the
        /// capture released; otherwise the preview edge is redrawn from the current mouse point.
        /// </summary>
        private void RemoveTempPolygonPoint(System.Windows.Point mousePosition)
        {
            if (m_popup.RemovePointTempPolygon())
            {
                view.ReleaseMouseCapture();
                m_popup.ResetAllTempTools();
            }
            else
            {
                m_popup.UpdatePolygonEnd(GetPopupPoint(mousePosition, GridStep()), Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Control);
            }
            UpdateMaterial();
        }
        /// <summary>
        /// Each release adds one point. The mouse stays captured between clicks so moves keep
        /// reaching the preview. When AddPointTempPolygon returns true, the polygon is finished and
        /// cut, and the tool returns to Select.
        /// </summary>
        private void CutPolygonHole(System.Windows.Point mousePosition)
        {
            view.CaptureMouse();
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
            try
            {
                if (m_popup.AddPointTempPolygon(ptEnd))
                {
                    view.ReleaseMouseCapture();
                    StoreUndo();
                    m_popup.CutPolygonHole();
                    m_popup.ResetAllTempTools();
                    CreatePaperPopup();
                    SetSelectAction();
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                m_paperPopup.ResetAllTempTools();
                CreatePaperPopup();
            }
            UpdateMaterial();

            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// The extrusion depth is the scalar distance from GetMove, so only how far the mouse moved
        /// from the anchor counts, not which way.
        /// </summary>
        private void MoveTempExtrusionPolygons(System.Windows.Point mousePosition)
        {
            if (Properties.Settings.Default.Fold)
            {
                double move = GetMove(mousePosition);
                m_paperPopup.UpdateTempExtrusionPolygons(move);
            }
        }
        /// <summary>
        /// Builds the extrusion outline one click at a time on the hit polygon. When
        /// AddPointExtrusionPolygon returns true, the outline is checked: it must touch a fold, and
        /// that fold's polygons must be folded (angle at least ANGLE_EPSILON). Any failure resets
        /// everything and returns to Select. On success the 3D preview is created, the click
        /// becomes the depth anchor, and the tool switches to ExtrudePolygon, so later moves set
        /// the depth and the next release commits.
        /// </summary>
        private void ExtractPolygon(System.Windows.Point mousePosition)
        {
            if (Properties.Settings.Default.Fold)
            {
                bool clickOnPolygon = m_paperPopup.UpdateHitObjects(view, mousePosition, GridStep(), false, false);
                System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
                // Before the first outline point, a press outside a valid extrusion start clears
                // the 3D temporary state.
                if (m_popup.ExtrusionPolygon == null && !m_paperPopup.ValidExtrusionStartingPoint(ptEnd))
                {
                    m_paperPopup.ResetAllTempTools();
                }

                if (m_paperPopup.HitPolygon != null && ptEnd != NO_POINT)
                {
                    view.CaptureMouse();
                    if (clickOnPolygon)
                    {
                        try
                        {
                            if (m_popup.AddPointExtrusionPolygon(ptEnd, m_paperPopup.GetHitPopupFold()))
                            {
                                if (m_paperPopup.HitFold == null)
                                {
                                    view.ReleaseMouseCapture();
                                    ShowErrorMessageBox(Properties.Resources.ExtrusionNotTouchingFoldError);
                                    m_popup.ResetAllTempTools();
                                    m_paperPopup.ResetAllTempTools();
                                    SetSelectAction();
                                }
                                else if (m_paperPopup.HitFold.PolygonsAngle() < GeometricTools.ANGLE_EPSILON)
                                {
                                    view.ReleaseMouseCapture();
                                    ShowErrorMessageBox(Properties.Resources.PolygonsNotFoldedError);
                                    m_popup.ResetAllTempTools();
                                    m_paperPopup.ResetAllTempTools();
                                    SetSelectAction();
                                }
                                else
                                {
                                    m_paperPopup.CreateTempExtrusionPolygons(m_popup.ExtrusionPolygon);
                                    m_action = Action.ExtrudePolygon;
                                    m_translatePoint = mousePosition;
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            ShowErrorMessageBox(exception.Message);
                            m_popup.ResetAllTempTools();
                            m_paperPopup.ResetAllTempTools();
                        }
                        UpdateMaterial();
                    }
                }
            }
        }
        /// <summary>
        /// Commits only when the 3D preview is valid; otherwise the release does nothing and the
        /// tool stays in ExtrudePolygon until a valid depth, a right click or Escape. On an
        /// exception RestoreUndo brings the design back and Select is restored.
        /// </summary>
        private void ExtrudePolygon()
        {
            try
            {
                if (m_paperPopup.TempValid)
                {
                    view.ReleaseMouseCapture();
                    StoreUndo();
                    List<PopupLine> lines = new List<PopupLine>();
                    List<PopupPolygon> polygons = m_paperPopup.GetExtrusionPopupLines(m_paperPopup.HitFold, lines, false);
                    if (polygons != null)
                    {
                        m_popup.InsertPopupPolygons(polygons, lines);
                    }
                    else
                    {
                        ShowErrorMessageBox(Properties.Resources.InvalidExtrusionError);
                    }

                    m_paperPopup.ResetAllTempTools();
                    m_popup.ResetAllTempTools();
                    CreatePaperPopup();
                    SetSelectAction();
                    m_translatePoint = NO_POINT;

                    actionToolbar.IsEnabled = true;
                    UpdateActions();
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                RestoreUndo();
                m_paperPopup.ResetAllTempTools();
                m_popup.ResetAllTempTools();
                CreatePaperPopup();
                SetSelectAction();
                m_translatePoint = NO_POINT;

                actionToolbar.IsEnabled = true;
                UpdateActions();
            }

        }
        /// <summary>
        /// When RemovePointExtrusionPolygon returns true, the outline is gone and the 3D preview is
        /// dropped; otherwise the preview edge is redrawn at the mouse.
        /// </summary>
        private void RemoveExtrusionPolygonPoint(System.Windows.Point mousePosition)
        {
            if (m_popup.RemovePointExtrusionPolygon())
            {
                view.ReleaseMouseCapture();
                m_paperPopup.ResetAllTempTools();
            }
            else
            {
                m_popup.UpdatePolygonEnd(GetPopupPoint(mousePosition, GridStep()), Keyboard.Modifiers == ModifierKeys.Control, Keyboard.Modifiers == ModifierKeys.Control);
            }
            UpdateMaterial();
        }
        /// <summary>
        /// Discards the extrusion preview and returns to picking an outline, with the toggle
        /// controls re-synced.
        /// </summary>
        private void CancelExtrudePolygon()
        {
            view.ReleaseMouseCapture();
            m_paperPopup.ResetAllTempTools();
            m_popup.ResetAllTempTools();
            UpdateMaterial();
            m_translatePoint = NO_POINT;
            m_action = Action.ExtractPolygon;
            UpdateActions();
        }

        /// <summary>
        /// A click, or a box that is IsSmall, selects at the point; a larger box selects the lines
        /// it covers, with Alt and Shift passed as the two modifier flags. Both temporary states
        /// are cleared afterwards.
        /// </summary>
        private void Select(System.Windows.Point mousePosition)
        {
            view.ReleaseMouseCapture();
            if (m_popup.TempBox != null)
            {
                if (m_popup.TempBox.IsSmall)
                {
                    SelectFromPoint(mousePosition);
                }
                else
                {
                    m_popup.SelectLines(Keyboard.Modifiers == ModifierKeys.Alt, Keyboard.Modifiers == ModifierKeys.Shift);
                }
            }
            else
            {
                SelectFromPoint(mousePosition);
            }
            m_paperPopup.ResetAllTempTools();
            m_popup.ResetAllTempTools();

            EnableMenuAndToolbarButtons();
            UpdateMaterial();
        }
        /// <summary>
        /// First tries the line at the point. If none is hit, the outline lines of the polygon
        /// under the cursor are selected, but only when nothing was selected before or Alt or Shift
        /// is held. So a plain miss with an existing selection does not fall through to polygon
        /// selection.
        /// </summary>
        private void SelectFromPoint(System.Windows.Point mousePosition)
        {
            bool hasSelectedLines = m_popup.HasSelectedLines();
            if (!m_popup.SelectLine(GetPopupPoint(mousePosition, 0), Keyboard.Modifiers == ModifierKeys.Alt, Keyboard.Modifiers == ModifierKeys.Shift))
            {
                if (!hasSelectedLines || Keyboard.Modifiers == ModifierKeys.Alt || Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    m_paperPopup.UpdateHitObjects(view, mousePosition, GridStep(), true, true);
                    // A click beside the model hits no polygon.
                    if (m_paperPopup.HitPolygon != null)
                    {
                        m_popup.SelectLines(m_paperPopup.HitPolygon.PopupTempLines(), Keyboard.Modifiers == ModifierKeys.Alt, Keyboard.Modifiers == ModifierKeys.Shift);
                    }
                }
            }
        }
        /// <summary>
        /// Starts a slide from the pressed sheet point. An exception is reported and returns the
        /// tool to Select.
        /// </summary>
        private bool StartSlideLines(System.Windows.Point mousePosition)
        {
            try
            {
                System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
                if (ptEnd != NO_POINT)
                {
                    view.CaptureMouse();
                    m_popup.StartSlideLines(ptEnd);
                    UpdateMaterial();
                    return true;
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                UpdateMaterial();
                SetSelectAction();
            }
            return false;
        }
        private void UpdateSlideLines(System.Windows.Point mousePosition)
        {
            System.Windows.Point ptEnd = GetPopupPoint(mousePosition, GridStep());
            if (ptEnd != NO_POINT)
            {
                if (m_popup.UpdateSlideLines(ptEnd))
                {
                    UpdateMaterial();
                }
            }
        }
        /// <summary>
        /// Commits the slide and then merges polygons, which may delete lines and rebuild again.
        /// The anchor and temporary lines are cleared whatever the outcome.
        /// </summary>
        private void SlideTempLines()
        {
            try
            {
                view.ReleaseMouseCapture();
                StoreUndo();
                m_popup.SlideTempLines();
                CreatePaperPopup();
                MergePolygons();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }
            m_translatePoint = NO_POINT;
            m_popup.ResetAllTempTools();
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// Records the press in screen coordinates as the anchor for GetMoveVector; the sheet point
        /// is only used to check that the press is on the sheet.
        /// </summary>
        private bool StartMoveLines(System.Windows.Point mousePosition)
        {
            try
            {
                if (GetPopupPoint(mousePosition, 0) != NO_POINT)
                {
                    view.CaptureMouse();
                    m_translatePoint = mousePosition;
                    m_popup.StartMoveLines();
                    UpdateMaterial();
                    return true;
                }
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                UpdateMaterial();
            }
            return false;
        }
        private void UpdateMoveLines(System.Windows.Point mousePosition)
        {
            System.Windows.Vector vector = GetMoveVector(mousePosition);
            if (m_popup.UpdateTempLines(vector))
            {
                UpdateMaterial();
            }
        }
        /// <summary>
        /// Commits the moved lines, then merges polygons; on failure the temporary lines are
        /// dropped. The tool returns to Select either way.
        /// </summary>
        private void MoveTempLines()
        {
            try
            {
                view.ReleaseMouseCapture();
                StoreUndo();
                m_popup.MoveTempLines();
                CreatePaperPopup();
                MergePolygons();
                m_translatePoint = NO_POINT;
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                UpdateMaterial();
                m_translatePoint = NO_POINT;
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// The pasted lines follow the cursor; the point is converted with grid step 0 and passed
        /// on even when it is NO_POINT.
        /// </summary>
        private void UpdatePasteLines(System.Windows.Point mousePosition)
        {
            System.Windows.Point pastePoint = GetPopupPoint(mousePosition, 0);
            if (m_popup.UpdatePasteLines(pastePoint))
            {
                UpdateMaterial();
            }
        }
        /// <summary>
        /// The selected lines are serialised to clipboard text by CopyLines; clipboard failures are
        /// reported with the exception message.
        /// </summary>
        private void EditCopy()
        {
            try
            {
                Clipboard.SetText(m_popup.CopyLines());
            }
            catch (Exception e)
            {
                ShowErrorMessageBox(Properties.Resources.ClipboardError + " (" + e.Message + ")");
            }
        }
        /// <summary>
        /// Enters EditPaste with the mouse captured. The clipboard text becomes temporary lines,
        /// placed at once at the current mouse position. m_action is set without UpdateActions, so
        /// the previous tool's controls stay checked. Any exception is reported as a clipboard
        /// error and the paste is abandoned.
        /// </summary>
        private void EditPaste()
        {
            try
            {
                view.CaptureMouse();
                m_action = Action.EditPaste;
                m_popup.Paste(Clipboard.GetText());
                UpdatePasteLines(Mouse.GetPosition(view));
            }
            catch (Exception exception)
            {
                view.ReleaseMouseCapture();
                ShowErrorMessageBox(Properties.Resources.ClipboardError + " (" + exception.Message + ")");
                m_popup.ResetAllTempTools();
                UpdateMaterial();
            }
        }
        /// <summary>
        /// Does nothing without temporary lines. A valid placement is stored with a snapshot and
        /// followed by a merge; an invalid one is discarded. Either way the tool returns to Select.
        /// </summary>
        private void EndPaste()
        {
            if (m_popup.TempLines != null)
            {
                try
                {
                    view.ReleaseMouseCapture();
                    if (!m_popup.TempLines.Invalid)
                    {
                        StoreUndo();
                        m_popup.PasteLines();
                        CreatePaperPopup();
                        MergePolygons();
                    }
                    else
                    {
                        m_popup.ResetAllTempTools();
                        UpdateMaterial();
                    }
                }
                catch (Exception exception)
                {
                    ShowErrorMessageBox(exception.Message);
                    m_popup.ResetAllTempTools();
                    UpdateMaterial();
                }
                m_translatePoint = NO_POINT;
                SetSelectAction();
                UpdateActions();

                EnableFoldMenuAndToolbarButtons();
                EnableMenuAndToolbarButtons();
            }
        }
        /// <summary>
        /// The copy runs first and returns early on a clipboard failure, so lines are deleted only
        /// once they are on the clipboard.
        /// </summary>
        private void EditCut()
        {
            try
            {
                Clipboard.SetText(m_popup.CopyLines());
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(Properties.Resources.ClipboardError + " (" + exception.Message + ")");
                return;
            }

            try
            {
                StoreUndo();
                m_popup.DeleteSelectedLines();
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }

            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Extends every selected line after a snapshot; on failure the temporary tools are cleared
        /// and the view redrawn.
        /// </summary>
        private void EditExtend()
        {
            try
            {
                StoreUndo();
                m_popup.ExtendSelectedLines();
                CreatePaperPopup();
            }
            catch (Exception exception)
            {
                view.ReleaseMouseCapture();
                ShowErrorMessageBox(exception.Message);
                m_popup.ResetAllTempTools();
                UpdateMaterial();
            }
            EnableMenuAndToolbarButtons();
        }


        /// <summary>
        /// Picks the 3D polygon under the cursor and the design line nearest the sheet point.
        /// Nothing happens without a line, and the line must be horizontal. The snapshot is stored
        /// only after these checks. The design changes only if the 3D join succeeds and returns the
        /// temporary lines; the model is rebuilt and merged either way. On an exception everything
        /// is reset and the snapshot restored.
        /// </summary>
        private void JoinPolygons(System.Windows.Point mousePosition)
        {
            try
            {
                PaperPolygon pickedPolygon;
                m_paperPopup.GetHitPoint3D(view, mousePosition, out pickedPolygon, GridStep());
                PopupLine pickedLine = m_popup.FindNearLine(GetPopupPoint(mousePosition, GridStep()));
                if (pickedLine == null)
                {
                    return;
                }

                if (!pickedLine.Horizontal())
                {
                    ShowErrorMessageBox(Properties.Resources.PolygonJoiningLineNotHorizontalError);
                    return;
                }

                StoreUndo();
                List<PopupTempLine> temporaryLines;
                if (m_paperPopup.JoinPolygons(pickedPolygon, pickedLine, m_popup.Size.Height, out temporaryLines))
                {
                    m_popup.JoinPolygons(pickedLine, temporaryLines);
                }
                m_paperPopup.ResetAllTempTools();
                CreatePaperPopup();
                MergePolygons();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
                m_paperPopup.ResetAllTempTools();
                m_popup.ResetAllTempTools();
                RestoreUndo();
                CreatePaperPopup();
            }
            SetSelectAction();
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Inverts the fold near the context point, converted with grid step 0; on failure the
        /// error is shown and the stored snapshot stays in the list.
        /// </summary>
        private void InvertFold(System.Windows.Point mousePoint)
        {
            try
            {
                StoreUndo();
                m_popup.InvertFold(GetPopupPoint(mousePoint, 0));
                CreatePaperPopup();
                EnableMenuAndToolbarButtons();
            }
            catch (Exception exception)
            {
                ShowErrorMessageBox(exception.Message);
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Runs only with lines selected; on failure RestoreUndo takes back the snapshot stored
        /// here.
        /// </summary>
        private void InvertSelectedFolds()
        {
            if (m_popup.HasSelectedLines())
            {
                try
                {
                    StoreUndo();
                    m_popup.InvertSelectedFolds();
                    CreatePaperPopup();
                }
                catch (Exception exception)
                {
                    ShowErrorMessageBox(exception.Message);
                    RestoreUndo();
                }
            }
            EnableMenuAndToolbarButtons();
        }

        /// <summary>
        /// A zero-width column 2 means help is hidden. Showing it reloads the page and opens the
        /// column at a third of the grid width; hiding sets the width back to zero.
        /// </summary>
        private void ToggleHelp()
        {
            if (viewGrid.ColumnDefinitions[2].Width == new GridLength(0.0))
            {
                helpPage.Refresh();

                viewGrid.ColumnDefinitions[2].Width = new GridLength(viewGrid.ActualWidth / 3);
            }
            else
            {
                viewGrid.ColumnDefinitions[2].Width = new GridLength(0.0);
            }
        }
        #endregion

        #region Methods (Undo)
        /// <summary>
        /// Called before each edit and internal so other classes can call it too. It adds an
        /// UndoCopy of the design and drops the oldest snapshot beyond MAX_UNDO, so history holds
        /// at most 20 steps. Undo buttons are refreshed at once.
        /// </summary>
        internal void StoreUndo()
        {
            m_undo.Add(m_popup.UndoCopy());
            if (m_undo.Count > MAX_UNDO)
            {
                m_undo.RemoveAt(0);
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        /// <summary>
        /// Makes the newest snapshot object the current design instead of copying it, restores its
        /// points, bitmap and overlay, and rebuilds the 3D model; CreatePaperPopup passes the
        /// current m_popup on each rebuild. The snapshot is removed only after the rebuild. With an
        /// empty list, only the buttons are refreshed.
        /// </summary>
        private void RestoreUndo()
        {
            if (m_undo.Count > 0)
            {
                m_popup = m_undo[m_undo.Count - 1];
                m_popup.RestorePoints();
                m_popup.InitBitmap();
                m_popup.TryUpdateOverlayBitmap();
                CreatePaperPopup();
                m_undo.RemoveAt(m_undo.Count - 1);
            }
            EnableFoldMenuAndToolbarButtons();
            EnableMenuAndToolbarButtons();
        }
        #endregion

    }
    #endregion
}
