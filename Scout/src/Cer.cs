/*
 * Shows an exception to the user in the console's error dialog. It builds a new Unity container
 * and registers the common and control services under the entry assembly's name and the executing
 * assembly's version, with a NullLog. It then resolves IMessageDialog from that container and
 * shows the error through it.
 */
using System;
using System.Reflection;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using System.Windows.Threading;
using Unity;

namespace Scout
{
    public static class Cer
    {
        public static void ShowReport(Exception e)
        {
            //UnityContainer with some fake data because nowhere we have one instance from Calling Assembly(ScoutPlus.exe)
            var iUC = new UnityContainer();
            CommonInitialization.Initialize(iUC, Assembly.GetEntryAssembly().GetName().Name,
                Assembly.GetExecutingAssembly().GetName().Version.ToString(), Assembly.GetEntryAssembly().GetName().Name,
                new NullLog());
            CommonControlsInitialization.Initialize(iUC, Dispatcher.CurrentDispatcher, Assembly.GetEntryAssembly().GetName().Name);

            var msgDialog = iUC.Resolve<IMessageDialog>();
            msgDialog.ShowError(new DefaultDialogHost(null), e);
        }
    }
}
