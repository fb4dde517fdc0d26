namespace Albatross.Comm.Models;

/// <summary>One weight read from the indicator. Weights are in <see cref="Unit"/>.</summary>
public sealed record WeightReading(
    decimal Gross,
    decimal Tare,
    decimal Net,
    string Unit,
    StabilityState Stability,
    DateTimeOffset Timestamp);
