/*
 * Creates and recolours materials in a document from generated names and colours. Names combine a
 * short sanitised code, a two-digit index and a base name. Colour families are produced by
 * converting a base colour to HSL and changing only lightness. CreateOrUpdate looks a material up
 * by name without regard to case. It then either reuses it, recolours it or creates it, and turns
 * exceptions into Error results. CreateBatch runs CreateOrUpdate for each item in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class MaterialCreationResult
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public MaterialCreationStatus Status { get; set; }
        /// <summary>
        /// An existing material counts as success even when its colour was left unchanged.
        /// </summary>
        public bool IsSuccess => Status == MaterialCreationStatus.Created || Status == MaterialCreationStatus.Updated || Status == MaterialCreationStatus.AlreadyExists;
        public string MaterialName { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Provides code sanitization, color math, batch material creation.
    /// </summary>
    public static class AQMaterialCreatorEngine
    {
        // ------------------------------------------------------------------ //
        // Code handling
        // ------------------------------------------------------------------ //

        /// <summary>Force uppercase, keep letters and digits only, cap at 4 chars.</summary>
        public static string SanitizeCode(string raw)
        {
            // For example, " bt-aq 05 " becomes "BTAQ05" and is then cut to "BTAQ". Null or blank
            // input gives an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var cleaned = new string(
                raw.ToUpperInvariant()
                   .Where(char.IsLetterOrDigit)
                   .ToArray()
            );
            return cleaned.Length > 4 ? cleaned[..4] : cleaned;
        }

        /// <summary>Build final material name: CODE + 2-digit index + '_' + BaseName
        /// e.g. BTAQ05_Paint</summary>
        public static string BuildVariantName(string code, int index, string baseName)
        {
            // For example, code "bt", index 5 and base "Paint Wall" give "BT05_Paint_Wall". An
            // empty code becomes "MAT", and null baseName becomes "Paint". The "00" format pads to
            // at least two digits, so index 123 stays "123".
            var c = SanitizeCode(code);
            if (string.IsNullOrEmpty(c)) c = "MAT";
            string b = (baseName ?? "Paint").Trim().Replace(" ", "_");
            return $"{c}{index:00}_{b}";
        }

        // ------------------------------------------------------------------ //
        // HSL / RGB color math
        // ------------------------------------------------------------------ //

        public static (double h, double s, double l) RgbToHsl(byte r, byte g, byte b)
        {
            // Returns h, s and l in 0..1, with hue as a fraction of a full turn. Pure red
            // (255,0,0) gives max 1, min 0, l 0.5, s 1 and h 0. Any grey has max == min, so h and
            // s stay 0.
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));
            double l = (max + min) / 2.0;
            double h = 0, s = 0;
            if (max != min)
            {
                double d = max - min;
                s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
                if (max == rf) h = ((gf - bf) / d) + (gf < bf ? 6 : 0);
                else if (max == gf) h = ((bf - rf) / d) + 2;
                else h = ((rf - gf) / d) + 4;
                h /= 6.0;
            }
            return (h, s, l);
        }

        public static (byte r, byte g, byte b) HslToRgb(double h, double s, double l)
        {
            // Piecewise hue ramp. t is first wrapped into 0..1 so the ±1/3 offsets for red and
            // blue stay in range.
            static double Hue2Rgb(double p, double q, double t)
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
                if (t < 1.0 / 2.0) return q;
                if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
                return p;
            }

            // Near-zero saturation is treated as grey, with all three channels equal to the
            // lightness.
            if (s < 1e-6)
            {
                byte v = (byte)Math.Round(Clamp01(l) * 255);
                return (v, v, v);
            }

            // For h=0, s=1, l=0.5: q=1 and p=0. Red takes t=1/3 and returns q, giving 255. Green
            // takes t=0, giving 0. Blue takes t=-1/3, wrapped to 2/3, which returns p, giving 0.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            return (
                (byte)Math.Round(Hue2Rgb(p, q, h + 1.0 / 3.0) * 255),
                (byte)Math.Round(Hue2Rgb(p, q, h) * 255),
                (byte)Math.Round(Hue2Rgb(p, q, h - 1.0 / 3.0) * 255)
            );
        }

        /// <summary>Generate lightness-only color variants from base color.</summary>
        public static IReadOnlyList<(byte r, byte g, byte b)> GenerateLightnessVariants(
            byte baseR, byte baseG, byte baseB,
            int count, double lightRange, ColorVariationMode mode = ColorVariationMode.DarkerToLighter)
        {
            // At least two variants are made, and the lightness span is limited to 0..1. Hue and
            // saturation of the base are kept for every variant.
            count = Math.Max(2, count);
            lightRange = Clamp01(lightRange);
            var (h, s, l) = RgbToHsl(baseR, baseG, baseB);
            var result = new List<(byte, byte, byte)>(count);

            for (int i = 0; i < count; i++)
            {
                // t steps evenly from 0 to 1. Base l=0.5, count 5 and range 0.4 in DarkerToLighter
                // give 0.3, 0.4, 0.5, 0.6 and 0.7.
                double t = count == 1 ? 0.5 : (double)i / (count - 1);
                double newL = mode switch
                {
                    ColorVariationMode.CenteredOnBase => l + (t - 0.5) * lightRange,
                    ColorVariationMode.LighterToDarker => l + lightRange / 2.0 - t * lightRange,
                    _ /* DarkerToLighter */ => l - lightRange / 2.0 + t * lightRange,
                };
                // Lightness is held within 0.06..0.94, so variants never reach pure black or
                // white. Near the ends, several variants can collapse to the same colour.
                newL = Math.Max(0.06, Math.Min(0.94, newL));
                result.Add(HslToRgb(h, s, newL));
            }
            return result;
        }

        // ------------------------------------------------------------------ //
        // Material search
        // ------------------------------------------------------------------ //

        public static Material FindMaterial(Document doc, string name)
        {
            // Collects every material in the document on each call. It returns the first name
            // match, ignoring case, or null.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static bool MaterialExists(Document doc, string name) => FindMaterial(doc, name) != null;

        // ------------------------------------------------------------------ //
        // Create / update a single material
        // ------------------------------------------------------------------ //

        public static MaterialCreationResult CreateOrUpdate(
            Document doc, string materialName,
            byte r, byte g, byte b, bool overwriteColor = false)
        {
            // Revit only allows Material.Create and property changes inside an open transaction,
            // so the caller must provide one. Any exception, including one from that rule, is
            // returned as an Error result instead of being thrown.
            try
            {
                var existing = FindMaterial(doc, materialName);
                if (existing != null)
                {
                    if (overwriteColor)
                    {
                        ApplyColor(existing, r, g, b);
                        return new MaterialCreationResult { MaterialId = existing.Id, Status = MaterialCreationStatus.Updated, MaterialName = materialName };
                    }
                    return new MaterialCreationResult { MaterialId = existing.Id, Status = MaterialCreationStatus.AlreadyExists, MaterialName = materialName };
                }

                // The colour is applied only when the new id resolves to a Material. The result is
                // reported as Created either way.
                var newId = Material.Create(doc, materialName);
                if (doc.GetElement(newId) is Material newMat)
                {
                    ApplyColor(newMat, r, g, b);
                }

                return new MaterialCreationResult { MaterialId = newId, Status = MaterialCreationStatus.Created, MaterialName = materialName };
            }
            catch (Exception ex)
            {
                return new MaterialCreationResult { MaterialId = ElementId.InvalidElementId, Status = MaterialCreationStatus.Error, MaterialName = materialName, ErrorMessage = ex.Message };
            }
        }

        public static IReadOnlyList<MaterialCreationResult> CreateBatch(
            Document doc,
            IEnumerable<(string name, byte r, byte g, byte b)> items,
            bool overwriteColor = false)
        {
            var list = new List<MaterialCreationResult>();
            // Items are processed in order, with one result each. Each lookup queries the
            // document, so a name repeated later in the same batch finds the material just
            // created. It is then reported as AlreadyExists, or as Updated if overwriteColor is
            // set.
            foreach (var (name, r, g, b) in items)
                list.Add(CreateOrUpdate(doc, name, r, g, b, overwriteColor));
            return list;
        }

        private static void ApplyColor(Material mat, byte r, byte g, byte b)
        {
            // Sets the shading colour and the surface foreground pattern colour to the same value,
            // and makes the material fully opaque.
            var c = new Autodesk.Revit.DB.Color(r, g, b);
            mat.Color = c;
            mat.Transparency = 0;
            mat.SurfaceForegroundPatternColor = c;
        }

        public static Autodesk.Revit.DB.Color ToRevitColor(byte r, byte g, byte b) => new(r, g, b);

        private static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));
    }
}
