/*
 * Configures NLog when the application object is built, then writes one log line as the WPF app
 * starts and another as it exits.
 */
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace PririVik
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set from a static method in a field initializer, so logging is configured before
        /// OnStartup can use it.
        /// </summary>
        private readonly NLog.Logger logger = InitLogging();

        /// <summary>
        /// configure the logging to capture logging and exceptions
        /// </summary>
        static NLog.Logger InitLogging()
        {
            // Any failure while configuring is caught and ignored, so a logger is still returned
            // and the app still starts.
            try
            {
                GlobalDiagnosticsContext.Set("DebugLogLevel", "Info");

                // The config file is looked up beside the executing assembly, not in the current
                // working directory.
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                LogManager.ThrowConfigExceptions = false; // don't throw logger exception from the nlog.config file
                LogManager.Configuration = new XmlLoggingConfiguration(appPath + @"\NLog-damapp.config");
            }
            catch(Exception)
            {
            }

            return LogManager.GetLogger("dam-app");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            logger.Info("Pririvik app starts here");
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            logger.Info("Pririvik app exit here");
        }
    }
}
