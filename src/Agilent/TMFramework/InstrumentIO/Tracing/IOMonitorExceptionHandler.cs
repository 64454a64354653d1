namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.Threading;

    /// <summary>
    /// Tells the monitoring coordinator that the program met an unhandled exception, so that it
    /// ends monitoring.
    /// </summary>
    internal static class IOMonitorExceptionHandler
    {
        private static ManualResetEvent m_errorOccurred = new ManualResetEvent(false);

        public static ManualResetEvent ErrorOccurred
        {
            get { return m_errorOccurred; }
        }

        /// <summary>
        /// Registered for AppDomain.UnhandledException.
        /// </summary>
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            m_errorOccurred.Set();
        }
    }
}
