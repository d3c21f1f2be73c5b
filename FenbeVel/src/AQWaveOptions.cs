/*
 * Holds init-only wave settings, each with a default, so values are fixed once the object is
 * built, though the lists it holds can still be changed in place.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class AQWaveOptions
    {
        /// <summary>
        /// Mode is a free-form string, and no check here limits it to values like this default.
        /// </summary>
        public string Mode { get; init; } = "Standard Sine";
        public double FrequencyFeet { get; init; } = 1.0;
        public double AmplitudeFeet { get; init; } = 0.3;
        public double BaseDepthFeet { get; init; } = 0.1;
        public double NoiseAmount { get; init; } = 0.0;
        public int RandomSeed { get; init; } = 1;
        public double Phase { get; init; } = 0.0;
        public bool IsPhaseRandom { get; init; } = false;
        public bool UseFalloff { get; init; } = false;
        public double FalloffWaves { get; init; } = 3.0;
        /// <summary>
        /// Each instance gets its own empty list, so adding to one object's Attractors never
        /// changes another's.
        /// </summary>
        public List<XYZ> Attractors { get; init; } = new List<XYZ>();
        /// <summary>
        /// WaveAxis, like Mode, is an unchecked string.
        /// </summary>
        public string WaveAxis { get; init; } = "Along V";
        public bool UseSplineFade { get; init; } = false;
        public double SplineFadeLengthFeet { get; init; } = 0.0;
        public List<Curve> Splines { get; init; } = new List<Curve>();
        public List<(Curve Spine, Line Tangent, double Length)> SplineProfiles { get; init; } = new List<(Curve, Line, double)>();
        public double WaveAngleDeg { get; init; } = 0.0;
    }
}
