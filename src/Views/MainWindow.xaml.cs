/*
 * Code-behind for the main MetroWindow: loads its XAML-defined layout and logs when the window is
 * closing.
 */
namespace BraviLin.Views
{
    using log4net;
    using MahApps.Metro.Controls;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only logs; the close is never cancelled here.
        /// </summary>
        private void MainView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.Info("Closing App");
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
