using System.Windows;
using RalsaDex.Localization;

#pragma warning disable
namespace RalsaDex.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        private readonly TrayPresence _tray;
        private System.Collections.Specialized.INotifyCollectionChanged _logSource;
        private ViewModels.MainViewModel _viewModel;
        private bool _scrollQueued;
        public MainWindow()
        {
            InitializeComponent();
            // Hide is reversible presentation. The notification-area entry holds the explicit exit path.
            _tray = new TrayPresence(this, () => _viewModel?.StatusHeadline ?? "RalsaDex");
            DataContextChanged += OnDataContextChanged;
            Closing += OnClosing;
            Closed += OnClosed;
        }
        /// <summary>
        /// Handlers are detached from the old view model before attaching to the new one, so
        /// swapping DataContext leaves nothing subscribed on the old one.
        /// </summary>
        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (_logSource != null)
            {
                _logSource.CollectionChanged -= OnLogChanged;
            }
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            _viewModel = e.NewValue as ViewModels.MainViewModel;
            _logSource = _viewModel?.Log;
            if (_logSource != null)
            {
                _logSource.CollectionChanged += OnLogChanged;
            }
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }
        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the headline feeds the tray tooltip; all other properties are ignored.
            if (e.PropertyName == nameof(ViewModels.MainViewModel.StatusHeadline))
            {
                _tray.Refresh();
            }
        }
        /// <summary>Keeps the newest entry in view while the user is not browsing history. Scrolling is coalesced onto the dispatcher.</summary>
        private void OnLogChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added lines trigger a scroll. A selected item means the user is browsing
            // history, and _scrollQueued merges a burst of added lines into one scroll.
            if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add ||
                LogList.SelectedIndex >= 0 || _scrollQueued)
            {
                return;
            }
            _scrollQueued = true;
            // Background priority runs after layout, so the newly added item already exists in
            // Items.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ScrollLogToEnd));
        }
        private void ScrollLogToEnd()
        {
            // Either gate can turn dirty while the queued callback waits. Re-check the rendered state before scrolling.
            _scrollQueued = false;
            // After Clear the list may be empty, and then there is nothing to scroll to.
            if (LogList.SelectedIndex >= 0 || LogList.Items.Count == 0)
            {
                return;
            }
            try
            {
                LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
            }
            catch (InvalidOperationException)
            {
                // The log can change while the callback is queued.
            }
        }
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Without a view model, or with nothing to release, the window closes without a
            // prompt.
            if (!(DataContext is ViewModels.MainViewModel viewModel) || !viewModel.RequiresExitCleanup)
            {
                return;
            }
            // Cleanup restores global proxy state, so exit never discards it silently.
            if (System.Windows.MessageBox.Show(this, Localization.Loc.T("DialogExitBody"), Localization.Loc.T("DialogExitTitle"),
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            {
                // Cancelling keeps the window open and the tunnel state unchanged.
                e.Cancel = true;
                return;
            }
            // Show progress while cleanup proceeds. The bounded wait in App.OnExit avoids deadlocking Dispatcher shutdown.
            Title = Localization.Loc.T("WindowTitleRestoring");
            // Disabling the window blocks further input while cleanup runs.
            IsEnabled = false;
        }
        private void OnClosed(object sender, System.EventArgs e)
        {
            // A cleanup-time WM_ENDSESSION can close the window without the normal exit prompt; release the tray state.
            _tray.Dispose();
        }
    }
}

namespace RalsaDex.Views
{
    /// <summary>
    /// System-tray lifecycle: minimize-to-tray with the connection state as its tooltip. Failsafe: hiding is purely
    /// presentational, the tray menu always exposes Open and Exit, and the dispose/exit-cleanup path is untouched —
    /// Exit here simply closes the window through MainWindow.OnClosing, exactly like the close button.
    /// </summary>
    internal sealed class TrayPresence : IDisposable
    {
        private readonly Window _window;
        private readonly Func<string> _statusProvider;
        private readonly Action _onLanguageChanged;
        private System.Windows.Forms.NotifyIcon _icon;
        private System.Windows.Forms.ToolStripMenuItem _openItem;
        private System.Windows.Forms.ToolStripMenuItem _exitItem;
        private WindowState _restoreState;
        private bool _guidanceShown;
        private bool _disposed;

        public TrayPresence(Window window, Func<string> statusProvider)
        {
            _window = window;
            _statusProvider = statusProvider;
            // The delegate is kept so Dispose removes the same instance.
            _onLanguageChanged = Refresh;
            // Dispose unsubscribes, so the static event never pins a closed window.
            Localization.Loc.LanguageChanged += _onLanguageChanged;
            _window.StateChanged += OnWindowStateChanged;
        }

