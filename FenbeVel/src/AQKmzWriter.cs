using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace FenbeVel
{
    /// <summary>
    /// Placement of a model in a .kmz archive: the name shown in Google Earth, the
    /// latitude/longitude in degrees, the altitude in metres, and whether that
    /// altitude is measured relative to the ground or absolute.
    /// </summary>
    public sealed class AQKmzPlacement
    {
        /// <summary>Name written for the KML document and placemark.</summary>
        public string Name { get; set; } = "FenbeVel model";
        /// <summary>
        /// LatDeg and LonDeg are written with 7 decimals in invariant culture.
        /// </summary>
        public double LatDeg { get; set; }
        public double LonDeg { get; set; }
        public double AltitudeM { get; set; }
        /// <summary>True: altitude is relative to ground; false: absolute.</summary>
        public bool RelativeToGround { get; set; } = true;
    }

    /// <summary>
    /// Wraps a COLLADA model + KML placement into a .kmz archive that Google Earth opens.
    /// The caller supplies the finished COLLADA XML; this class owns the archive layout
    /// (doc.kml plus the model at <see cref="ModelHref"/>) and the placement KML.
    /// </summary>
    public static class AQKmzWriter
    {
        /// <summary>Archive-relative path of the COLLADA model. Relative href, not file://.</summary>
        public const string ModelHref = "models/model.dae";
        /// <summary>
        /// KML 2.2 namespace, applied to every element written in BuildDocKml.
        /// </summary>
        private const string Ns = "http://www.opengis.net/kml/2.2";

        /// <summary>
        /// Write a .kmz archive. Builds into &lt;path&gt;.tmp and moves it over the
        /// destination on success.
        ///
        /// The scratch file is removed whatever throws. The destination is touched
        /// only at the final move, so a failure while building never damages an
        /// archive already there.
        /// </summary>
        public static void Write(string kmzPath, string colladaXml, AQKmzPlacement placement)
        {
            if (string.IsNullOrWhiteSpace(kmzPath)) throw new ArgumentException("kmzPath is empty", "kmzPath");
            if (colladaXml == null) throw new ArgumentNullException("colladaXml");
            if (placement == null) throw new ArgumentNullException("placement");

            string full = Path.GetFullPath(kmzPath);
            // The scratch file sits beside the destination, so the final move stays on the same
            // volume.
            string tmp = full + ".tmp";

            // Ensure the destination folder exists. Directory.CreateDirectory is
            // idempotent and succeeds when the folder already exists.
            string dir = Path.GetDirectoryName(full);
            // A bare relative file name resolves through GetFullPath, so there is normally a
            // directory to create.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            try
            {
                // Disposing the archive before the move is what writes the zip central directory.
                // Moving any earlier would leave an incomplete archive.
                using (FileStream fs = File.Create(tmp))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    WriteEntry(zip, "doc.kml", BuildDocKml(placement));
                    WriteEntry(zip, ModelHref, colladaXml);
                }

                // Only now does the destination change.
                if (File.Exists(full)) File.Delete(full);
                File.Move(tmp, full);
            }
            finally
            {
                // Remove the scratch file whatever happened. After a successful Move
                // it no longer exists, so this is a no-op; after a throw it is the
                // cleanup that keeps the folder free of debris.
                if (File.Exists(tmp))
                    try { File.Delete(tmp); }
                    catch (IOException) { }
            }
        }

        private static void WriteEntry(ZipArchive zip, string name, string content)
        {
            // UTF-8 is written without a BOM, which matches the hand-written XML declaration.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream s = entry.Open())
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)))
                w.Write(content);
        }

        /// <summary>
        /// The KML document: a Document holding one Placemark whose Model carries,
        /// in order, altitudeMode, Location, Orientation, Scale and Link.
        /// </summary>
        public static string BuildDocKml(AQKmzPlacement placement)
        {
            if (placement == null) throw new ArgumentNullException("placement");

            // The XmlWriter over the StringBuilder omits its own declaration (which
            // would claim UTF-16); the UTF-8 declaration is written here by hand to
            // match the UTF-8 encoding the archive entry is written with.
            StringBuilder sb = new StringBuilder();
            // Invariant-culture formatting keeps decimal points in coordinates, whatever the
            // user's locale.
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append(Environment.NewLine);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("kml", Ns);
                w.WriteStartElement("Document", Ns);
                w.WriteElementString("name", Ns, placement.Name);
                w.WriteStartElement("Placemark", Ns);
                w.WriteElementString("name", Ns, placement.Name);

                w.WriteStartElement("Model", Ns);
                // The id is fixed, because exactly one model is written per document.
                w.WriteAttributeString("id", "model-0");
                w.WriteElementString("altitudeMode", Ns,
                    placement.RelativeToGround ? "relativeToGround" : "absolute");
                w.WriteStartElement("Location", Ns);
                // longitude before latitude, as the KML Location element orders them.
                w.WriteElementString("longitude", Ns, Deg(placement.LonDeg));
                w.WriteElementString("latitude", Ns, Deg(placement.LatDeg));
                // Altitude is written with 3 decimals, which is millimetre resolution in metres.
                w.WriteElementString("altitude", Ns, placement.AltitudeM.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                w.WriteEndElement(); // Location
                w.WriteStartElement("Orientation", Ns);
                w.WriteElementString("heading", Ns, "0");
                w.WriteElementString("tilt", Ns, "0");
                w.WriteElementString("roll", Ns, "0");
                w.WriteEndElement();
                w.WriteStartElement("Scale", Ns);
                w.WriteElementString("x", Ns, "1");
                w.WriteElementString("y", Ns, "1");
                w.WriteElementString("z", Ns, "1");
                w.WriteEndElement();

                w.WriteStartElement("Link", Ns);
                w.WriteElementString("href", Ns, ModelHref);
                w.WriteEndElement();

                w.WriteEndElement(); // Model
                w.WriteEndElement(); // Placemark
                w.WriteEndElement(); // Document
                w.WriteEndElement(); // kml
            }

            return sb.ToString();
        }

        private static string Deg(double value)
            => value.ToString("F7", System.Globalization.CultureInfo.InvariantCulture);
    }
}
