// Stand-in for the MvvmDialogs library, which the package registry here does not serve. It holds
// only the message box that BraviLin shows, as a plain WPF MessageBox.
using System.ComponentModel;
using System.Windows;

namespace MvvmDialogs
{
    public interface IDialogService
    {
        MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, string messageBoxText, string caption);
    }

    public class DialogService : IDialogService
    {
        public MessageBoxResult ShowMessageBox(INotifyPropertyChanged ownerViewModel, string messageBoxText, string caption)
        {
            return MessageBox.Show(messageBoxText, caption);
        }
    }
}
