// Stand-in for MahApps.Metro's dialogs (see MetroWindow.cs).
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// The attached property Register records, for a context (the view model), the view that
    /// shows its dialogs.
    /// </summary>
    public static class DialogParticipation
    {
        private static readonly Dictionary<object, DependencyObject> Views = new Dictionary<object, DependencyObject>();

        public static readonly DependencyProperty RegisterProperty = DependencyProperty.RegisterAttached(
            "Register", typeof(object), typeof(DialogParticipation), new PropertyMetadata(null, RegisterChanged));

        public static object GetRegister(DependencyObject element)
        {
            return element.GetValue(RegisterProperty);
        }

        public static void SetRegister(DependencyObject element, object context)
        {
            element.SetValue(RegisterProperty, context);
        }

        private static void RegisterChanged(DependencyObject view, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                Views.Remove(e.OldValue);
            }
            if (e.NewValue != null)
            {
                Views[e.NewValue] = view;
            }
        }

        internal static Window GetWindow(object context)
        {
            DependencyObject view;
            return Views.TryGetValue(context, out view) ? Window.GetWindow(view) : null;
        }
    }

    public interface IDialogCoordinator
    {
        Task<MessageBoxResult> ShowMessageAsync(object context, string title, string message);
    }

    public class DialogCoordinator : IDialogCoordinator
    {
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();

        /// <summary>
        /// Shows the message over the window of the context's registered view, or over no window
        /// when none is registered, and returns the user's answer.
        /// </summary>
        public Task<MessageBoxResult> ShowMessageAsync(object context, string title, string message)
        {
            Window owner = DialogParticipation.GetWindow(context);
            return Task.FromResult(owner != null ? MessageBox.Show(owner, message, title) : MessageBox.Show(message, title));
        }
    }
}
