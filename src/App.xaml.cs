using System.Windows;

#pragma warning disable
namespace RalsaDex
{
    public partial class App : System.Windows.Application
    {
        private ViewModels.MainViewModel _viewModel;
        private bool _showingError;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Localization.Loc.Use(Infrastructure.AppSettings.Load().Language);
            if (!IsElevated())
            {
                System.Windows.MessageBox.Show(Localization.Loc.T("DialogElevationBody"), Localization.Loc.T("DialogElevationTitle"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            _viewModel = new ViewModels.MainViewModel();
            Views.MainWindow window = new Views.MainWindow
            {
                DataContext = _viewModel
            };
            MainWindow = window;
            window.Show();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            if (_viewModel != null)
            {
                // Last-resort bound: keep a frozen UI well under Windows' end-session timeout.
                bool completed = _viewModel.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(25));
                if (!completed)
                {
                    System.Windows.MessageBox.Show(Localization.Loc.T("DialogCleanupTimeoutBody"), "RalsaDex",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            base.OnExit(e);
        }
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            if (_showingError)
            {
                return;
            }
            _showingError = true;
            try
            {
                System.Windows.MessageBox.Show(MainWindow, Localization.Loc.T("DialogUnexpectedErrorBody", e.Exception.Message), "RalsaDex",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _showingError = false;
            }
        }
        private static bool IsElevated()
        {
            using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}

#pragma warning restore
