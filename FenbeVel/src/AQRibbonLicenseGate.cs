using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using System.Windows.Threading;

namespace FenbeVel
{
    /// <summary>
    /// Khóa/mở nút theo quyền, tự cập nhật khi license đổi — KHÔNG cần nhấn Reload.
    /// </summary>
    public static class AQRibbonLicenseGate
    {
        /// <summary>
        /// Set in Install so license-change events raised on other threads can be sent back to the
        /// thread that owns the ribbon.
        /// </summary>
        private static Dispatcher _uiDispatcher;
        // --- Internal state ---
        private static UIControlledApplication _app;
        private static string[] _tabs;
        private static bool _installed;
        // Giữ nguyên tooltip gốc để khóa rồi mở lại vẫn đúng.
        private static readonly Dictionary<string, string> _originalTooltips =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // =====================================================================
        // Cài đặt
        // =====================================================================

        /// <summary>
        /// Gọi SAU khi ribbon đã dựng xong. Truyền đúng tên các tab cần quản lý.
        /// </summary>
        public static void Install(UIControlledApplication app, params string[] tabNames)
        {
            // A second Install is ignored, so the first call's app, tabs and dispatcher stay in
            // effect and the handler is never subscribed twice.
            if (_installed) return;
            _installed = true;

            _app = app;
            _tabs = tabNames;
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so Install must be
            // called from the UI thread.
            _uiDispatcher = Dispatcher.CurrentDispatcher;

            // The handler is subscribed before the first Apply, so a change raised right after the
            // initial scan is still picked up.
            AObveTix.Changed += OnLicenseChanged;

            Apply();
        }

        public static void Uninstall()
        {
            if (!_installed) return;
            // Only the event is detached; buttons keep the state the last Apply gave them.
            AObveTix.Changed -= OnLicenseChanged;
            _installed = false;
        }

        private static void OnLicenseChanged()
        {
            var d = _uiDispatcher;
            if (d == null) return;                       // chưa Install thì bỏ qua

            // Ribbon items must be changed on the UI thread; when already there, Apply runs at
            // once instead of being queued.
            if (d.CheckAccess())
            {
                Apply();                                 // đã ở UI thread
            }
            else
            {
                // BeginInvoke queues Apply without blocking the thread that raised the event.
                d.BeginInvoke((Action)Apply);            // bắn về UI thread
            }
        }

        // =====================================================================
        // Lõi: quét và set trạng thái
        // =====================================================================

        private static void Apply()
        {
            // Any exception is logged and swallowed, so a failed scan never escapes Install or the
            // event handler.
            try
            {
                // Chỉ kiểm tra quyền từng nút khi license hợp lệ (Active).
                bool enforce = AObveTix.State == AObveTixState.Active;

                int matched = 0, greyed = 0, unmatched = 0;

                foreach (string tab in _tabs)
                {
                    foreach (RibbonPanel panel in _app.GetRibbonPanels(tab))
                    {
                        WalkItems(panel.GetItems(), enforce, ref matched, ref greyed, ref unmatched);
                    }
                }

                // KHÔNG ghi log từng nút — 1 dòng tổng kết là đủ.
                AQLogger.Info($"AQRibbonLicenseGate: khớp {matched} nút, xám {greyed}, không nhận ra {unmatched} " +
                              $"(enforce={enforce}, state={AObveTix.State}).");

                // Cảnh báo định dạng tên thay đổi
                if (matched == 0 && unmatched > 0)
                {
                    AQLogger.Warn("AQRibbonLicenseGate: KHÔNG khớp được nút nào với AQToolCatalog. " +
                                  "RibbonItem.Name có thể đã đổi định dạng — việc làm xám nút không hoạt động. " +
                                  "Chốt chặn ở AQCommandBase vẫn bảo vệ bình thường.");
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQRibbonLicenseGate: lỗi khi cập nhật trạng thái nút.", ex);
            }
        }

        private static void WalkItems(IEnumerable<RibbonItem> items, bool enforce,
                                       ref int matched, ref int greyed, ref int unmatched)
        {
            foreach (RibbonItem item in items)
            {
                // A pulldown is only searched for its child buttons; it is never counted, disabled
                // or given a new tooltip itself.
                if (item is PulldownButton pull)
                {
                    // Không khóa chính dropdown (không chạy lệnh), nhưng phải vào sâu
                    WalkItems(pull.GetItems(), enforce, ref matched, ref greyed, ref unmatched);
                    continue;
                }
                // Items not found in the catalogue keep their state and tooltip and are only
                // counted.
                AQToolInfo tool = ResolveTool(item.Name);
                if (tool == null) { unmatched++; continue; }

                matched++;
                // Outside Active every matched button is enabled, so per-tool rights are checked
                // only under a usable license.
                bool allowed = !enforce || AObveTix.IsAllowed(tool.Id);

                // Lưu tooltip gốc lần đầu để khôi phục khi được mở lại.
                if (!_originalTooltips.ContainsKey(tool.Id))
                    _originalTooltips[tool.Id] = item.ToolTip;

                item.Enabled = allowed;

                if (allowed)
                {
                    // The saved tooltip is stored only once per tool id, so the denial text
                    // written later never replaces it. Items sharing one tool id all get the
                    // tooltip of the first one seen.
                    item.ToolTip = _originalTooltips[tool.Id];
                }
                else
                {
                    greyed++;                                 // chỉ đếm nút đang BỊ XÁM, để log chẩn đoán đúng nghĩa
                    item.ToolTip = $"[Không có quyền] {tool.DisplayName}.\n" +
                                   $"Mở nút Tài khoản để làm mới hoặc kiểm tra quyền sử dụng.";
                }
            }
        }

        /// <summary>
        /// Ánh xạ RibbonItem.Name -> AQToolInfo. Nếu không khớp trực tiếp
        /// thì lấy phần sau ký tự '%' cuối cùng.
        /// </summary>
        private static AQToolInfo ResolveTool(string ribbonItemName)
        {
            if (string.IsNullOrEmpty(ribbonItemName)) return null;

            // Trực tiếp
            AQToolInfo t = AQToolCatalog.ById(ribbonItemName);
            if (t != null) return t;

            // Dạng "...%<id>"
            int k = ribbonItemName.LastIndexOf('%');
            // A character must follow the '%': "Tab%Panel%AQ01" looks up "AQ01", while a name
            // ending in '%' gets no second lookup.
            if (k >= 0 && k < ribbonItemName.Length - 1)
            {
                t = AQToolCatalog.ById(ribbonItemName.Substring(k + 1));
                if (t != null) return t;
            }
            return null;
        }
    }
}
