using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// The Telemetry tab: dashboard readouts fed by the local agent's
/// telemetry WebSocket. Holds no racing logic — it subscribes, decodes frames, and exposes
/// bound properties for the view.
/// </summary>
public partial class TelemetryViewModel : ObservableObject
{
    /// <summary>
    /// The currently owned socket. DisconnectAsync takes it with Interlocked.Exchange, and an
    /// attempt releases it with CompareExchange, so neither path clears a newer one.
    /// </summary>
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private bool _isConnected = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplaySpeed))]
    [NotifyPropertyChangedFor(nameof(SpeedText))]
    private float _speed = 0f;

    [ObservableProperty]
    private string _gear = "N";

    [ObservableProperty]
    private float _rpm = 0f;

    [ObservableProperty]
    private float _fuel = 0f;

    // LMU live slice, latched per run while the agent reports it. The Show* flags drive
    // row visibility; the *Text mirrors show up to 3 fraction digits.
    private bool _virtualEnergySeen;
    private bool _stateOfChargeSeen;
    private bool _batteryFractionSeen;
    /// <summary>
    /// The simulator whose LMU rows are latched. A differing frame simulator resets the latch.
    /// </summary>
    private SimulatorId _latchedSimulator;

    public bool ShowVirtualEnergy => _virtualEnergySeen;
    public bool ShowStateOfCharge => _stateOfChargeSeen;
    public bool ShowBatteryFraction => _batteryFractionSeen;

    public string SeasonPack2026Label => Loc.T("hub.seasonPack2026");

    [ObservableProperty]
    private string _virtualEnergyText = "—";

    [ObservableProperty]
    private string _stateOfChargeText = "—";

    [ObservableProperty]
    private string _batteryFractionText = "—";

    [ObservableProperty]
    private float _maxFuel = 0f;

    [ObservableProperty]
    private float _throttle = 0f;

    [ObservableProperty]
    private float _brake = 0f;

    [ObservableProperty]
    private float _clutch = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SteeringText))]
    private float _steeringAngle = 0f;

    [ObservableProperty]
    private int _completedLaps = 0;

    /// <summary>
    /// Example: Position 3 of 20 cars shows "3/20". A car count of 0 shows a dash.
    /// </summary>
    public string GridLabel => NumberOfCars > 0 ? $"{Position}/{NumberOfCars}" : "—";

    [ObservableProperty]
    private bool _isInPit = false;

    [ObservableProperty]
    private bool _isSeasonPack2026 = false;

    [ObservableProperty]
    private int _position = 0;

    [ObservableProperty]
    private int _numberOfCars = 0;

    [ObservableProperty]
    private int _rivalCount = 0;

    // The most recently shown frame.
    public TelemetryFrame? LastFrame { get; private set; }

    /// <summary>
    /// Speed is always held in km/h, and only this display value converts it to the chosen unit.
    /// </summary>
    public float DisplaySpeed => UnitDisplay.Instance.FromKmh(Speed);
    public string SpeedUnit => UnitDisplay.Instance.SpeedUnit;

    private string _simDisplayName = string.Empty;

    // Last status decision. StatusMessage is a VIEW-LAYER projection of this key plus
    // language-owned display names — see RefreshStatusMessage.
    private string _statusKey = "telemetry.disconnectedHint";

    /// <summary>
    /// The status line. It is DERIVED from the <c>_statusKey</c>/<c>_simDisplayName</c>
    /// decision rather than stored as a localized string, so switching language while
    /// connected re-translates it at once.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = Loc.T("telemetry.disconnectedHint");

    [ObservableProperty]
    private string _trackName = "-";

    [ObservableProperty]
    private string _carModel = "-";

    private LapChannelMask? _pistaLiveChannels;

    [ObservableProperty]
    private string _currentLapTime = "0:00.000";

    [ObservableProperty]
    private string _lastLapTime = "--:--.---";

    [ObservableProperty]
    private string _bestLapTime = "--:--.---";

    private readonly LocalTelemetryService _localTelemetryService = new LocalTelemetryService();

    [ObservableProperty]
    private Guid _currentSessionId = Guid.Empty;

    [ObservableProperty]
    private int _selectedLapNumber = 1;

    [ObservableProperty]
    private List<TelemetryFrameSlim> _loadedLapFrames = new List<TelemetryFrameSlim>();

    [ObservableProperty]
    private List<float[]> _trackOutlinePoints = new List<float[]>();

    private readonly PistaSessionControl _pistaControl = new PistaSessionControl();
    private System.Windows.Threading.DispatcherTimer? _pistaControlTimer;
    private Guid _pistaContext = Guid.Empty;

    [ObservableProperty]
    private bool _showPistaManualSession;

    [ObservableProperty]
    private string _pistaManualSessionStatus = string.Empty;

    [ObservableProperty]
    private string _pistaManualSessionHint = string.Empty;

    /// <summary>
    /// Re-derives the display string from the last status decision when the UI language
    /// changes, so the line is current the instant you switch language. Subscribed here —
    /// this view model lives as long as the Telemetry tab (which is long-lived), so the
    /// handler never outlives its target.
    /// </summary>
    public TelemetryViewModel()
    {
        // Handlers that re-derive the language- and unit-dependent text without waiting for a new
        // frame.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            RefreshStatusMessage();
            RefreshPistaControl();
            OnPropertyChanged(nameof(SpeedUnit));
            OnPropertyChanged(nameof(SpeedText));
            OnPropertyChanged(nameof(SteeringText));
        };

        // Units changed (kph <-> mph) — redraw the displayed speed at once, no new wire frame.
        UnitDisplay.Instance.UnitsChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DisplaySpeed));
            OnPropertyChanged(nameof(SpeedText));
            OnPropertyChanged(nameof(SpeedUnit));
        };
    }

    /// <summary>Records a new status decision and re-derives the bound string.</summary>
    private void SetStatus(string key, string? simDisplayName = null)
    {
        _statusKey = key;
        // A null name keeps the previous simulator name for the reading status.
        if (simDisplayName is not null)
        {
            _simDisplayName = simDisplayName;
        }

        RefreshStatusMessage();
    }

    /// <summary>
    /// Formats the current status decision in the CURRENT language. Single place the
    /// view-layer translation happens — both the frame path and the language-change handler
    /// route through here, so the line can never disagree with the active language.
    /// </summary>
    private void RefreshStatusMessage()
    {
        // Only the reading status takes the simulator name as a format argument.
        StatusMessage = _statusKey == "telemetry.reading"
            ? Loc.T(_statusKey, _simDisplayName)
            : Loc.T(_statusKey);
    }

    public async Task LoadLapDataAsync(Guid sessionId, int lapNumber)
    {
        CurrentSessionId = sessionId;
        SelectedLapNumber = lapNumber;

        // Load downsampled frames for the selected lap
        LoadedLapFrames = await _localTelemetryService.GetLapFramesAsync(sessionId, lapNumber);

        // Load the full-resolution track outline geometry for the session
        TrackOutlinePoints = await _localTelemetryService.GetTrackOutlineAsync(sessionId);
    }

    public void StartListening()
    {
        StartPistaControl();
        var cts = new CancellationTokenSource();
        var token = cts.Token;

        // Swapping in the new source cancels any previous listener, so only one loop keeps
        // running. The new loop holds its own token, captured before the swap.
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        _ = Task.Run(() => ConnectAndListenAsync(token));
    }

    public void StopListening()
    {
        StopPistaControl();
        // Cancel first so the loop stops retrying, then close the socket.
        Interlocked.Exchange(ref _cts, null)?.Cancel();
        _ = DisconnectAsync();
    }

    private async Task DisconnectAsync()
    {
        ClearPistaLiveReadouts();
        // Exchange takes ownership, so the attempt's CompareExchange will not clear anything after
        // this.
        var socket = Interlocked.Exchange(ref _webSocket, null);
        IsConnected = false;
        ClearLmuLatch();
        SetStatus("telemetry.disconnected");

        if (socket is not null)
        {
            try
            {
                // Close only from Open or CloseReceived. Close errors are ignored, and the socket
                // is disposed either way.
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
            }
            catch
            {
            }

            socket.Dispose();
        }
    }

    /// <summary>
    /// Closes the currently open attempt's socket, but only if nothing else (e.g. a concurrent
    /// <see cref="DisconnectAsync"/>) has already taken ownership of it. Safe on any path out of
    /// the loop body, including cancellation.
    /// </summary>
    private async Task DisconnectAttemptAsync(ClientWebSocket? ws, CancellationToken token)
    {
        if (ws is not null)
        {
            try
            {
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
            }
            catch
            {
            }

            ws.Dispose();
            // Clears the shared field only if it still holds this attempt's socket.
            Interlocked.CompareExchange(ref _webSocket, null, ws);
        }

        // On cancellation StopListening's DisconnectAsync owns the UI state, so it is left
        // untouched here.
        if (token.IsCancellationRequested)
        {
            return;
        }

        ClearPistaLiveReadouts();
        IsConnected = false;
        ClearLmuLatch();
        // An agent-offline status set by the catch block stays instead of being replaced by the
        // generic disconnected status.
        if (_statusKey != "telemetry.agentOffline")
        {
            SetStatus("telemetry.disconnected");
        }
    }

    private async Task ConnectAndListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Per-attempt ownership: created and (via try/finally) closed entirely within
            // this iteration, so no socket survives into the next retry.
            ClientWebSocket? ws = null;

            try
            {
                SetStatus("telemetry.connecting");
                var session = await LocalAgentConnector.ConnectAsync("telemetry", token);
                ws = session.Socket;
                // Cancelled during connect: the finally block still closes the returned socket.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                _webSocket = ws;
                IsConnected = true;
                SetStatus("telemetry.waitingSim");

                // One 64 KiB receive buffer. Larger or fragmented messages accumulate in the
                // stream until EndOfMessage.
                var buffer = new byte[65536];
                var message = new MemoryStream();

                while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Write(buffer, 0, result.Count);

                    if (result.EndOfMessage)
                    {
                        // GetBuffer avoids a copy but may be longer than the data, so the stream's
                        // Length bounds the decode. SetLength(0) reuses the stream for the next
                        // message.
                        var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        message.SetLength(0);

                        // Case-insensitive decode.
                        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var frame = JsonSerializer.Deserialize<TelemetryFrame>(json, opts);

                        if (frame is not null)
                        {
                            // Dispatch to the UI thread.
                            Application.Current?.Dispatcher?.Invoke(() => UpdateTelemetry(frame));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown.
                break;
            }
            catch (Exception)
            {
                // Errors raised while stopping leave the status set by the stop path.
                if (!token.IsCancellationRequested)
                {
                    IsConnected = false;
                    ClearLmuLatch();
                    SetStatus("telemetry.agentOffline");
                }
            }
            finally
            {
                await DisconnectAttemptAsync(ws, token);
            }

            try
            {
                // Cancellation during the wait ends the loop at once.
                await Task.Delay(2000, token); // Retry every 2s.
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void UpdateTelemetry(TelemetryFrame frame)
    {
        // The previous mask is kept so the readouts are re-notified only when the PISTA channel
        // set changes.
        var previousPistaChannels = _pistaLiveChannels;
        _pistaLiveChannels = PistaLiveChannels(frame);
        LastFrame = frame;
        // For PISTA frames, missing channels show 0 or a dash instead of the raw value.
        Speed = HasSpeed ? frame.SpeedKmh : 0f;
        Gear = HasGear ? FormatGear(frame.Gear) : "—";
        Rpm = frame.Rpm;
        Fuel = frame.FuelLiters;
        MaxFuel = frame.MaxFuelLiters;
        Throttle = HasThrottle ? frame.Throttle : 0f;
        Brake = HasBrake ? frame.Brake : 0f;
        Clutch = HasClutch ? frame.Clutch : 0f;

        // The local app reports degrees; other simulators send the raw normalized axis
        // (-1..1), scaled by the car's visual wheel range when reported, else 450°.
        var lmuWheelRange = frame.Lmu?.VisualSteeringWheelRange ?? 0f;
        // Ranges of 1 or less count as not reported. Example: axis 0.5 gives 225° with the 450°
        // default, or 450° with a 900° range.
        var displayRange = lmuWheelRange > 1f ? lmuWheelRange : 450f;
        SteeringAngle = frame.SimulatorId == SimulatorId.PISTAMotorsport
            ? HasSteering ? frame.SteeringAngle : 0f
            : frame.SteeringAngle * displayRange;
        if (previousPistaChannels != _pistaLiveChannels)
        {
            NotifyPistaLiveReadouts();
        }

        NoteLmu(frame);

        TrackName = string.IsNullOrWhiteSpace(frame.TrackName) ? "-" : frame.TrackName;
        CarModel = string.IsNullOrWhiteSpace(frame.CarModel) ? "-" : frame.CarModel;
        CompletedLaps = frame.CompletedLaps;

        CurrentLapTime = FormatLapTime(frame.CurrentLapTimeMs);
        LastLapTime = FormatLapTime(frame.LastLapTimeMs);
        BestLapTime = FormatLapTime(frame.BestLapTimeMs);

        IsInPit = frame.IsInPit;
        IsSeasonPack2026 = frame.IsSeasonPack2026;
        Position = frame.Position;
        NumberOfCars = frame.NumberOfCars;
        RivalCount = frame.Rivals?.Count ?? 0;
        OnPropertyChanged(nameof(GridLabel));
        // Every frame re-asserts the reading status with that frame's simulator name.
        SetStatus("telemetry.reading", SimulatorIdMap.ToDisplayName(frame.SimulatorId.ToString()));
    }

    /// <summary>
    /// Latches the LMU energy rows on the first non-zero observation per run. The latch
    /// resets when the reported simulator changes and is cleared when a frame carries no
    /// LMU slice; a later genuine 0 keeps the row visible.
    /// </summary>
    private void NoteLmu(TelemetryFrame frame)
    {
        // Simulator change resets the latch so a previous LMU run's values
        // can never linger into a different simulator's run.
        if (frame.SimulatorId != _latchedSimulator)
        {
            _latchedSimulator = frame.SimulatorId;
            _virtualEnergySeen = false;
            _stateOfChargeSeen = false;
            _batteryFractionSeen = false;
        }

        var lmu = frame.Lmu;
        if (lmu is null)
        {
            if (_virtualEnergySeen || _stateOfChargeSeen || _batteryFractionSeen)
            {
                ClearLmuLatch();
            }

            return;
        }

        // Non-zero latch: a later 0 never hides a row already shown.
        if (lmu.VirtualEnergy != 0) { _virtualEnergySeen = true; }
        if (lmu.StateOfCharge != 0) { _stateOfChargeSeen = true; }
        if (lmu.BatteryChargeFraction != 0) { _batteryFractionSeen = true; }

        // Up to 3 fraction digits.
        if (_virtualEnergySeen) { VirtualEnergyText = lmu.VirtualEnergy.ToString("0.###"); }
        if (_stateOfChargeSeen) { StateOfChargeText = lmu.StateOfCharge.ToString("0.###"); }
        if (_batteryFractionSeen) { BatteryFractionText = lmu.BatteryChargeFraction.ToString("0.###"); }

        OnPropertyChanged(nameof(ShowVirtualEnergy));
        OnPropertyChanged(nameof(ShowStateOfCharge));
        OnPropertyChanged(nameof(ShowBatteryFraction));
    }

    private void ClearLmuLatch()
    {
        // Resetting to the default makes the next frame's simulator count as a change, unless it
        // is the default value itself.
        _latchedSimulator = default;
        _virtualEnergySeen = false;
        _stateOfChargeSeen = false;
        _batteryFractionSeen = false;
        VirtualEnergyText = "—";
        StateOfChargeText = "—";
        BatteryFractionText = "—";
        OnPropertyChanged(nameof(ShowVirtualEnergy));
        OnPropertyChanged(nameof(ShowStateOfCharge));
        OnPropertyChanged(nameof(ShowBatteryFraction));
    }

    private string FormatGear(int gear)
    {
        // -1 is reverse and 0 is neutral. Other values print as numbers.
        if (gear == -1) return "R";
        if (gear == 0) return "N";
        return gear.ToString();
    }

    private string FormatLapTime(int ms)
    {
        // Example: 83456 ms gives "1:23.456". Zero or a negative value shows the placeholder.
        if (ms <= 0) return "--:--.---";

        int mins = ms / 60000;
        int secs = (ms % 60000) / 1000;
        int millis = ms % 1000;

        return $"{mins}:{secs:D2}.{millis:D3}";
    }

    private void StartPistaControl()
    {
        // Created once, on the application dispatcher, ticking every second at background
        // priority. Application.Current must exist when this is first called.
        _pistaControlTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => RefreshPistaControl(),
            System.Windows.Application.Current.Dispatcher);
        _pistaControlTimer.Start();
        RefreshPistaControl();
    }

    private void StopPistaControl()
    {
        _pistaControlTimer?.Stop();
        // Hides the manual-session panel. The last context id stays until the next refresh.
        ShowPistaManualSession = false;
    }

    private void RefreshPistaControl()
    {
        var context = _pistaControl.ReadContext(DateTime.UtcNow);
        ShowPistaManualSession = context is not null;
        if (context is null)
        {
            _pistaContext = Guid.Empty;
            return;
        }
        _pistaContext = context.ContextId;
        // A session counts as recording only when capture is enabled and controlled.
        var controlled = context.CaptureEnabled && context.ControlledCapture;
        PistaManualSessionHint = Loc.T(controlled
            ? context.ModeClassified ? "pista.manual.controlledClassified" : "pista.manual.controlled"
            : "pista.manual.preview");
        PistaManualSessionStatus = Loc.T(controlled ? "pista.manual.recording" : "pista.manual.notRecording");
    }

    public bool HasSpeed => HasLiveChannel(LapChannelMask.Speed);
    public bool HasGear => HasLiveChannel(LapChannelMask.Gear);
    public bool HasThrottle => HasLiveChannel(LapChannelMask.Throttle);
    public bool HasBrake => HasLiveChannel(LapChannelMask.Brake);
    public bool HasClutch => HasLiveChannel(LapChannelMask.Clutch);
    public bool HasSteering => HasLiveChannel(LapChannelMask.Steering);

    public string SpeedText => HasSpeed
        ? DisplaySpeed.ToString("0", CultureInfo.CurrentCulture)
        : "—";

    public string SteeringText => HasSteering
        ? string.Format(CultureInfo.CurrentCulture, "{0:0}°", SteeringAngle)
        : "—";

    /// <summary>
    /// A null mask (non-PISTA frames, or no frame yet) shows every channel. For PISTA the channel's
    /// bit must be set.
    /// </summary>
    private bool HasLiveChannel(LapChannelMask bit)
        => _pistaLiveChannels is not LapChannelMask channels || (channels & bit) == bit;

    private static LapChannelMask? PistaLiveChannels(TelemetryFrame frame)
    {
        if (frame.SimulatorId != SimulatorId.PISTAMotorsport) return null;
        const LapChannelMask displayChannels =
            LapChannelMask.Speed | LapChannelMask.Gear | LapChannelMask.Throttle |
            LapChannelMask.Brake | LapChannelMask.Clutch | LapChannelMask.Steering;
        // Published is limited to the displayed channels. A non-finite value or a gear below -1
        // then drops that channel.
        var channels = frame.Published & displayChannels;
        if (!float.IsFinite(frame.SpeedKmh)) channels &= ~LapChannelMask.Speed;
        if (frame.Gear < -1) channels &= ~LapChannelMask.Gear;
        if (!float.IsFinite(frame.Throttle)) channels &= ~LapChannelMask.Throttle;
        if (!float.IsFinite(frame.Brake)) channels &= ~LapChannelMask.Brake;
        if (!float.IsFinite(frame.Clutch)) channels &= ~LapChannelMask.Clutch;
        if (!float.IsFinite(frame.SteeringAngle)) channels &= ~LapChannelMask.Steering;
        return channels;
    }

    private void ClearPistaLiveReadouts()
    {
        // Acts only after a PISTA mask was set. None hides every readout, while null would show
        // them all.
        if (_pistaLiveChannels is null) return;
        _pistaLiveChannels = LapChannelMask.None;
        Gear = "—";
        NotifyPistaLiveReadouts();
    }

    private void NotifyPistaLiveReadouts()
    {
        OnPropertyChanged(nameof(HasSpeed));
        OnPropertyChanged(nameof(HasGear));
        OnPropertyChanged(nameof(HasThrottle));
        OnPropertyChanged(nameof(HasBrake));
        OnPropertyChanged(nameof(HasClutch));
        OnPropertyChanged(nameof(HasSteering));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(SteeringText));
    }
}
