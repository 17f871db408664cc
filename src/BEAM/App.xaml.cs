/*
 * Catches exceptions that reach the WPF dispatcher unhandled, logs them and asks the user whether
 * to close, so the app can keep running after an error.
 */
using BEAM.Managers;
using System;
using System.Windows;

namespace BEAM
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region EVENT ACTIONS
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // With no exception object there is nothing to log, so the app shuts down at once.
            if (e.Exception == null)
            {
                Current.Shutdown();
            }
            else
            {
                ExceptionLogger.WriteErrorLog(e.Exception);
                if (MessageBox.Show("Error occured. We strongly recomend you to restart the application.\rDo you want to close the app?", "WARNING",MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Exclamation)== MessageBoxResult.Yes)
                {
                    Current.Shutdown();
                }

                // Set for every answer, including after Yes starts shutdown, so WPF's default
                // crash behaviour is suppressed; No or Cancel leaves the app running.
                e.Handled = true;
            }
        }
        #endregion //EVENT ACTIONS
    }
}
