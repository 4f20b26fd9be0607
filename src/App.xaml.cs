using System.Windows;

namespace PopUp3D
{
    /// <summary>
    /// Interakční logika pro App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
