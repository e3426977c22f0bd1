/*
 * Starts the WPF application: configures log4net, hooks a process-wide handler for unhandled
 * exceptions, logs machine details, then creates the main window with a MainViewModel as its data
 * context and shows it. The crash handler tells the user where the log file is and records the
 * exception as fatal.
 */
namespace BraviLin
{
    using System.Windows;
    using System.Net.Sockets;
    using System.ComponentModel;
    using System.Reflection;
    using System.Windows.Controls;
    using Models;
    using System.Net.NetworkInformation;
    using log4net;
    using System;
    using BraviLin.Utils;
    using Microsoft.VisualBasic.Devices;
    using BraviLin.Views;
    using MahApps.Metro.Controls.Dialogs;
    using System.IO;
    using BraviLin.ViewModels;
    using MvvmDialogs;

    public partial class App : Application
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static MainWindow mainWindow;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Configuration must be loaded before the first Log call, otherwise the startup
            // entries below are not written.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("Application Startup");

            // Registered before the window and view model are built, so failures in their
            // constructors also reach the handler.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionOccured;
            Log.Info("Starting App");
            LogMachineDetails();
            mainWindow = new MainWindow();
            var viewmodel = new MainViewModel(DialogCoordinator.Instance);
            mainWindow.DataContext = viewmodel;
            mainWindow.Show();

            // A single argument comes from opening an associated file; it is only logged, not
            // opened.
            if (e.Args.Length == 1)
            {
                Log.Info("File type association: " + e.Args[0]);
            }
        }

        private static void UnhandledExceptionOccured(object sender, System.UnhandledExceptionEventArgs args)
        {
            string logfilename = Environment.GetFolderPath((Environment.SpecialFolder.LocalApplicationData)) + "\\Torrolin\\BraviLin" + "\\" + "log.txt";
            var messageBoxService = new MvvmDialogs.DialogService();
            // mainWindow is null if the crash happens before it is created, so the
            // null-conditional passes a null owner. The fatal entry below is written only after
            // this call returns.
            messageBoxService.ShowMessageBox((INotifyPropertyChanged)mainWindow?.DataContext, "Oops, something went wrong and the application must close. Please find a report on the issue at: " + logfilename + Environment.NewLine + "If the problem persist, please contact Torrolin.", "Unhandled Error");
            var e = (Exception)args.ExceptionObject;
            Log.Fatal("Application has crashed", e);
        }

        private void LogMachineDetails()
        {
            ComputerInfo ci = new ComputerInfo();
            // TotalPhysicalMemory is a raw byte count, logged without formatting.
            var machineDetails = "OS: " + ci.OSPlatform + " v" + ci.OSVersion + Environment.NewLine
                               + ci.OSFullName + Environment.NewLine
                               + "RAM: " + ci.TotalPhysicalMemory + Environment.NewLine
                               + "Language: " + ci.InstalledUICulture.EnglishName;
            Log.Info(machineDetails);
        }
    }
}
