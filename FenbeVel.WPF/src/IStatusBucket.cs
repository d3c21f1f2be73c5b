namespace FenbeVel;

/// <summary>A row that names its status bucket (Ready, Warning, Error…) for the status filters.</summary>
public interface IStatusBucket
{
    string StatusBucket { get; }
}
