/*
 * Backs the tunnel control window: it loads saved settings, exposes bindable state and commands,
 * and forwards connect, disconnect, restore, public IP and time zone actions to a
 * TunnelController. The controller reports back through LogAppended and StatusChanged, and both
 * are marshalled to the UI thread by Dispatch before they touch bound state. Tunnel state flows
 * only through OnStatusChanged into the private State setter, which re-raises every dependent
 * property and command availability. The time zone banner is derived from the proxy zone read by
 * the public IP check, which is held only while a session is alive, and from the PC's current
 * zone. Status text is kept as LocalizedText so a language switch re-renders it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using RalsaDex.Infrastructure;
using RalsaDex.Localization;
using RalsaDex.Models;
using RalsaDex.Services;

namespace RalsaDex.ViewModels;

/// <summary>
/// Presentation model for the tunnel control panel. User-facing status is carried as
/// <see cref="LocalizedText"/> / localization keys rather than as plain strings so it
/// always reflects the current UI language.
/// </summary>
public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// When this many lines are held, AppendLog empties the whole log before adding the next line,
    /// so the log restarts rather than scrolling.
    /// </summary>
    private const int MaxLogLines = 500;
    /// <summary>
    /// Pause between public IP attempts after connecting. With three attempts there are at most two
    /// pauses, so about 4 seconds plus request time.
    /// </summary>
    private static readonly TimeSpan PostConnectIpDelay = TimeSpan.FromSeconds(2);

    /// <summary>Delay between automatic reconnect attempts.</summary>
    private static readonly TimeSpan AutoReconnectDelay = TimeSpan.FromSeconds(10);

    /// <summary>Number of automatic reconnect attempts on startup.</summary>
    private const int AutoReconnectAttempts = 3;

    /// <summary>Number of attempts to read the public IP right after connecting.</summary>
    private const int PostConnectIpAttempts = 3;

    /// <summary>
    /// The handler passed to Loc.LanguageChanged is kept in this field so DisposeAsync removes that
    /// same handler from the static event.
    /// </summary>
    private readonly Action _onLanguageChanged;

    private ProxyKind _proxyKind;
    private string _dnsServers;
    private bool _allowLanTraffic;
    private bool _blockDnsOutsideTunnel;
    private bool _blockIpv6;
    private bool _startWithWindows;
    /// <summary>
    /// Set only while SetAutoStartWithoutWriting runs. It stops the StartWithWindows setter from
    /// registering or removing auto start when the toggle is merely being synced.
    /// </summary>
    private bool _suppressAutoStartWrite;
    private string _proxyText = string.Empty;
    private LocalizedText _statusMessage = LocalizedText.Of("StatusIdleDetail");
    private LocalizedText _publicIp = LocalizedText.Literal("-");
    private string _timeZone = "-";
    /// <summary>
    /// Time zone reported for the proxy exit IP. It is non-null only while a session is alive, and
    /// it gates CanAutoSetTimeZone and the match or mismatch banner.
    /// </summary>
    private string? _proxyTimeZone;
    private bool _timeZoneMismatch;
    private bool _timeZoneMatched;
    private LocalizedText _timeZoneStatus = LocalizedText.Of("TimeZoneStatusUnknown");
    private string _systemTimeZone = SystemTimeZone.Describe(SystemTimeZone.Current);
    private string _latency = "-";
    private TunnelState _state = TunnelState.Disconnected;
    /// <summary>
    /// Last kill switch flag from the controller. It keeps RequiresExitCleanup true after the
    /// tunnel is down for as long as the kill switch still holds state.
    /// </summary>
    private bool _killSwitchActive;
    private LocalizedText? _validationMessage;
    /// <summary>
    /// Set by DisconnectAsync so a startup reconnect loop still running stops before its next
    /// attempt.
    /// </summary>
    private bool _autoReconnectCancelled;

    private readonly TunnelController _controller = new();
    private readonly AppSettings _settings = AppSettings.Load();

    public ObservableCollection<string> Log { get; } = new();

    public IReadOnlyList<ProxyKind> ProxyKinds { get; } = new[] { ProxyKind.Socks5, ProxyKind.Http };

    /// <summary>
    /// Construction order matters. The saved language is applied first so the initial log lines are
    /// localized, and the fields are filled from settings before any command or event can read
    /// them. Then the auto start read and the optional reconnect are started without awaiting them.
    /// </summary>
    public MainViewModel()
    {
        Loc.Use(_settings.Language);

        // An unknown or empty saved proxy kind falls back to Socks5 instead of throwing.
        _proxyKind = Enum.TryParse<ProxyKind>(_settings.ProxyKind, out var parsed) ? parsed : ProxyKind.Socks5;
        _dnsServers = _settings.DnsServers;
        _allowLanTraffic = _settings.AllowLanTraffic;
        _blockDnsOutsideTunnel = _settings.BlockDnsOutsideTunnel;
        _blockIpv6 = _settings.BlockIpv6;
        _proxyText = _settings.ProxyText;

        _controller.LogAppended += OnLogAppended;
        _controller.StatusChanged += OnStatusChanged;
        _onLanguageChanged = RaiseLocalizedProperties;
        Loc.LanguageChanged += _onLanguageChanged;

        // Connecting is allowed from Disconnected or Faulted, so a failed session can be retried
        // without disconnecting first.
        ConnectCommand = new AsyncRelayCommand(
            ConnectAsync,
            () => State is TunnelState.Disconnected or TunnelState.Faulted);
        // Disconnect stays available in every state other than Disconnected, including Faulted and
        // Connecting, so a stuck or failed session can still be torn down.
        DisconnectCommand = new AsyncRelayCommand(
            DisconnectAsync,
            () => State != TunnelState.Disconnected);
        RestoreNetworkCommand = new AsyncRelayCommand(RestoreNetworkAsync);
        CheckPublicIpCommand = new AsyncRelayCommand(CheckPublicIpAsync);
        AutoSetTimeZoneCommand = new AsyncRelayCommand(
            AutoSetTimeZoneAsync,
            () => CanAutoSetTimeZone);
        ClearLogCommand = new RelayCommand(() => Log.Clear());
        CopyLogCommand = new RelayCommand(CopyLog);

        SystemEvents.TimeChanged += OnSystemTimeChanged;

        AppendLog(Loc.T("LogAppReady"));
        WarnIfRuntimeMissing();

        // Fire-and-forget: the toggle starts false and is corrected once the registration read
        // completes. That method catches its own exceptions.
        _ = LoadAutoStartStateAsync();

        // Auto reconnect runs only if the last session ended without a user Disconnect, because
        // ConnectAsync sets the flag and DisconnectAsync clears it, and only when a proxy is
        // saved.
        if (_settings.ReconnectOnStartup && !string.IsNullOrWhiteSpace(_proxyText))
        {
            _ = AutoReconnectAsync();
        }
    }

    public IReadOnlyList<LanguageOption> Languages => Loc.Options;

    public LanguageOption SelectedLanguage
    {
        get => Loc.CurrentOption;
        set
        {
            // A null selection or the current language is ignored, so rebinding the same value
            // neither saves settings nor logs.
            if (value == null || value.Language == Loc.Current)
            {
                return;
            }

            Loc.Use(value.Language);
            // The settings store the language code from Loc.CodeOf, which is the form the
            // constructor passes back to Loc.Use.
            _settings.Language = Loc.CodeOf(value.Language);
            _settings.Save();
            AppendLog(Loc.T("LogLanguageChanged", value.DisplayName));
        }
    }

    public string ProxyText
    {
        get => _proxyText;
        set
        {
            // Validation reruns only when the text actually changed, because SetProperty returns
            // false for an equal value.
            if (SetProperty(ref _proxyText, value))
            {
                ValidateProxy();
            }
        }
    }

    public ProxyKind SelectedProxyKind
    {
        get => _proxyKind;
        set
        {
            if (SetProperty(ref _proxyKind, value))
            {
                ValidateProxy();
            }
        }
    }

    public string DnsServers
    {
        get => _dnsServers;
        set => SetProperty(ref _dnsServers, value);
    }

    public bool AllowLanTraffic
    {
        get => _allowLanTraffic;
        set => SetProperty(ref _allowLanTraffic, value);
    }

    public bool BlockDnsOutsideTunnel
    {
        get => _blockDnsOutsideTunnel;
        set => SetProperty(ref _blockDnsOutsideTunnel, value);
    }

    public bool BlockIpv6
    {
        get => _blockIpv6;
        set => SetProperty(ref _blockIpv6, value);
    }

    /// <summary>
    /// Whether the app is registered to start at logon. It is a user preference (like
    /// the language), independent of whether a tunnel is currently connected.
    /// </summary>
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // Returns early when the value is unchanged or a sync is in progress. Only a real user
            // change reaches ApplyAutoStartAsync, which runs unawaited and reports its own errors.
            if (!SetProperty(ref _startWithWindows, value) || _suppressAutoStartWrite)
            {
                return;
            }

            _ = ApplyAutoStartAsync(value);
        }
    }

    public string StatusHeadline => Loc.T(HeadlineKey(_state));
    public string StatusDetail => _statusMessage.Text;
    public string PublicIp => _publicIp.Text;
    public string TimeZone
    {
        get => _timeZone;
        private set => SetProperty(ref _timeZone, value);
    }

    /// <summary>True while a tunnel session is active, enabling time zone actions.</summary>
    public bool IsConnected => State is TunnelState.Connected or TunnelState.Degraded;

    /// <summary>True when applying the proxy exit IP's time zone to this PC makes sense.</summary>
    public bool CanAutoSetTimeZone => IsConnected && _proxyTimeZone != null;

    /// <summary>The PC's system time zone, formatted for the status panel.</summary>
    public string SystemTimeZoneDisplay
    {
        get => _systemTimeZone;
        private set => SetProperty(ref _systemTimeZone, value);
    }

    /// <summary>A human-readable label comparing the proxy time zone to the PC's.</summary>
    public string TimeZoneStatus => _timeZoneStatus.Text;

    /// <summary>True when the proxy time zone differs from the PC's, so an alert is shown.</summary>
    public bool HasTimeZoneAlert => _timeZoneMismatch;

    /// <summary>True when the proxy and PC time zones match, so a success notice is shown.</summary>
    public bool IsTimeZoneMatched => _timeZoneMatched;

    public string Latency
    {
        get => _latency;
        private set => SetProperty(ref _latency, value);
    }

    public string? ValidationMessage => _validationMessage?.Text;
    public bool HasValidationMessage => _validationMessage is not null;

    public TunnelState State
    {
        get => _state;
        private set
        {
            // SetProperty returns false for an equal state, so repeated status reports with the
            // same state raise nothing here.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StatusHeadline));
                OnPropertyChanged(nameof(IsSettingsEditable));
                OnPropertyChanged(nameof(KillSwitchLabel));
                OnPropertyChanged(nameof(RequiresExitCleanup));
                OnPropertyChanged(nameof(IsConnected));
                // Leaving Connected or Degraded drops the proxy zone, so RefreshTimeZoneState then
                // reports Unknown and disables AutoSetTimeZoneCommand.
                if (!IsConnected)
                {
                    _proxyTimeZone = null;
                }
                RefreshTimeZoneState();
                ((AsyncRelayCommand)ConnectCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)DisconnectCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True while the app still holds state that must be released on exit: an active
    /// tunnel or an Engaged/Recovering kill switch. Drives the exit bypass prompt.
    /// </summary>
    public bool RequiresExitCleanup => State != TunnelState.Disconnected || _killSwitchActive;

    public bool IsSettingsEditable => State is TunnelState.Disconnected or TunnelState.Faulted;

    /// <summary>
    /// Connecting and Disconnecting get their own labels. Disconnected and Faulted both fall
    /// through to the off label.
    /// </summary>
    public string KillSwitchLabel => Loc.T(State switch
    {
        TunnelState.Connected => "KillSwitchOnConnected",
        TunnelState.Degraded => "KillSwitchOnDegraded",
        TunnelState.Connecting => "KillSwitchEngaging",
        TunnelState.Disconnecting => "KillSwitchDisengaging",
        _ => "KillSwitchOff",
    });

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand RestoreNetworkCommand { get; }
    public ICommand CheckPublicIpCommand { get; }
    public ICommand AutoSetTimeZoneCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand CopyLogCommand { get; }

    private async Task ConnectAsync()
    {
        // Validation is rerun here because settings or text may have changed since the last edit.
        // An empty proxy passes ValidateProxy, so in that case the call goes on to the controller.
        ValidateProxy();
        if (HasValidationMessage)
        {
            return;
        }

        // Settings other than the proxy text are saved before the attempt. The proxy text and
        // ReconnectOnStartup are written only after the controller's ConnectAsync returns without
        // throwing.
        PersistSettings();
        SetPublicIp(LocalizedText.Literal("-"));
        TimeZone = "-";
        Latency = "-";

        try
        {
            await _controller.ConnectAsync(
                ProxyText,
                SelectedProxyKind,
                BuildOptions()).ConfigureAwait(true);
            _settings.ProxyText = ProxyText;
            _settings.ReconnectOnStartup = true;
            _settings.Save();

            // This runs inside the try, so anything it throws is shown as a validation message
            // like a connect failure.
            await CheckPublicIpAfterConnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception message is shown as literal text, so it does not change when the UI
            // language changes.
            SetValidationMessage(LocalizedText.Literal(ex.Message));
        }
    }

    private async Task DisconnectAsync()
    {
        // This is set before awaiting the controller, so an auto reconnect loop waiting in its
        // delay sees it on its next check.
        _autoReconnectCancelled = true;
        _settings.ReconnectOnStartup = false;
        _settings.Save();
        await _controller.DisconnectAsync().ConfigureAwait(true);
        SetPublicIp(LocalizedText.Literal("-"));
        TimeZone = "-";
        Latency = "-";
    }

    private async Task RestoreNetworkAsync()
    {
        // The confirmation uses Yes/No, and anything but Yes returns without touching the network.
        // The command has no CanExecute, so it can be used in any tunnel state.
        if (MessageBox.Show(Loc.T("DialogRestoreBody"),
                Loc.T("DialogRestoreTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await _controller.ForceRestoreNetworkAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads the public IP right after connecting, retrying a few times with a short
    /// delay so route propagation inside the tunnel has time to settle. Never throws.
    /// </summary>
    private async Task CheckPublicIpAfterConnectAsync()
    {
        // The loop stops on the first successful read, or as soon as the session is no longer
        // alive, so a dropped tunnel does not keep retrying. The last attempt is not followed by a
        // delay.
        for (var attempt = 1; attempt <= PostConnectIpAttempts; attempt++)
        {
            if (await CheckPublicIpCoreAsync().ConfigureAwait(true))
            {
                return;
            }

            if (!IsSessionAlive)
            {
                return;
            }

            if (attempt < PostConnectIpAttempts)
            {
                await Task.Delay(PostConnectIpDelay).ConfigureAwait(true);
            }
        }
    }

    private Task CheckPublicIpAsync()
    {
        return CheckPublicIpCoreAsync();
    }

    /// <summary>True while a tunnel session is active (connected or degraded).</summary>
    private bool IsSessionAlive => _controller.State is TunnelState.Connected or TunnelState.Degraded;

    /// <summary>
    /// Runs one public-IP read and updates the UI. Returns true on success.
    /// </summary>
    private async Task<bool> CheckPublicIpCoreAsync()
    {
        // The proxy zone is cleared before the request, so the time zone action and banner read
        // Unknown while the check is in flight.
        SetPublicIp(LocalizedText.Of("ValueChecking"));
        TimeZone = "-";
        _proxyTimeZone = null;
        RefreshTimeZoneState();

        var info = await _controller.GetPublicIpAsync().ConfigureAwait(true);
        if (info == null)
        {
            SetPublicIp(LocalizedText.Of("ValueUnavailable"));
            return false;
        }

        // The IP is literal text, while "checking" and "unavailable" are localized keys, so only
        // those two re-render on a language change.
        SetPublicIp(LocalizedText.Literal(info.Ip));
        TimeZone = info.TimeZoneDisplay ?? "-";
        AppendLog(Loc.T("LogPublicIp", info.Ip, TimeZone, info.Source));

        // A manual check while disconnected still shows the IP and zone text but does not enable
        // the time zone action, because the proxy zone is kept only for a live session.
        _proxyTimeZone = IsSessionAlive ? info.TimeZone : null;
        RefreshTimeZoneState();
        return true;
    }

    /// <summary>Applies the proxy exit IP's time zone to this Windows PC.</summary>
    private async Task AutoSetTimeZoneAsync()
    {
        // The zone is read once into target, so a status change that clears the field during the
        // dialog or the await does not change what is applied.
        var target = _proxyTimeZone;
        if (target == null)
        {
            return;
        }

        // The last argument makes No the default button, so pressing Enter declines the change.
        var choice = MessageBox.Show(
            Loc.T("DialogTimeZoneBody", SystemTimeZone.Describe(SystemTimeZone.Current), TimeZone),
            Loc.T("DialogTimeZoneTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var windowsId = await SystemTimeZone.SetAsync(target).ConfigureAwait(true);
            AppendLog(Loc.T("LogTimeZoneSet", windowsId, target));
            // The extra log line is written only when Windows automatic time zone updating is
            // reported as on.
            if (SystemTimeZone.IsAutoUpdateEnabled())
            {
                AppendLog(Loc.T("LogTimeZoneAutoUpdateOn"));
            }
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("LogTimeZoneSetFailed", ex.Message));
            SetValidationMessage(LocalizedText.Literal(ex.Message));
        }
        finally
        {
            // The banner is refreshed whether the change succeeded or failed, so it shows the PC's
            // actual zone afterwards.
            RefreshTimeZoneState();
        }
    }

    /// <summary>
    /// There are three outcomes. With no proxy zone (disconnected, or a check in flight), both
    /// flags are false and the status reads Unknown. A proxy zone that differs from the PC's sets
    /// the alert. A matching one sets the matched notice.
    /// </summary>
    private void RefreshTimeZoneState()
    {
        SystemTimeZoneDisplay = SystemTimeZone.Describe(SystemTimeZone.Current);

        // CanAutoSetTimeZone already requires IsConnected and a non-null proxy zone, so Matches is
        // only called with a value.
        var hasProxyZone = CanAutoSetTimeZone;
        var mismatch = hasProxyZone && !SystemTimeZone.Matches(_proxyTimeZone);

        _timeZoneMismatch = mismatch;
        _timeZoneMatched = hasProxyZone && !mismatch;
        _timeZoneStatus = LocalizedText.Of(mismatch
            ? "AlertTimeZoneMismatch"
            : hasProxyZone ? "TimeZoneStatusMatched" : "TimeZoneStatusUnknown");

        // These properties are computed from the fields above, so they need explicit
        // notifications. The command availability depends on CanAutoSetTimeZone.
        OnPropertyChanged(nameof(TimeZoneStatus));
        OnPropertyChanged(nameof(HasTimeZoneAlert));
        OnPropertyChanged(nameof(IsTimeZoneMatched));
        OnPropertyChanged(nameof(CanAutoSetTimeZone));
        (AutoSetTimeZoneCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void OnSystemTimeChanged(object? sender, EventArgs e)
    {
        // Sent on a background thread; hop to the UI thread to refresh the banner.
        Dispatch(RefreshTimeZoneState);
    }

    /// <summary>
    /// Reconnects on startup with a fixed delay between tries, capped at
    /// <see cref="AutoReconnectAttempts"/> tries. Stops as soon as a connection succeeds,
    /// the tunnel is busy or the user issues a Disconnect.
    /// </summary>
    private async Task AutoReconnectAsync()
    {
        // With three attempts and a 10 second delay, a proxy that never connects is tried at about
        // 0, 10 and 20 seconds plus connect time, and then the loop stops.
        for (var attempt = 1; attempt <= AutoReconnectAttempts; attempt++)
        {
            // The check before each attempt stops the loop after a user Disconnect, or when a
            // connection is already under way or up.
            if (_autoReconnectCancelled
                || State is not (TunnelState.Disconnected or TunnelState.Faulted))
            {
                return;
            }

            AppendLog(Loc.T("LogAutoReconnect", attempt, AutoReconnectAttempts));
            // ConnectAsync catches its own exceptions, so success is judged from the controller
            // state read just afterwards, not from the awaited call.
            await ((AsyncRelayCommand)ConnectCommand).ExecuteAsync().ConfigureAwait(true);

            if (_controller.State is TunnelState.Connected or TunnelState.Degraded)
            {
                return;
            }

            if (attempt < AutoReconnectAttempts)
            {
                await Task.Delay(AutoReconnectDelay).ConfigureAwait(true);
            }
        }
    }

    /// <summary>Reads the real registration on startup and syncs the toggle without writing back.</summary>
    private async Task LoadAutoStartStateAsync()
    {
        try
        {
            var enabled = await AutoStartService.IsEnabledAsync().ConfigureAwait(true);
            // The toggle is synced without writing, so reading the registration never re-registers
            // or removes it.
            SetAutoStartWithoutWriting(enabled);
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("LogAutoStartReadFailed", ex.Message));
        }
    }

    /// <summary>Registers or removes auto start and records the result in the log.</summary>
    private async Task ApplyAutoStartAsync(bool enable)
    {
        try
        {
            if (enable)
            {
                await AutoStartService.EnableAsync().ConfigureAwait(true);
                AppendLog(Loc.T("LogAutoStartEnabled", AutoStartService.TaskName));
            }
            else
            {
                await AutoStartService.DisableAsync().ConfigureAwait(true);
                AppendLog(Loc.T("LogAutoStartDisabled"));
            }
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("LogAutoStartFailed", ex.Message));
            SetValidationMessage(LocalizedText.Literal(ex.Message));
            // The toggle is reverted to the previous value without writing, so the UI matches the
            // registration and the failure does not start another attempt.
            SetAutoStartWithoutWriting(!enable);
        }
    }

    private void SetAutoStartWithoutWriting(bool value)
    {
        _suppressAutoStartWrite = true;
        try
        {
            StartWithWindows = value;
        }
        finally
        {
            _suppressAutoStartWrite = false;
        }
    }

    private void CopyLog()
    {
        try
        {
            // Lines are joined with the platform newline. The confirmation line is appended after
            // the copy, so it is not part of the copied text.
            Clipboard.SetText(string.Join(Environment.NewLine, Log));
            AppendLog(Loc.T("LogClipboardCopied"));
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("LogClipboardFailed", ex.Message));
        }
    }

    /// <summary>
    /// Values outside the listed states fall back to the disconnected headline instead of throwing.
    /// </summary>
    private static string HeadlineKey(TunnelState state) => state switch
    {
        TunnelState.Disconnected => "StatusDisconnected",
        TunnelState.Connecting => "StatusConnecting",
        TunnelState.Connected => "StatusConnected",
        TunnelState.Degraded => "StatusDegraded",
        TunnelState.Disconnecting => "StatusDisconnecting",
        TunnelState.Faulted => "StatusFaulted",
        _ => "StatusDisconnected",
    };

    /// <summary>
    /// Raised on a language change. These are the properties whose text comes from Loc.T or
    /// LocalizedText, so each re-reads its text in the new language.
    /// </summary>
    private void RaiseLocalizedProperties()
    {
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(StatusHeadline));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(KillSwitchLabel));
        OnPropertyChanged(nameof(PublicIp));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(TimeZoneStatus));
    }

    private void SetPublicIp(LocalizedText value)
    {
        _publicIp = value;
        OnPropertyChanged(nameof(PublicIp));
    }

    private void SetValidationMessage(LocalizedText? value)
    {
        // HasValidationMessage is raised only when the message flips between present and absent.
        // ValidationMessage is raised every time, because its text may change while still present.
        var was = _validationMessage is not null;
        _validationMessage = value;
        OnPropertyChanged(nameof(ValidationMessage));
        if (was != (value is not null))
        {
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    private TunnelOptions BuildOptions() => new()
    {
        DnsServers = ParseDnsServers(DnsServers),
        AllowLanTraffic = AllowLanTraffic,
        BlockDnsOutsideTunnel = BlockDnsOutsideTunnel,
        BlockIpv6 = BlockIpv6,
        Mtu = _settings.Mtu,
    };

    private static IReadOnlyList<string> ParseDnsServers(string text)
    {
        var result = new List<string>();
        foreach (var part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (System.Net.IPAddress.TryParse(part, out _))
            {
                result.Add(part);
            }
        }
        return result.Distinct().ToList();
    }

    private void ValidateProxy()
    {
        // Empty or whitespace text clears the message, so a blank field shows no error while
        // typing.
        if (string.IsNullOrWhiteSpace(ProxyText))
        {
            SetValidationMessage(null);
            return;
        }

        var result = ProxyParser.Parse(ProxyText, SelectedProxyKind);
        SetValidationMessage(result.Success ? null : result.ErrorText);
    }

    private void PersistSettings()
    {
        // The proxy text is not written here; ConnectAsync saves it only after a successful
        // connect.
        _settings.Language = Loc.CodeOf(Loc.Current);
        _settings.ProxyKind = SelectedProxyKind.ToString();
        _settings.DnsServers = DnsServers;
        _settings.AllowLanTraffic = AllowLanTraffic;
        _settings.BlockDnsOutsideTunnel = BlockDnsOutsideTunnel;
        _settings.BlockIpv6 = BlockIpv6;
        _settings.Save();
    }

    private void WarnIfRuntimeMissing()
    {
        try
        {
            var assets = RuntimeAssets.Locate();
            AppendLog(Loc.T("LogRuntimeFound", assets.Tun2SocksPath));
        }
        catch (RuntimeAssetsMissingException ex)
        {
            // The message lists the missing items and the runtime folder under the base directory.
            // Being a validation message, it is replaced by the next ValidateProxy call, so it
            // does not block connecting.
            var detail = LocalizedText.Of("ErrRuntimeMissing", string.Join(", ", ex.Missing), Path.Combine(RuntimeAssets.BaseDirectory, "runtime"));
            AppendLog(Loc.T("LogRuntimeWarning", detail.Text));
            SetValidationMessage(detail);
        }
        catch (Exception ex)
        {
            AppendLog(Loc.T("LogRuntimeCheckFailed", ex.Message));
        }
    }

    private void OnLogAppended(string line) => AppendLog(line);

    /// <summary>
    /// Controller status may arrive on any thread, so all bound updates run through Dispatch.
    /// </summary>
    private void OnStatusChanged(TunnelStatus status)
    {
        Dispatch(() =>
        {
            // The kill switch flag is updated first, and RequiresExitCleanup is raised only when
            // it changes. The State setter also raises RequiresExitCleanup when the state changes.
            if (_killSwitchActive != status.KillSwitchActive)
            {
                _killSwitchActive = status.KillSwitchActive;
                OnPropertyChanged(nameof(RequiresExitCleanup));
            }
            State = status.State;
            _statusMessage = status.Message;
            OnPropertyChanged(nameof(StatusDetail));
            // Latency changes only when the status carries a measurement, so the last value stays
            // shown otherwise. For example, 42.6 ms is shown as "43 ms".
            if (status.LastLatency is { } rtt)
            {
                Latency = $"{rtt.TotalMilliseconds:0} ms";
            }
        });
    }

    private void AppendLog(string line)
    {
        Dispatch(() =>
        {
            if (Log.Count >= MaxLogLines)
            {
                Log.Clear();
            }
            Log.Add(line);
        });
    }

    /// <summary>
    /// This runs the action inline when there is no application dispatcher or the caller is already
    /// on its thread. Otherwise it is queued with BeginInvoke and not awaited, so callers off the
    /// UI thread return before it runs.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        try
        {
            dispatcher.BeginInvoke(action);
        }
        catch (TaskCanceledException)
        {
            // Ignore — shutdown in progress.
        }
    }

    /// <summary>
    /// Static handlers are removed first so neither Loc nor SystemEvents keeps this instance alive,
    /// and the controller's events are detached before it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Loc.LanguageChanged -= _onLanguageChanged;
        SystemEvents.TimeChanged -= OnSystemTimeChanged;
        _controller.LogAppended -= OnLogAppended;
        _controller.StatusChanged -= OnStatusChanged;
        await _controller.DisposeAsync().ConfigureAwait(false);
    }
}
