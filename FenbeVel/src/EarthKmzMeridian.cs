namespace FenbeVel
{
    /// <summary>
    /// One central meridian.
    ///
    /// Pure data and a formatter, nothing here touches Revit or WPF.
    /// </summary>
    public sealed class EarthKmzMeridian
    {
        public double Lon0Deg { get; set; }

        public string Label
        {
            // Label and Provinces are computed on every read from Lon0Deg; nothing is cached.
            get { return AQGeoVN2000.FormatMeridian(Lon0Deg); }
        }

        public string Provinces
        {
            get { return AQGeoVN2000.ProvincesFor(Lon0Deg); }
        }

        public EarthKmzMeridian()
        {
        }
    }
}