        public void Refresh()
        {
            if (_icon == null)
            {
                return;
            }
            _icon.Text = BuildTooltip(_statusProvider());
            if (_openItem != null)
            {
                _openItem.Text = Localization.Loc.T("TrayMenuOpen");
            }
            if (_exitItem != null)
            {
                _exitItem.Text = Localization.Loc.T("TrayMenuExit");
            }
        }

        /// <summary>Brings the window back from the tray to the state it was minimized from.</summary>
        public void Restore()
        {
            if (_icon != null)
            {
                // The icon is visible only while the window is in the tray.
                _icon.Visible = false;
            }
            _window.Show();
            // The window returns to its last non-minimized state, which is Normal until another
            // state has been seen.
            _window.WindowState = _restoreState;
            _window.Activate();
        }

        /// <summary>Releases the notification-area icon and unsubscribes; called on window close.</summary>
        public void Dispose()
        {
            // Dispose can be called more than once. The flag also stops MoveToTray from recreating
            // the icon after disposal.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Localization.Loc.LanguageChanged -= _onLanguageChanged;
            _window.StateChanged -= OnWindowStateChanged;
            if (_icon != null)
            {
                _icon.Visible = false;
                _icon.ContextMenuStrip?.Dispose();
                _icon.Icon?.Dispose();
                _icon.Dispose();
                _icon = null;
            }
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            if (_window.WindowState == WindowState.Minimized)
            {
                MoveToTray();
            }
            else
            {
                // The last non-minimized state, for example Maximized, is recorded so Restore can
                // return to it.
                _restoreState = _window.WindowState;
            }
        }

        private void MoveToTray()
        {
            if (_disposed)
            {
                return;
            }
            EnsureIcon();
            Refresh();
            // The icon is shown before the window hides, so the running app always stays
            // reachable.
            _icon.Visible = true;
            _window.Hide();
            if (!_guidanceShown)
            {
                // Once per session: tells the user where the running app went and how to leave it.
                _guidanceShown = true;
                _icon.ShowBalloonTip(6000, Localization.Loc.T("TrayGuidanceTitle"), Localization.Loc.T("TrayGuidanceBody"),
                    System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        private void EnsureIcon()
        {
            if (_icon != null)
            {
                return;
            }
            // The icon and menu are created on the first minimize. The menu texts are filled by
            // the Refresh call that follows.
            _openItem = new System.Windows.Forms.ToolStripMenuItem();
            _openItem.Click += (_, _) => Restore();
            _exitItem = new System.Windows.Forms.ToolStripMenuItem();
            _exitItem.Click += (_, _) =>
            {
                // The window is restored before closing, so the exit prompt in OnClosing has a
                // visible owner. If the user declines, the window stays open.
                Restore();
                _window.Close();
            };
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(_openItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(_exitItem);
            _icon = new System.Windows.Forms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (_, _) => Restore();
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                System.Windows.Resources.StreamResourceInfo resource = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/RalsaDex;component/Assets/appicon.ico"));
                if (resource != null)
                {
                    using System.IO.Stream stream = resource.Stream;
                    // The small system icon size is requested from the .ico resource.
                    return new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
                }
            }
            catch (Exception)
            {
                // Fall through to the generic icon; a missing/unreadable embedded asset must not break startup.
            }
            return System.Drawing.SystemIcons.Application;
        }

        private const int TooltipLimit = 63;

        /// <summary>NotifyIcon.Text is capped at 63 characters; an overlong status is trimmed with an ellipsis.</summary>
        internal static string BuildTooltip(string status)
        {
            string tooltip = Loc.T("TrayTooltip", status);
            if (tooltip.Length <= TooltipLimit)
            {
                return tooltip;
            }
            // Example: a 70-character tooltip has an overflow of 7. A 20-character status then
            // keeps 12 characters plus "…", which removes 7 net. If the status is not longer than
            // the overflow, it is dropped entirely.
            int overflow = tooltip.Length - TooltipLimit;
            status = status.Length > overflow ? string.Concat(status.AsSpan(0, status.Length - overflow - 1), "…".AsSpan()) : string.Empty;
            tooltip = Loc.T("TrayTooltip", status);
            // The final cut is a backstop for when the template alone exceeds the limit.
            return tooltip.Length <= TooltipLimit ? tooltip : tooltip[..TooltipLimit];
        }
    }
}

#pragma warning restore
