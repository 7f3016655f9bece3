/*
 * Starts the WPF app: it lets Velopack handle its startup hooks, then sends Serilog output both to
 * a daily log file and to the LogMessage event, and builds the main window around one shared
 * PassthruService. The LED and VIN services are handed that same instance, so they talk over the
 * one car connection it opens. On exit the logger is flushed.
 */
using System;
using System.IO;
using System.Windows;
using SaabLedFixer.Services;
using SaabLedFixer.ViewModels;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Velopack;

namespace SaabLedFixer
{
    public partial class App : Application
    {
        /// <summary>
        /// Shows only the time of day and a three-letter upper-case level, and both sinks use it,
        /// so an event line and a file line look the same.
        /// </summary>
        private const string LogTemplate = "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Per-user local application data folder.
        /// </summary>
        public static string LogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SaabLedFixer", "logs");

        /// <summary>Raised for every log event with its rendered line, ending in a newline.</summary>
        public static event Action<string>? LogMessage;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before anything else so Velopack's hooks are handled before a log file or
            // window is opened.
            VelopackApp.Build().Run();
            base.OnStartup(e);

            // The rolling file sink inserts the date into "log-.txt", giving one file per day.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(LogDirectory, "log-.txt"), rollingInterval: RollingInterval.Day, outputTemplate: LogTemplate)
                .WriteTo.Sink(new LogMessageSink(new MessageTemplateTextFormatter(LogTemplate)))
                .CreateLogger();

            var passthruService = new PassthruService();
            var viewModel = new MainViewModel(passthruService, new LedService(passthruService),
                new VinService(passthruService), new ApiService());
            new MainWindow { DataContext = viewModel }.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>
        /// Formats each event with the file's template, so LogMessage subscribers get the same
        /// line, on whatever thread logged the event.
        /// </summary>
        private class LogMessageSink(ITextFormatter formatter) : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                using var writer = new StringWriter();
                formatter.Format(logEvent, writer);
                LogMessage?.Invoke(writer.ToString());
            }
        }
    }
}
