// Stand-in for the Esri ArcGIS Runtime map engine (not served here): location data sources with
// their start/stop lifecycle.
using System;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;

namespace Esri.ArcGISRuntime.Location
{
    /// <summary>A location fix.</summary>
    public class Location
    {
        /// <summary>Position, accuracy (m), speed (m/s), course (degrees) and last-known flag.</summary>
        public Location(MapPoint position, double horizontalAccuracy, double velocity, double course, bool isLastKnown)
        {
            Position = position;
            HorizontalAccuracy = horizontalAccuracy;
            Velocity = velocity;
            Course = course;
            IsLastKnown = isLastKnown;
        }

        /// <summary>Position.</summary>
        public MapPoint Position { get; }
        /// <summary>Horizontal accuracy.</summary>
        public double HorizontalAccuracy { get; }
        /// <summary>Speed.</summary>
        public double Velocity { get; }
        /// <summary>Course.</summary>
        public double Course { get; }
        /// <summary>True for a cached fix.</summary>
        public bool IsLastKnown { get; }
    }

    /// <summary>Base of location sources: OnStartAsync runs with IsStarted false, OnStopAsync with IsStarted true.</summary>
    public abstract class LocationDataSource
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>Creates a stopped source.</summary>
        protected LocationDataSource()
        {
        }

        /// <summary>Raised by UpdateLocation.</summary>
        public event EventHandler<Location> LocationChanged;

        /// <summary>True between a finished start and the next stop.</summary>
        public bool IsStarted { get; private set; }

        /// <summary>Starts the source (no-op when started; waits for a start or stop in progress).</summary>
        public Task StartAsync() => Run(false);

        /// <summary>Stops the source (no-op when stopped; waits for a start or stop in progress).</summary>
        public Task StopAsync() => Run(true);

        /// <summary>Reports a new fix.</summary>
        protected void UpdateLocation(Location location) => LocationChanged?.Invoke(this, location);

        /// <summary>Starts the device side.</summary>
        protected abstract Task OnStartAsync();

        /// <summary>Stops the device side.</summary>
        protected abstract Task OnStopAsync();

        private async Task Run(bool stop)
        {
            await _gate.WaitAsync();
            try
            {
                if (IsStarted == stop)
                {
                    await (stop ? OnStopAsync() : OnStartAsync());
                    IsStarted = !stop;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
