using System.Globalization;
using System.Reflection;
using System.Windows;

namespace Scout
{
    /// <summary>
    /// Interaction logic for SignInWindow.xaml: the user, password, service number and
    /// description of an upload.
    /// </summary>
    public sealed partial class SignInWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the SignInWindow class
        /// </summary>
        public SignInWindow()
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            this.InitializeComponent();
            // The title names the upload service, as UploadLegalPage's does.
            this.Title = string.Format(CultureInfo.InvariantCulture, Properties.Resources.UploadTo, StaticTouch.GlobalMethods.GConfig.TaasSiteUrl);
        }

        /// <summary>
        /// What the user typed; set when ShowDialog returns true.
        /// </summary>
        public CXTaas TaasInfo { get; private set; }

        /// <summary>
        /// Takes the typed values and closes the dialog with true; Cancel (IsCancel) closes it with
        /// false.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void ButtonSignIn_Click(object sender, RoutedEventArgs e)
        {
            this.TaasInfo = new CXTaas(this.tbUser.Text.Trim(), this.pbPassword.Password, this.tbServiceNumber.Text.Trim(), this.tbDescription.Text);
            this.DialogResult = true;
        }
    }
}
