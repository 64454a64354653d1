namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.IO;

    /// <summary>
    /// Starts the monitor: joins the settings, the coordinator and its thread, prints every message
    /// of a monitored layer, and takes the commands start, stop and exit from standard input.
    /// </summary>
    internal class Program
    {
        /// <param name="args">The settings file; a file beside the program when none is given.</param>
        private static void Main(string[] args)
        {
            string settingsFile = (args.Length > 0) ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IOMonitorSettings.xml");
            IOMonitorSettings settings = new IOMonitorSettings(settingsFile);
            ESMonitoringCoordinator coordinator = new ESMonitoringCoordinator(settings);

            coordinator.AddMessageSourcesToSettings();
            coordinator.MessageReceived += new MessageReceivedEventHandler(PrintMessage);
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(IOMonitorExceptionHandler.UnhandledException);
            coordinator.StartESMonitoringCoordinatorThread();

            string command;
            while ((command = Console.ReadLine()) != null && command.Trim() != "exit")
            {
                switch (command.Trim())
                {
                    case "start":
                        coordinator.StartMonitoring();
                        break;

                    case "stop":
                        coordinator.StopMonitoring();
                        break;

                    default:
                        Console.WriteLine("Commands: start, stop, exit");
                        break;
                }
            }
            coordinator.AppExiting();
            coordinator.AppCloseReady.WaitOne();
            settings.Save();
        }

        private static void PrintMessage(object source, MessageReceivedEventArgs args)
        {
            Console.WriteLine("{0}\t{1}\t{2}", args.messageSource, args.messageType, args.message);
        }
    }
}
