// Stand-in for the Revit API (Autodesk.Revit.DB specs, parameter groups, unit formatting), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Data types of parameters.</summary>
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Force { get; } = new ForgeTypeId("autodesk.spec.aec.structural:force-2.0.0");
        public static ForgeTypeId Mass { get; } = new ForgeTypeId("autodesk.spec.aec.structural:mass-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-2.0.0");
        }

        /// <summary>Label, storage, shared-parameter file token and display unit of each known spec.</summary>
        internal static readonly (ForgeTypeId Spec, string Label, StorageType Storage, string FileToken, ForgeTypeId Unit)[] Known =
        {
            (String.Text, "Text", StorageType.String, "TEXT", null),
            (Number, "Number", StorageType.Double, "NUMBER", UnitTypeId.General),
            (Int.Integer, "Integer", StorageType.Integer, "INTEGER", null),
            (Length, "Length", StorageType.Double, "LENGTH", UnitTypeId.Millimeters),
            (Area, "Area", StorageType.Double, "AREA", UnitTypeId.SquareMeters),
            (Volume, "Volume", StorageType.Double, "VOLUME", UnitTypeId.CubicMeters),
            (Boolean.YesNo, "Yes/No", StorageType.Integer, "YESNO", null),
            (String.Url, "URL", StorageType.String, "URL", null),
            (Reference.Material, "Material", StorageType.ElementId, "MATERIAL", null),
            (Angle, "Angle", StorageType.Double, "ANGLE", UnitTypeId.Degrees),
            (Force, "Force", StorageType.Double, "FORCE", null),
            (Mass, "Mass", StorageType.Double, "MASS", null),
        };

        /// <summary>The entry of a spec, compared without its version suffix.</summary>
        internal static int IndexOf(ForgeTypeId spec)
        {
            string id = WithoutVersion(spec?.TypeId);
            for (int i = 0; i < Known.Length; i++)
                if (WithoutVersion(Known[i].Spec.TypeId) == id) return i;
            return -1;
        }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            int i = IndexOf(spec);
            return i >= 0 ? Known[i].Storage : StorageType.Double;
        }

        /// <summary>The display unit of a spec's values; null for specs without one.</summary>
        internal static ForgeTypeId UnitOf(ForgeTypeId spec)
        {
            int i = IndexOf(spec);
            return i >= 0 ? Known[i].Unit : null;
        }

        /// <summary>A shared parameter file's DATATYPE token: TEXT, LENGTH…; other specs write their id.</summary>
        internal static string ToFileToken(ForgeTypeId spec)
        {
            int i = IndexOf(spec);
            return i >= 0 ? Known[i].FileToken : spec?.TypeId ?? "TEXT";
        }

        internal static ForgeTypeId FromFileToken(string token)
        {
            foreach (var k in Known)
                if (string.Equals(k.FileToken, token, StringComparison.OrdinalIgnoreCase)) return k.Spec;
            return new ForgeTypeId(token);
        }

        private static string WithoutVersion(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int dash = id.LastIndexOf('-');
            return dash > id.LastIndexOf(':') ? id.Substring(0, dash) : id;
        }
    }

    /// <summary>Parameter groupings (the headings of the properties palette).</summary>
    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = G("data");
        public static ForgeTypeId Text { get; } = G("text");
        public static ForgeTypeId IdentityData { get; } = G("identityData");
        public static ForgeTypeId Geometry { get; } = G("geometry");
        public static ForgeTypeId Constraints { get; } = G("constraints");
        public static ForgeTypeId Phasing { get; } = G("phasing");
        public static ForgeTypeId Mechanical { get; } = G("mechanical");
        public static ForgeTypeId Electrical { get; } = G("electrical");
        public static ForgeTypeId Plumbing { get; } = G("plumbing");
        public static ForgeTypeId StructuralAnalysis { get; } = G("structuralAnalysis");
        public static ForgeTypeId FireProtection { get; } = G("fireProtection");
        public static ForgeTypeId Materials { get; } = G("materials");
        public static ForgeTypeId Graphics { get; } = G("graphics");
        public static ForgeTypeId EnergyAnalysis { get; } = G("energyAnalysis");
        public static ForgeTypeId GreenBuilding { get; } = G("greenBuilding");
        public static ForgeTypeId RebarSystemLayers { get; } = G("rebarSystemLayers");
        public static ForgeTypeId General { get; } = G("general");

        private static ForgeTypeId G(string name) => new ForgeTypeId("autodesk.parameter.group:" + name + "-1.0.0");
    }

    public static partial class LabelUtils
    {
        /// <summary>The user-visible name of a spec; throws for a spec the stand-in does not know.</summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId)
        {
            int i = SpecTypeId.IndexOf(specTypeId);
            // Only the twelve specs in Known have labels here; Revit gives a label for any spec it
            // defines, so other real specs throw in this stub.
            return i >= 0 ? SpecTypeId.Known[i].Label : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a spec: " + specTypeId);
        }
    }

    public static partial class UnitUtils
    {
        /// <summary>True for specs whose values carry a unit (lengths, areas, angles, numbers…).</summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId)
        {
            int i = SpecTypeId.IndexOf(specTypeId);
            // A spec outside Known gives false here even where Revit counts it as measurable.
            return i >= 0 && SpecTypeId.Known[i].Storage == StorageType.Double;
        }
    }

    /// <summary>A document's display units: millimetres, m², m³, degrees.</summary>
    public partial class Units
    {
        /// <summary>The display unit of a measurable spec.</summary>
        internal ForgeTypeId UnitOf(ForgeTypeId specTypeId)
        {
            int i = SpecTypeId.IndexOf(specTypeId);
            if (i < 0 || SpecTypeId.Known[i].Storage != StorageType.Double)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Not a measurable spec: " + specTypeId);
            // Force and Mass have no display unit in this stub, so they throw here, while a Revit
            // document has units for them.
            return SpecTypeId.Known[i].Unit
                ?? throw new NotSupportedException("Units of " + SpecTypeId.Known[i].Label);
        }
    }

    public partial class Document
    {
        private Units _units;
        public Units GetUnits() => _units ??= new Units();
    }

    /// <summary>Values as the user types and reads them: numbers in the document's display unit, no symbol.</summary>
    public static partial class UnitFormatUtils
    {
        /// <summary>
        /// Revit formats with the document's format options, such as rounding and unit symbol; this
        /// stub ignores forEditing and writes the converted value rounded to six decimals in the
        /// invariant culture, with no symbol.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
            Math.Round(UnitUtils.ConvertFromInternalUnits(value, units.UnitOf(specTypeId)), 6).ToString(CultureInfo.InvariantCulture);

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            // Only a plain invariant-culture number is read here, while Revit's parser also
            // accepts values written with unit symbols.
            if (!double.TryParse(stringToParse?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double shown)) return false;
            value = UnitUtils.ConvertToInternalUnits(shown, units.UnitOf(specTypeId));
            return true;
        }
    }
}
