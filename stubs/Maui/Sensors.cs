// Stand-in for the MAUI platform API (Microsoft.Maui.Devices.Sensors) off Windows: the position comes
// from LORRIREX_LOCATION ("lat,lon"; unset means no fix) and the compass heading from LORRIREX_HEADING
// (degrees; unset means no compass).
using System.Globalization;

namespace Microsoft.Maui.Devices.Sensors;

public enum GeolocationAccuracy
{
    Best,
}

public sealed class GeolocationRequest(GeolocationAccuracy desiredAccuracy, TimeSpan timeout)
{
    public GeolocationAccuracy DesiredAccuracy { get; } = desiredAccuracy;

    public TimeSpan Timeout { get; } = timeout;
}

public sealed class Location(double latitude, double longitude)
{
    public double Latitude { get; } = latitude;

    public double Longitude { get; } = longitude;

    /// <summary>Metres; null when the source gives none, as a fixed setting does.</summary>
    public double? Accuracy => null;
}

public sealed class Geolocation
{
    public static Geolocation Default { get; } = new();

    /// <summary>The position in LORRIREX_LOCATION, or null when it is not set.</summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request)
    {
        var setting = Environment.GetEnvironmentVariable("LORRIREX_LOCATION");
        if (string.IsNullOrWhiteSpace(setting))
        {
            return Task.FromResult<Location?>(null);
        }

        var parts = setting.Split(',');
        if (parts.Length != 2)
        {
            throw new FormatException("LORRIREX_LOCATION must be \"lat,lon\".");
        }

        return Task.FromResult<Location?>(new Location(
            double.Parse(parts[0], CultureInfo.InvariantCulture),
            double.Parse(parts[1], CultureInfo.InvariantCulture)));
    }
}

public enum SensorSpeed
{
    UI,
}

public sealed class CompassData(double headingMagneticNorth)
{
    public double HeadingMagneticNorth { get; } = headingMagneticNorth;
}

public sealed class CompassChangedEventArgs(CompassData reading) : EventArgs
{
    public CompassData Reading { get; } = reading;
}

/// <summary>A compass that holds the heading in LORRIREX_HEADING and reports it once when started.</summary>
public sealed class Compass
{
    public static Compass Default { get; } = new();

    public event EventHandler<CompassChangedEventArgs>? ReadingChanged;

    public bool IsSupported => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LORRIREX_HEADING"));

    public bool IsMonitoring { get; private set; }

    public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
    {
        if (!IsSupported)
        {
            throw new NotSupportedException("No compass: LORRIREX_HEADING is not set.");
        }

        var heading = double.Parse(Environment.GetEnvironmentVariable("LORRIREX_HEADING")!, CultureInfo.InvariantCulture);
        IsMonitoring = true;
        ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(heading)));
    }

    public void Stop() => IsMonitoring = false;
}
