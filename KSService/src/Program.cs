/*
 * Runs the service in the foreground. It configures log4net and the event and level loggers, loads
 * keys and settings, and starts the host. It then calls the host's Poll at a fixed interval until
 * Ctrl-C or SIGTERM sets a shared stop event, stops the host and logging, and exits. A failed
 * settings load or start-up returns exit code 1.
 */
using System;
using System.Configuration;
using System.Threading;
using KSLogger;
using Mono.Unix;
using Mono.Unix.Native;

namespace KSService
{
    /// <summary>
    /// The service as a console program: logging set-up, the host's start, its poll loop until
    /// Ctrl-C or SIGTERM, then the modules' stop.
    /// </summary>
    public static class Program
    {
        private const string _className = "Program";

        public static int Main(string[] args)
        {
            const string methodName = "Main";
            // log4net is configured before any logger is obtained.
            log4net.Config.XmlConfigurator.Configure();
            bool eventLog = KSEventLogger.init();
            KSLogLevelWatcher.getInstance();
            KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger(LoggerConstants.KSSERVICE_LOGGER);
            logger.Info(_className, methodName, "Starting (event log " + (eventLog ? "ready" : "not available") + ")");

            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination keeps the process alive, so the loop below
                // can stop the modules in order.
                e.Cancel = true;
                stopRequested.Set();
            };
            // UnixSignal.WaitOne blocks, so SIGTERM is awaited on a background thread that does
            // not keep the process alive.
            var sigterm = new Thread(() =>
            {
                using (var signal = new UnixSignal(Signum.SIGTERM))
                {
                    signal.WaitOne();
                    stopRequested.Set();
                }
            });
            sigterm.IsBackground = true;
            sigterm.Start();

            try
            {
                // The settings load before the host is built, because the keys are read only once.
                ServiceHost.LoadSettings(logger);
            }
            catch (Exception ex)
            {
                logger.Error(_className, methodName, "The encryption keys and settings cannot be read: the service does not run", ex);
                KSLogLevelWatcher.getInstance().stop();
                return 1;
            }

            var host = new ServiceHost(logger, KSLoggerFactory.getInstance().getKSLogger(LoggerConstants.KSSched_LOGGER));
            if (!host.Start())
            {
                logger.Error(_className, methodName, "The service does not run");
                KSLogLevelWatcher.getInstance().stop();
                return 1;
            }

            int seconds;
            // A missing or non-numeric value, or one below 1, gives a 5 second interval.
            if (!int.TryParse(ConfigurationManager.AppSettings["ServicePollSeconds"], out seconds) || seconds < 1)
            {
                seconds = 5;
            }
            // WaitOne returns true as soon as a stop is requested, ending the wait early; on
            // timeout it returns false and another poll runs.
            while (!stopRequested.WaitOne(TimeSpan.FromSeconds(seconds)))
            {
                try
                {
                    host.Poll();
                }
                catch (Exception ex)
                {
                    // A failed poll is logged, and the loop keeps polling.
                    logger.Error(_className, methodName, "Poll failed", ex);
                }
            }

            logger.Info(_className, methodName, "Stop requested");
            host.Stop();
            KSLogLevelWatcher.getInstance().stop();
            log4net.LogManager.Shutdown();
            // Ends threads a module may have left behind (its own timers or tasks).
            Environment.Exit(0);
            return 0;
        }
    }
}
