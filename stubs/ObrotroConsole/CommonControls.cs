// Stand-in for the maker's WPF control library Obrotro.Console.CommonControls (its start-up
// registration, the dialog host and the message dialog service) and CommonControls.VisualTreeHelpers.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Unity;

namespace Obrotro.Console.CommonControls
{
    /// <summary>
    /// Registers the control services (the message dialog) in a container that
    /// <see cref="CommonInitialization"/> has prepared.
    /// </summary>
    public static class CommonControlsInitialization
    {
        /// <summary>
        /// Registers an <see cref="IMessageDialog"/> that shows its dialogs on the given dispatcher,
        /// captioned with the application's name and the version registered by the common services.
        /// </summary>
        public static void Initialize(IUnityContainer container, Dispatcher dispatcher, string applicationName)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            string version = CommonInitialization.Read(container, CommonInitialization.VersionKey);
            string name = string.IsNullOrEmpty(applicationName)
                ? CommonInitialization.Read(container, CommonInitialization.ProductNameKey)
                : applicationName;
            string caption = string.IsNullOrEmpty(version)
                ? name
                : string.Format(CultureInfo.InvariantCulture, "{0} {1}", name, version);
            container.RegisterInstance<IMessageDialog>(new MessageDialog(dispatcher ?? Dispatcher.CurrentDispatcher, caption));
        }
    }

    /// <summary>
    /// The message dialog service: shows messages in a WPF message box on its dispatcher's thread.
    /// </summary>
    internal sealed class MessageDialog : IMessageDialog
    {
        private readonly Dispatcher dispatcher;
        private readonly string caption;

        /// <summary>Creates the service for a dispatcher and a caption.</summary>
        internal MessageDialog(Dispatcher dispatcher, string caption)
        {
            this.dispatcher = dispatcher;
            this.caption = caption;
        }

        /// <summary>Shows the exception's message as an error, owned by the host's window if any.</summary>
        public void ShowError(DefaultDialogHost host, Exception exception)
        {
            string text = exception == null ? string.Empty : exception.Message;
            Window owner = host == null ? null : host.Owner;
            this.dispatcher.Invoke(new Action(() =>
            {
                if (owner != null)
                {
                    MessageBox.Show(owner, text, this.caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(text, this.caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }
    }
}

namespace Obrotro.Console.CommonControls.DialogHost
{
    /// <summary>
    /// Where a dialog is shown: the window that owns it, or none for a free-standing dialog.
    /// </summary>
    public class DefaultDialogHost
    {
        /// <summary>Creates a host for the owner window (null: no owner).</summary>
        public DefaultDialogHost(Window owner)
        {
            this.Owner = owner;
        }

        /// <summary>The window that owns the dialogs, or null.</summary>
        internal Window Owner { get; private set; }
    }
}

namespace Obrotro.Console.CommonControls.Services
{
    /// <summary>
    /// Shows messages to the user.
    /// </summary>
    public interface IMessageDialog
    {
        /// <summary>Shows an exception as an error message in the given host.</summary>
        void ShowError(DefaultDialogHost host, Exception exception);
    }
}

namespace CommonControls
{
    /// <summary>
    /// Searches the WPF visual tree.
    /// </summary>
    public static class VisualTreeHelpers
    {
        /// <summary>
        /// Returns the first descendant of <paramref name="parent"/> of type T, depth first in
        /// child order, or null when there is none.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindChild<T>(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
