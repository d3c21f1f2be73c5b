namespace FenbeVel
{
    /// <summary>How AQPaintPatternEngine turns an element's position into a palette index.</summary>
    public enum PaintPatternMode
    {
        Wavelength,
        Noise,
        Attractor,
        SplineAttractor,
        Sequential,
        Random,
        Gradient
    }

    /// <summary>The axis a pattern runs along.</summary>
    public enum PaintPatternAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>How lightness variants spread around the base colour.</summary>
    public enum ColorVariationMode
    {
        DarkerToLighter,
        CenteredOnBase,
        LighterToDarker
    }

    /// <summary>What happened to one auto-created material (Pending before the run).</summary>
    public enum MaterialCreationStatus
    {
        Pending,
        Created,
        Updated,
        AlreadyExists,
        Error
    }
}
