// Stands in for the iRacing SDK wrapper and the simulator behind it. The simulator is two files in the
// folder that the environment variable IRACING_STANDIN names: session.yaml, the session info (while it
// exists, the simulator runs), and telemetry.yaml, the telemetry variables by name.
using System;
using System.IO;
using System.Threading;
using YamlDotNet.Core;

namespace iRacingSdkWrapper
{
    public class SdkWrapper
    {
        private SynchronizationContext context;
        private Thread thread;
        private volatile bool running;

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler<SessionInfoUpdatedEventArgs> SessionInfoUpdated;

        public event EventHandler<TelemetryUpdatedEventArgs> TelemetryUpdated;

        public double TelemetryUpdateFrequency { get; set; } = 60;

        public void Start()
        {
            this.context = SynchronizationContext.Current;
            this.running = true;
            this.thread = new Thread(this.Poll) { IsBackground = true };
            this.thread.Start();
        }

        public void Stop()
        {
            this.running = false;
            this.thread?.Join();
        }

        private void Poll()
        {
            var connected = false;
            string sessionText = null;
            while (this.running)
            {
                try
                {
                    var folder = Environment.GetEnvironmentVariable("IRACING_STANDIN");
                    var sessionPath = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "session.yaml");
                    if (sessionPath == null || !File.Exists(sessionPath))
                    {
                        if (connected)
                        {
                            connected = false;
                            sessionText = null;
                            this.Raise(() => this.Disconnected?.Invoke(this, EventArgs.Empty));
                        }
                    }
                    else
                    {
                        if (!connected)
                        {
                            connected = true;
                            this.Raise(() => this.Connected?.Invoke(this, EventArgs.Empty));
                        }

                        var text = File.ReadAllText(sessionPath);
                        if (text != sessionText)
                        {
                            var sessionInfo = new SessionInfoUpdatedEventArgs(new YamlQuery(text));
                            sessionText = text;
                            this.Raise(() => this.SessionInfoUpdated?.Invoke(this, sessionInfo));
                        }

                        var telemetry = new YamlQuery(File.ReadAllText(Path.Combine(folder, "telemetry.yaml")));
                        var telemetryInfo = new TelemetryUpdatedEventArgs(new TelemetryInfo(bool.Parse(telemetry["IsReplayPlaying"].Value)));
                        this.Raise(() => this.TelemetryUpdated?.Invoke(this, telemetryInfo));
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is YamlException || exception is YamlQuery.YamlQueryException || exception is FormatException)
                {
                    // A file being written, or not readable as the simulator's: try again next time.
                }

                Thread.Sleep(TimeSpan.FromSeconds(1 / Math.Max(this.TelemetryUpdateFrequency, 1)));
            }
        }

        private void Raise(Action raise)
        {
            if (this.context == null)
            {
                raise();
            }
            else
            {
                this.context.Post(state => raise(), null);
            }
        }

        public class SessionInfoUpdatedEventArgs : EventArgs
        {
            public SessionInfoUpdatedEventArgs(YamlQuery sessionInfo)
            {
                this.SessionInfo = sessionInfo;
            }

            public YamlQuery SessionInfo { get; }
        }

        public class TelemetryUpdatedEventArgs : EventArgs
        {
            public TelemetryUpdatedEventArgs(TelemetryInfo telemetryInfo)
            {
                this.TelemetryInfo = telemetryInfo;
            }

            public TelemetryInfo TelemetryInfo { get; }
        }
    }

    /// <summary>
    /// Unlike the real TelemetryInfo, which exposes many simulator variables, this stub carries
    /// only IsReplayPlaying, taken from the IsReplayPlaying entry of telemetry.yaml on each poll.
    /// </summary>
    public class TelemetryInfo
    {
        public TelemetryInfo(bool isReplayPlaying)
        {
            this.IsReplayPlaying = new TelemetryValue<bool>(isReplayPlaying);
        }

        public TelemetryValue<bool> IsReplayPlaying { get; }
    }

    public class TelemetryValue<T>
    {
        public TelemetryValue(T value)
        {
            this.Value = value;
        }

        public T Value { get; }
    }
}
