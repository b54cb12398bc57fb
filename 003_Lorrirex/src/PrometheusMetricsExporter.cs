/*
 * Collects measurements from the chosen meters' instruments and renders them in the Prometheus
 * text format. Listener callbacks feed OnMeasurement, which keys each series by instrument name
 * plus sorted labels and updates it under a lock. Render first polls observable instruments, then
 * groups series by sanitized name and writes a TYPE line followed by their sample lines.
 * Histograms keep only a count and a sum and are exposed as a summary. Dispose stops the listener.
 */
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Text;

namespace Lorrirex;

public sealed class PrometheusMetricsExporter : IDisposable
{
    private readonly MeterListener _listener;
    private readonly object _lock = new();
    /// <summary>
    /// Keys use the raw instrument name plus the label string, so each distinct tag set on an
    /// instrument gets its own series.
    /// </summary>
    private readonly Dictionary<string, Series> _series = new(StringComparer.Ordinal);
    private readonly HashSet<string> _meterNames;

    public PrometheusMetricsExporter(params string[] meterNames)
    {
        // With no meter names given, only the "Lorrirex" meter is listened to.
        _meterNames = meterNames is { Length: > 0 }
            ? new(meterNames, StringComparer.Ordinal)
            : new(StringComparer.Ordinal) { "Lorrirex" };
        _listener = new()
        {
            InstrumentPublished = (instrument, listener) =>
            {
                // Only instruments whose meter name is in the set get measurement events; all
                // others stay silent.
                if (_meterNames.Contains(instrument.Meter.Name))
                {
                    listener.EnableMeasurementEvents(instrument);
                }
            },
        };
        // Callbacks are registered for long, int and double only; measurements of other numeric
        // types reach no callback here.
        _listener.SetMeasurementEventCallback<long>(OnMeasurement);
        _listener.SetMeasurementEventCallback<int>(OnMeasurement);
        _listener.SetMeasurementEventCallback<double>(OnMeasurement);
        _listener.Start();
    }

    private void OnMeasurement<T>(Instrument instrument, T measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags, object? state)
        where T : struct
    {
        // Every reading becomes a double, so all three callback types share one accumulation path.
        var value = Convert.ToDouble(measurement, CultureInfo.InvariantCulture);
        var key = BuildKey(instrument, tags, out var labels);
        // Histograms accumulate count and sum, up-down counters render as gauges, and everything
        // else renders as a counter.
        var isHistogram = instrument is Histogram<int> or Histogram<long> or Histogram<double>;
        var isGauge = instrument is UpDownCounter<int> or UpDownCounter<long> or UpDownCounter<double>;
        lock (_lock)
        {
            if (!_series.TryGetValue(key, out var series))
            {
                // Type flags are fixed by the first measurement that creates the series.
                series = new(Sanitize(instrument.Name), labels, isHistogram, isGauge);
                _series[key] = series;
            }
            if (isHistogram)
            {
                series.Count++;
                series.Sum += value;
                return;
            }
            // Counters and gauges accumulate deltas: an up-down counter fed +3 then -1 renders 2.
            // An observable instrument reports its whole current value at each poll, which
            // replaces the last one.
            series.Value = instrument.IsObservable ? value : series.Value + value;
        }
    }

    public string Render()
    {
        // Polling runs before the lock is taken; observable callbacks enter OnMeasurement, which
        // then takes the lock itself.
        _listener.RecordObservableInstruments();
        var builder = new StringBuilder();
        lock (_lock)
        {
            foreach (var group in _series.Values.GroupBy(s => s.Name))
            {
                var first = group.First();
                // The TYPE line takes its type from the first series of the group.
                var type = first.IsHistogram ? " summary" : first.IsGauge ? " gauge" : " counter";
                builder.Append("# TYPE ").Append(group.Key).Append(type).Append('\n');
                foreach (var series in group)
                {
                    if (series.IsHistogram)
                    {
                        // With two observations of 3 and 5, this writes "_count 2" and "_sum 8";
                        // "G" formatting uses the invariant culture, so decimals always use a
                        // point.
                        builder.Append(series.Name).Append("_count").Append(series.Labels).Append(' ').Append(series.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
                        builder.Append(series.Name).Append("_sum").Append(series.Labels).Append(' ').Append(series.Sum.ToString("G", CultureInfo.InvariantCulture)).Append('\n');
                    }
                    else
                    {
                        builder.Append(series.Name).Append(series.Labels).Append(' ').Append(series.Value.ToString("G", CultureInfo.InvariantCulture)).Append('\n');
                    }
                }
            }
        }
        return builder.ToString();
    }

    private static string BuildKey(Instrument instrument, ReadOnlySpan<KeyValuePair<string, object?>> tags, out string labels)
    {
        // With no tags, the key is just the instrument name and the series renders without braces.
        if (tags.IsEmpty)
        {
            labels = string.Empty;
            return instrument.Name;
        }
        var parts = new List<string>(tags.Length);
        foreach (var tag in tags)
        {
            parts.Add(Sanitize(tag.Key) + "=\"" + Escape(tag.Value?.ToString() ?? string.Empty) + "\"");
        }
        // Sorting makes the tag order irrelevant: tags b=1 and a=2 always yield {a="2",b="1"}, so
        // they reach one series.
        parts.Sort(StringComparer.Ordinal);
        labels = "{" + string.Join(",", parts) + "}";
        return instrument.Name + labels;
    }

    /// <summary>
    /// Any character other than a letter, a digit or '_' becomes '_': "lorrirex.files.saved" turns
    /// into "lorrirex_files_saved".
    /// </summary>
    private static string Sanitize(string name) => new(name.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes are not doubled: a"b
    /// becomes a\"b.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
    public void Dispose() => _listener.Dispose();

    /// <summary>
    /// Value serves counters and gauges, while Count and Sum serve histograms only.
    /// </summary>
    private sealed class Series(string name, string labels, bool isHistogram, bool isGauge)
    {
        public string Name { get; } = name;
        public string Labels { get; } = labels;
        public bool IsHistogram { get; } = isHistogram;
        public bool IsGauge { get; } = isGauge;
        public double Value { get; set; }
        public long Count { get; set; }
        public double Sum { get; set; }
    }
}
