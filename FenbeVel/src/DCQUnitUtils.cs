namespace FenbeVel
{
    /// <summary>Đổi đơn vị: Revit lưu chiều dài bằng feet.</summary>
    public static class DCQUnitUtils
    {
        private const double MmPerFoot = 304.8;
        private const double MeterPerFoot = 0.3048;

        public static double MmToFeet(double mm) => mm / MmPerFoot;

        public static double FeetToMm(double feet) => feet * MmPerFoot;

        public static double FeetToMeter(double feet) => feet * MeterPerFoot;

        public static double CubicFeetToCubicMeter(double cubicFeet) => cubicFeet * MeterPerFoot * MeterPerFoot * MeterPerFoot;
    }
}
