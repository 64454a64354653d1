namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The built program run as its users run it, under mono with a trace pipe of its own: commands
    /// go to its standard input, events into its FIFO, and its output lines are collected.
    /// </summary>
    internal sealed class MonitorProcess : IDisposable
    {
        public const string ViOpen = "<TraceEvent><Call><Method MethodName=\"Agilent VISA:visa32:viOpen\" Type=\"Entry\"/></Call><Info/></TraceEvent>";

        private Process m_process;
        private string m_pipe;
        private BlockingCollection<string> m_lines = new BlockingCollection<string>();

        public MonitorProcess(string settingsFile)
        {
            this.m_pipe = Path.Combine(Path.GetTempPath(), "agtTracePipe-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraceMonitor.exe") + "\" \"" + settingsFile + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["AGT_TRACE_PIPE"] = this.m_pipe;
            this.m_process = Process.Start(info);
            this.m_process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    this.m_lines.Add(e.Data);
                }
            };
            this.m_process.BeginOutputReadLine();
        }

        public void Command(string command)
        {
            this.m_process.StandardInput.WriteLine(command);
            this.m_process.StandardInput.Flush();
        }

        /// <summary>
        /// Writes one event into the FIFO, as `echo EVENT > "$AGT_TRACE_PIPE"` does.
        /// </summary>
        public void Feed(string esEvent)
        {
            for (int tries = 0; !File.Exists(this.m_pipe) && tries < 100; tries++)
            {
                Thread.Sleep(100);
            }
            byte[] line = Encoding.UTF8.GetBytes(esEvent + "\n");
            using (FileStream pipe = new FileStream(this.m_pipe, FileMode.Open, FileAccess.Write))
            {
                pipe.Write(line, 0, line.Length);
            }
        }

        /// <summary>
        /// Sends start and feeds viOpen until it is printed, so that tracing is on.
        /// </summary>
        public void Start()
        {
            string line;
            this.Command("start");
            for (int tries = 0; tries < 50; tries++)
            {
                this.Feed(ViOpen);
                if (this.m_lines.TryTake(out line, 200) && line.EndsWith("viOpen"))
                {
                    return;
                }
            }
            throw new TimeoutException("monitoring did not start");
        }

        /// <summary>
        /// The next output line that is not viOpen's, or null when none comes within the time.
        /// </summary>
        public string NextLine(int millisecondsTimeout)
        {
            string line;
            while (this.m_lines.TryTake(out line, millisecondsTimeout))
            {
                if (!line.EndsWith("viOpen"))
                {
                    return line;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends exit and waits for the program to end; returns its exit code.
        /// </summary>
        public int Exit()
        {
            this.Command("exit");
            if (!this.m_process.WaitForExit(20000))
            {
                throw new TimeoutException("the program did not end");
            }
            return this.m_process.ExitCode;
        }

        public void Dispose()
        {
            if (!this.m_process.HasExited)
            {
                this.m_process.Kill();
            }
            this.m_process.Dispose();
            File.Delete(this.m_pipe);
        }
    }
}
