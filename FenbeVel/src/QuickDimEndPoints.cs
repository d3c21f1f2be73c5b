using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Kết quả chọn tham chiếu cho QuickDim Line: cặp <see cref="Reference"/> thật dùng để
    /// gán vào <see cref="ReferenceArray"/>, cặp điểm đầu/cuối thật của đường (dùng cho
    /// dim line và offset), hoặc <see cref="Error"/> giải thích lý do bỏ qua.
    /// </summary>
    internal class QuickDimEndPoints
    {
        public Reference StartRef;
        public Reference EndRef;
        public XYZ StartPoint;
        public XYZ EndPoint;
        public string Error;

        /// <summary>
        /// A failed result has only Error set; callers check Error before using the references or
        /// points.
        /// </summary>
        public static QuickDimEndPoints Fail(string error)
            => new QuickDimEndPoints { Error = error };
    }
}
