/*
 * Carries the inputs for a wave louver run as init-only properties, so values are fixed once the
 * object initializer finishes. Lengths are in feet and the rotation in radians, matching Revit's
 * internal units; strings default to empty, lists to fresh empty lists and the material id to
 * InvalidElementId.
 */
using FenbeVel.Lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace FenbeVel
{
    internal sealed class WaveLouverExecuteOptions
    {
        public string Mode { get; init; } = string.Empty;
        public double SpacingFeet { get; init; }
        public double ThicknessFeet { get; init; }
        public double BaseDepthFeet { get; init; }
        public double EndBaseDepthFeet { get; init; }
        public double AmplitudeFeet { get; init; }
        public double FrequencyFeet { get; init; }
        public double RotationRadians { get; init; }
        public bool UseFalloff { get; init; }
        public double FalloffWaves { get; init; }
        public double NoiseAmount { get; init; }
        public double Phase { get; init; }
        public bool IsPhaseRandom { get; init; }
        public int RandomSeed { get; init; }
        public bool IsSmartSync { get; init; }
        /// <summary>
        /// Each instance gets its own list; init only blocks replacing the list, not adding to it.
        /// </summary>
        public List<XYZ> Attractors { get; init; } = new List<XYZ>();
        public bool FlipNormal { get; init; }
        public string ReferenceDirection { get; init; } = string.Empty;
        public bool UseSplineFade { get; init; }
        public string DepthMode { get; init; } = string.Empty;
        public string StableReference { get; init; } = string.Empty;
        public ElementId MaterialId { get; init; } = ElementId.InvalidElementId;
        /// <summary>
        /// null! only silences nullable warnings, so callers must always set Face.
        /// </summary>
        public Face Face { get; init; } = null!;
        public List<Curve> Splines { get; init; } = new List<Curve>();
        public List<ElementId> SplineElementIds { get; init; } = new List<ElementId>();
        /// <summary>
        /// The identity default leaves face geometry untransformed.
        /// </summary>
        public Transform FaceTransform { get; init; } = Transform.Identity;
        public bool IsSplineMode { get; init; }
        public bool IsSteppedProfile { get; init; }
    }
}
