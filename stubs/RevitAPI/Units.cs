// Stand-in for the Revit API (Autodesk.Revit.DB units), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Display units. Revit keeps lengths in feet, areas in square feet, volumes in cubic feet, angles in radians.</summary>
    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");

        internal static readonly Dictionary<ForgeTypeId, double> PerInternal = new Dictionary<ForgeTypeId, double>
        {
            [Feet] = 1, [Millimeters] = 304.8, [Centimeters] = 30.48, [Meters] = 0.3048,
            [SquareMeters] = 0.09290304, [CubicMeters] = 0.028316846592,
            [Degrees] = 180 / Math.PI, [Radians] = 1, [General] = 1,
        };
    }

    public static partial class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        /// <summary>
        /// Only the nine units in PerInternal can be converted here, and any other unit throws;
        /// Revit converts every measurable unit.
        /// </summary>
        private static double Factor(ForgeTypeId unitTypeId) =>
            unitTypeId != null && UnitTypeId.PerInternal.TryGetValue(unitTypeId, out double f)
                ? f
                : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a unit: " + unitTypeId);
    }
}
