/*
 * Drives the main window of a lighting-configuration tool that talks to a car through a J2534
 * pass-through adapter. The user picks a discovered adapter API and connects; the view model then
 * reads the VIN, checks its license through the API service, and loads the UEC and REC settings
 * into bound slider and checkbox properties. Writing follows the same path in reverse, after the
 * VIN and license are checked again. IsLoading, IsCarConnected and ReadSuccess together decide
 * which commands are enabled. A two-second UI timer polls battery voltage while connected, and app
 * log messages are collected into LogText on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SaabLedFixer.Models;
using SaabLedFixer.Services;
using SAE.J2534;
using Velopack;

namespace SaabLedFixer.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly PassthruService _passthruService;
        private readonly LedService _ledService;
        private readonly VinService _vinService;
        private readonly ApiService _apiService;
        /// <summary>
        /// VIN of the car whose configuration was last read successfully, or null when nothing has
        /// been read. WriteConfiguration compares the current VIN against it so that settings are
        /// not written to a different car.
        /// </summary>
        private string? _configVin;

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its handler can set bound properties
        /// directly. It runs only while IsCarConnected is true.
        /// </summary>
        private readonly DispatcherTimer _batteryTimer = new()
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        /// <summary>
        /// Voltage thresholds used by UpdateBatteryVoltage. Readings below 12.0 count as critical,
        /// readings from 12.0 up to just under 12.4 count as low, and 12.4 or more counts as
        /// normal.
        /// </summary>
        private const double BatteryLowVoltage = 12.4;
        private const double BatteryCriticalVoltage = 12.0;
        /// <summary>
        /// When true, Connect reads the configuration right after connecting. It does so without
        /// letting that read toggle IsLoading on its own.
        /// </summary>
        private bool AutoReadOnConnect = true;

        public ObservableCollection<APIInfo> FoundApis { get; } = [];

        /// <summary>
        /// Computed once when the view model is constructed. If the update manager reports no
        /// current version, the title gets the "(dev)" suffix instead of a version number.
        /// </summary>
        public string WindowTitle { get; } = GetWindowTitle();
        private static string GetWindowTitle()
        {
            var version = new UpdateManager("https://downloads.updates.example/LED/").CurrentVersion;
            return version != null ? $"Saab Led Fixer v{version}" : "Saab Led Fixer (dev)";
        }

        #region Observable Properties
        [ObservableProperty]
        public partial APIInfo? SelectedApi { get; set; }

        [ObservableProperty]
        public partial string VinText { get; set; } = "VIN: N/A";

        [ObservableProperty]
        public partial string BatteryText { get; set; } = "Battery: N/A";

        [ObservableProperty]
        public partial BatteryLevel BatteryLevel { get; set; } = BatteryLevel.Unknown;

        /// <summary>
        /// The generated setter raises change notification and re-queries the listed commands'
        /// CanExecute, so buttons enable or disable as soon as this value changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
        [NotifyCanExecuteChangedFor(nameof(ReadConfigurationCommand))]
        [NotifyCanExecuteChangedFor(nameof(WriteConfigurationCommand))]
        public partial bool IsCarConnected { get; set; }

        /// <summary>
        /// True while a connect, disconnect, read or write is in progress. It disables all four
        /// listed commands and also makes battery polling skip its reads.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
        [NotifyCanExecuteChangedFor(nameof(ReadConfigurationCommand))]
        [NotifyCanExecuteChangedFor(nameof(WriteConfigurationCommand))]
        [NotifyCanExecuteChangedFor(nameof(SetControlsToFactoryCommand))]
        public partial bool IsLoading { get; set; }

        /// <summary>
        /// Set only from a configuration read and cleared on disconnect or when a different car is
        /// detected. Writing and factory reset both stay disabled until it is true.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(WriteConfigurationCommand))]
        [NotifyCanExecuteChangedFor(nameof(SetControlsToFactoryCommand))]
        public partial bool ReadSuccess { get; set; }

        [ObservableProperty]
        public partial double UecPwmSliderValue { get; set; }

        [ObservableProperty]
        public partial double RecPwmSliderValue { get; set; }

        [ObservableProperty]
        public partial bool UecParkingLights { get; set; }

        [ObservableProperty]
        public partial bool UecFogLights { get; set; }

        [ObservableProperty]
        public partial bool UecLowBeams { get; set; }

        [ObservableProperty]
        public partial bool UecHighBeams { get; set; }

        [ObservableProperty]
        public partial bool UecTurnSignals { get; set; }

        [ObservableProperty]
        public partial bool RecTailLights { get; set; }

        [ObservableProperty]
        public partial bool RecRearFogLights { get; set; }

        [ObservableProperty]
        public partial bool RecStopLights { get; set; }

        [ObservableProperty]
        public partial bool RecReverseLight { get; set; }

        [ObservableProperty]
        public partial bool RecLicensePlate { get; set; }

        [ObservableProperty]
        public partial bool RecTurnSignals { get; set; }

        [ObservableProperty]
        public partial string UecPwmValueLabel { get; set; } = "Check Frequency: N/A";

        [ObservableProperty]
        public partial string RecPwmValueLabel { get; set; } = "Check Frequency: N/A";

        [ObservableProperty]
        public partial string ConnectButtonLabel { get; set; } = "Connect";

        [ObservableProperty]
        public partial string LogText { get; set; } = "";

        /// <summary>
        /// Holds the whole log. LogText is rebuilt from it on every message, and no separator is
        /// added between messages here.
        /// </summary>
        private readonly StringBuilder _logBuilder = new();

        private void AddLog(string message)
        {
            _logBuilder.Append(message);
            LogText = _logBuilder.ToString();
        }
        #endregion

        public MainViewModel(PassthruService passthruService, LedService ledService, VinService vinService, ApiService apiService)
        {
            _passthruService = passthruService;
            _ledService = ledService;
            _vinService = vinService;
            _apiService = apiService;
            // Discovers adapters and wires up the connection and timer handlers before the log
            // subscription below.
            Initialize();

            App.LogMessage += msg =>
            {
                // Log messages can arrive on any thread, so they are queued onto the UI dispatcher
                // without blocking the sender. If no Application exists, the message is dropped.
                Application.Current?.Dispatcher.BeginInvoke(() => AddLog(msg));
            };

            Serilog.Log.Information("{Title} started", WindowTitle);
        }

        private void Initialize()
        {
            foreach (var api in J2534APIFactory.DiscoverAPIs())
                FoundApis.Add(api);

            // The first discovered API is preselected. If none are found, SelectedApi stays null.
            if (FoundApis.Count > 0)
                SelectedApi = FoundApis[0];

            _passthruService.OnCarConnectionChanged += (_, value) =>
            {
                // The service can raise this event off the UI thread. Invoke marshals the change
                // so the bound property and the CanExecute notifications run on the dispatcher.
                Application.Current.Dispatcher.Invoke(() => IsCarConnected = value);
            };

            _batteryTimer.Tick += (_, _) => UpdateBatteryVoltage();
        }

        /// <summary>
        /// Generated hook that runs after IsCarConnected changes, including when the service
        /// reports a dropped connection. Losing the connection stops polling and clears the battery
        /// display.
        /// </summary>
        partial void OnIsCarConnectedChanged(bool value)
        {
            ConnectButtonLabel = value ? "Disconnect" : "Connect";
            if (value)
            {
                _batteryTimer.Start();
            }
            else
            {
                _batteryTimer.Stop();
                ResetBattery();
            }
        }

        [RelayCommand(CanExecute = nameof(CanToggleConnection))]
        private async Task ToggleConnection()
        {
            if (IsCarConnected)
                await Disconnect();
            else
                await Connect();
        }

        private async Task Connect()
        {

            IsLoading = true;

            // On failure only IsLoading is restored. The connection state is left to the service's
            // connection event.
            if (!await _passthruService.ConnectToCar(SelectedApi!))
            {
                Serilog.Log.Error("Failed to connect to car");
                IsLoading = false;
                return;
            }
            if (AutoReadOnConnect)
            {
                // Passing false lets Connect keep IsLoading set across both the connection and the
                // read.
                await ReadConfiguration(false);
            }

            IsLoading = false;
            // Runs after IsLoading is cleared because UpdateBatteryVoltage returns early while
            // loading. It shows a reading at once instead of waiting for the first timer tick.
            UpdateBatteryVoltage();
        }

        private async Task Disconnect()
        {
            IsLoading = true;
            await DisconnectAndReset();
            IsLoading = false;
        }

        /// <summary>
        /// Does not touch IsLoading, so callers manage it. Task.Run keeps the blocking adapter
        /// disconnect off the UI thread. Every piece of per-car state is cleared so that nothing
        /// from the previous car can be written later.
        /// </summary>
        private async Task DisconnectAndReset()
        {
            await Task.Run(_passthruService.Disconnect);
            _vinService.ClearVin();
            _configVin = null;
            VinText = "VIN: N/A";
            ResetBattery();
            ReadSuccess = false;
            ResetControls();
        }

        private void UpdateBatteryVoltage()
        {
            // The voltage is not queried while another adapter operation holds IsLoading, or when
            // there is no connection.
            if (!IsCarConnected || IsLoading) return;

            var voltage = _passthruService.ReadBatteryVoltage();

            if (voltage == null)
            {
                ResetBattery();
                return;
            }

            BatteryText = $"Battery: {voltage:F2} V";
            // Example: 12.2 V is not below 12.0 but is below 12.4, so it is Low. 11.9 V is
            // Critical, and exactly 12.4 V is Normal.
            BatteryLevel = voltage switch
            {
                < BatteryCriticalVoltage => BatteryLevel.Critical,
                < BatteryLowVoltage => BatteryLevel.Low,
                _ => BatteryLevel.Normal
            };
        }

        private void ResetBattery()
        {
            BatteryText = "Battery: N/A";
            BatteryLevel = BatteryLevel.Unknown;
        }

        /// <summary>
        /// Clears the UI controls only. Nothing is sent to the car.
        /// </summary>
        private void ResetControls()
        {
            UecPwmSliderValue = 0;
            RecPwmSliderValue = 0;
            UecPwmValueLabel = "Check Frequency: N/A";
            RecPwmValueLabel = "Check Frequency: N/A";
            UecParkingLights = false;
            UecFogLights = false;
            UecLowBeams = false;
            UecHighBeams = false;
            UecTurnSignals = false;
            RecTailLights = false;
            RecRearFogLights = false;
            RecStopLights = false;
            RecReverseLight = false;
            RecLicensePlate = false;
            RecTurnSignals = false;
        }

        /// <summary>
        /// Only IsLoading matters here, so the same button serves both connecting and
        /// disconnecting.
        /// </summary>
        private bool CanToggleConnection() => !IsLoading;

        [RelayCommand]
        private void OpenLogFolder()
        {
            try
            {
                // Creating the folder first means the shell has an existing path to open.
                // UseShellExecute lets the system open the folder in its default file browser.
                // Failures are logged rather than thrown.
                Directory.CreateDirectory(App.LogDirectory);
                Process.Start(new ProcessStartInfo(App.LogDirectory) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to open log folder");
            }
        }

        /// <summary>
        /// The label shows the slider value as two hex digits, e.g. 139 shows as 8B; it rounds
        /// fractions as the write does, so 138.6 shows 8B.
        /// </summary>
        partial void OnUecPwmSliderValueChanged(double value) =>
            UecPwmValueLabel = $"Check Frequency: {Convert.ToByte(value):X2}";

        /// <summary>
        /// Same formatting as the UEC label. For example, a value of 255 shows FF.
        /// </summary>
        partial void OnRecPwmSliderValueChanged(double value) =>
            RecPwmValueLabel = $"Check Frequency: {Convert.ToByte(value):X2}";

        [RelayCommand(CanExecute = nameof(CanReadConfiguration))]
        private async Task ReadConfiguration(bool setLoadingState = true)
        {
            Serilog.Log.Information("Trying to read car config...");
            if (setLoadingState)
                IsLoading = true;
            var vinSuccess = await _vinService.ReadVin();
            // The VIN text is updated before the success check, so a failed read shows whatever
            // the service now holds, or N/A.
            VinText = "VIN: " + (_vinService.GetVin() ?? "N/A");

            if (!vinSuccess)
            {
                Serilog.Log.Error("Could not read VIN — disconnecting");
                // An unreadable VIN disconnects completely instead of leaving a connection open
                // with unknown identity.
                await DisconnectAndReset();
                if (setLoadingState)
                    IsLoading = false;
                return;
            }

            // The license is checked after the VIN read and before any LED data is read. An
            // unlicensed VIN is disconnected the same way as an unreadable one.
            if (!await _apiService.IsVinLicensedAsync(_vinService.GetVin()))
            {
                Serilog.Log.Error("Could not confirm a valid license for this VIN — disconnecting");
                await DisconnectAndReset();
                if (setLoadingState)
                    IsLoading = false;
                return;
            }

            ReadSuccess = await _ledService.ReadCarConfiguration();
            if (ReadSuccess)
            {
                // The VIN is recorded only after a successful read. This is the identity later
                // writes are checked against.
                _configVin = _vinService.GetVin();
                var uecConfig = await _ledService.GetUecConfig();
                var recConfig = await _ledService.GetRecConfig();

                if (uecConfig == null || recConfig == null)
                {
                    // In this case ReadSuccess stays true, while the controls keep their previous
                    // values.
                    Serilog.Log.Error("Config was null despite ReadSuccess being true — this shouldn't happen.");
                }
                else
                {
                    UecPwmSliderValue = uecConfig.PwmValue;
                    RecPwmSliderValue = recConfig.PwmValue;
                    UecParkingLights = uecConfig.ParkingLights;
                    UecFogLights = uecConfig.FogLights;
                    UecLowBeams = uecConfig.LowBeams;
                    UecHighBeams = uecConfig.HighBeams;
                    UecTurnSignals = uecConfig.TurnSignals;
                    RecTailLights = recConfig.TailLights;
                    RecRearFogLights = recConfig.RearFogLights;
                    RecStopLights = recConfig.StopLights;
                    RecReverseLight = recConfig.ReverseLight;
                    RecLicensePlate = recConfig.LicensePlate;
                    RecTurnSignals = recConfig.RearTurnSignals;

                }
            }

            if (setLoadingState)
                IsLoading = false;
        }

        private bool CanReadConfiguration() => IsCarConnected && !IsLoading;

        [RelayCommand(CanExecute = nameof(CanWriteConfiguration))]
        private async Task WriteConfiguration()
        {

            IsLoading = true;
            // The VIN is read again right before writing so that a car swapped since the last read
            // is caught. A failed VIN read here does not disconnect, unlike in ReadConfiguration.
            var vinSuccess = await _vinService.ReadVin();
            VinText = "VIN: " + (_vinService.GetVin() ?? "N/A");

            if (!vinSuccess)
            {
                Serilog.Log.Error("Failed to retrieve VIN from car. Please try again.");
                IsLoading = false;
                return;
            }

            if (_vinService.GetVin() != _configVin)
            {
                Serilog.Log.Error("Different car detected since last read. Read the configuration again before writing.");
                // Clearing ReadSuccess disables writing until a fresh read records the new car's
                // VIN and settings.
                ReadSuccess = false;
                ResetControls();
                IsLoading = false;
                return;
            }


            if (!await _apiService.IsVinLicensedAsync(_vinService.GetVin()))
            {
                Serilog.Log.Error("Could not confirm a valid license for this VIN. Stopping.");
                IsLoading = false;
                return;
            }


            // Clamping keeps the value within 0–255 so the byte conversion cannot overflow, and
            // fractions round as in the label. For example, 300 becomes FF and 138.6 becomes 8B.
            var uecPwmValue = Convert.ToByte(Math.Clamp(UecPwmSliderValue, byte.MinValue, byte.MaxValue));
            var uecConfig = new UecConfig
            {
                PwmValue = uecPwmValue,
                ParkingLights = UecParkingLights,
                FogLights = UecFogLights,
                LowBeams = UecLowBeams,
                HighBeams = UecHighBeams,
                TurnSignals = UecTurnSignals,
            };
            var recPwmValue = Convert.ToByte(Math.Clamp(RecPwmSliderValue, byte.MinValue, byte.MaxValue));
            var recConfig = new RecConfig
            {
                PwmValue = recPwmValue,
                TailLights = RecTailLights,
                RearFogLights = RecRearFogLights,
                StopLights = RecStopLights,
                ReverseLight = RecReverseLight,
                LicensePlate = RecLicensePlate,
                RearTurnSignals = RecTurnSignals,
            };

            // Both modules are sent in a single call. A false result can leave the car partly
            // written.
            var result = await _ledService.WriteCarConfiguration(uecConfig, recConfig);
            if (result)
            {
                Serilog.Log.Information("Configuration written. Please test the lights in the car to confirm the changes.");
            }
            else
            {
                Serilog.Log.Error("Writing failed. The car may be partly updated — press Read Config to see its current settings, then try again.");
            }
            IsLoading = false;
        }

        /// <summary>
        /// Writing requires a live connection, a successful read and no operation in progress.
        /// </summary>
        private bool CanWriteConfiguration() => IsCarConnected && ReadSuccess && !IsLoading;

        [RelayCommand(CanExecute = nameof(CanSetControlsToFactory))]
        private void SetControlsToFactory()
        {
            // Only the bound controls change, and the labels update through the slider change
            // hooks. Nothing reaches the car until WriteConfiguration runs.
            UecPwmSliderValue = 139; // corresponds to 0x8B which is the factory setting for both UEC and REC
            RecPwmSliderValue = 139; // corresponds to 0x8B which is the factory setting for both UEC and REC
            UecParkingLights = true;
            UecFogLights = true;
            UecLowBeams = true;
            UecHighBeams = true;
            UecTurnSignals = true;
            RecTailLights = true;
            RecRearFogLights = true;
            RecStopLights = true;
            RecReverseLight = true;
            RecLicensePlate = true;
            RecTurnSignals = true;
        }

        /// <summary>
        /// Unlike reading and writing, this does not check IsCarConnected. It needs only a
        /// successful read and no operation in progress.
        /// </summary>
        private bool CanSetControlsToFactory() => ReadSuccess && !IsLoading;
    }
}
