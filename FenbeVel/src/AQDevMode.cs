using System;

namespace FenbeVel
{
    /// <summary>
    /// Chế độ dev: đặt biến môi trường FENBEVEL_DEV_MODE=1 trước khi mở Revit để ribbon có thêm nút
    /// Tự kiểm tra. Không liên quan tới license.
    /// </summary>
    public static class AQDevMode
    {
        public static bool IsEnabled => Environment.GetEnvironmentVariable("FENBEVEL_DEV_MODE") == "1";
    }
}
