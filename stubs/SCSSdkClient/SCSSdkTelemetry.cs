// Replacement for the games' telemetry client (the game, its host, can't run here). Instead of the
// game's shared memory it reads the current frame as JSON from the file that the environment
// variable SCS_TELEMETRY_FRAME names, every 100 ms, until Dispose().
using SCSSdkClient.Object;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SCSSdkClient
{
    public delegate void TelemetryData(SCSTelemetry data, bool updated);

    public class SCSSdkTelemetry : IDisposable
    {
        public const string FrameFileVariable = "SCS_TELEMETRY_FRAME";
        private const int Interval = 100;
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };
        private volatile bool _disposed;
        private string _lastFrame;
        private bool _onJob;
        private bool _jobDelivered;
        private bool _jobCancelled;

        /// <summary>
        /// Raised for every frame read; updated is true only when the frame changed since the
        /// last read.
        /// </summary>
        public event TelemetryData Data;
        public event EventHandler JobStarted;
        public event EventHandler JobCancelled;
        public event EventHandler JobDelivered;

        public SCSSdkTelemetry()
        {
            Task.Run(ReadFrames);
        }

        private async Task ReadFrames()
        {
            while (!_disposed)
            {
                ReadFrame();
                await Task.Delay(Interval);
            }
        }

        private void ReadFrame()
        {
            string path = Environment.GetEnvironmentVariable(FrameFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }
            string text;
            SCSTelemetry frame;
            try
            {
                text = File.ReadAllText(path);
                frame = JsonSerializer.Deserialize<SCSTelemetry>(text, Options);
            }
            // The file may be read while it is being written; the next read takes it.
            catch (IOException)
            {
                return;
            }
            catch (JsonException)
            {
                return;
            }
            bool updated = text != _lastFrame;
            _lastFrame = text;
            Data?.Invoke(frame, updated);

            var events = frame.SpecialEventsValues;
            if (events.OnJob && !_onJob)
            {
                JobStarted?.Invoke(this, EventArgs.Empty);
            }
            if (events.JobDelivered && !_jobDelivered)
            {
                JobDelivered?.Invoke(this, EventArgs.Empty);
            }
            if (events.JobCancelled && !_jobCancelled)
            {
                JobCancelled?.Invoke(this, EventArgs.Empty);
            }
            _onJob = events.OnJob;
            _jobDelivered = events.JobDelivered;
            _jobCancelled = events.JobCancelled;
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
