/*
 * Two plain data carriers. A request names a pipe, a connector or picked point, a direction vector
 * and a length in millimetres, plus branch pipe settings. A result reports success, a code and
 * message, the affected element ids and the computed endpoint.
 */
namespace FenbeVel;

public sealed class PipeDirectionRequest
{
    public string DocumentPath { get; set; }
    public long PipeId { get; set; }
    public int ConnectorId { get; set; }
    public bool UseBranchPoint { get; set; }
    public double PickX { get; set; }
    public double PickY { get; set; }
    public double PickZ { get; set; }
    public double DirectionX { get; set; }
    public double DirectionY { get; set; }
    public double DirectionZ { get; set; }
    /// <summary>
    /// Defaults to 1000 mm when the caller leaves it unset.
    /// </summary>
    public double LengthMm { get; set; } = 1000d;
    public long BranchPipeTypeId { get; set; }
    public double BranchDiameterMm { get; set; }
    /// <summary>
    /// True unless the caller clears it.
    /// </summary>
    public bool PreviewOnly { get; set; } = true;
}

public sealed class PipeDirectionResult
{
    public bool Success { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
    public long PipeId { get; set; }
    public long FittingId { get; set; }
    public long SplitPipeId { get; set; }
    public int OpenConnectorId { get; set; }
    public double[] EndpointMm { get; set; }
    public double ActualLengthMm { get; set; }
    public double DiameterMm { get; set; }
}
