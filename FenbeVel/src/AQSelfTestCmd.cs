/*
 * Runs the AQSelfTest cases, builds a plain-text report, saves it to a per-version file in a
 * Desktop folder and shows it in a TaskDialog. The report has version information, then each
 * case's outcome, then a pass tally and the fingerprint from AQSelfTest.Fingerprint. Only cases
 * marked IsScored count toward the tally; the other cases are printed as recorded values. The
 * running Revit version goes into the file name, so reports from different Revit versions sit side
 * by side for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;

namespace FenbeVel
{
    /// <summary>
    /// Lệnh Revit chạy bộ tự kiểm tra, ghi báo cáo ra file trên Desktop và hiển thị
    /// kết quả trong TaskDialog. Không truy cập Document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AQSelfTestCmd : AQCommandBase
    {
        /// <summary>
        /// Lệnh chẩn đoán — không gắn ToolId.
        /// </summary>
        protected override string ToolId => null;

        /// <summary>
        /// Returns Succeeded even when cases fail or the report cannot be saved; failures show only
        /// in the dialog text and icon.
        /// </summary>
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            List<AQSelfTest.Case> results = AQSelfTest.Run();
            string fingerprint = AQSelfTest.Fingerprint(results);

            // Đọc phiên bản từ AssemblyVersion của DLL đang chạy.
            Version ver = typeof(AQSelfTestCmd).Assembly.GetName().Version;
            string version = ver == null ? "khong xac dinh" : $"{ver.Major}.{ver.Minor}.{ver.Build}";

            // So sánh bản Revit mà DLL được biên dịch với bản Revit đang chạy.
            string compiledFor = AQRevitCompat.CompiledForRevit;
            string runningOn = uiapp.Application.VersionNumber;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Phien ban FenbeVel       : {version}");
            sb.AppendLine($"DLL bien dich cho Revit : {compiledFor}");
            sb.AppendLine($"Dang chay tren Revit    : {runningOn}");
            // Plain string comparison, so any difference in format between the two values also
            // triggers the warning.
            if (compiledFor != runningOn)
            {
                sb.AppendLine();
                sb.AppendLine("*** CANH BAO: DLL bien dich cho ban Revit KHAC voi ban dang chay.");
                sb.AppendLine("*** Kha nang cao la DLL bi chep nham thu muc. Kiem tra lai deploy.");
            }
            sb.AppendLine();
            sb.AppendLine(new string('-', 60));

            // scored counts only IsScored cases and fail counts scored cases that did not pass, so
            // the tally is scored - fail: 10 scored with 2 failures prints 8/10.
            int fail = 0, scored = 0;
            foreach (AQSelfTest.Case c in results)
            {
                string tag;
                if (!c.IsScored)
                    tag = "(ghi nhan)";
                else
                {
                    scored++;
                    if (c.IsPass) tag = "PASS";
                    else { tag = "FAIL"; fail++; }
                }

                sb.AppendLine($"[{tag}] {c.Name}");
                sb.AppendLine($"         ket qua : {c.Actual}");
                // The expected value is printed only for scored failures; passes and recorded-only
                // cases show just the actual value.
                if (c.IsScored && !c.IsPass)
                    sb.AppendLine($"         mong doi: {c.Expected}");
            }

            sb.AppendLine(new string('-', 60));
            sb.AppendLine($"Cham diem: {scored - fail}/{scored} dat");
            sb.AppendLine();
            sb.AppendLine($"VAN TAY: {fingerprint}");
            sb.AppendLine();
            sb.AppendLine("So VAN TAY nay giua cac ban Revit. Giong nhau = hai ban cho ket qua");
            sb.AppendLine("y het. Khac nhau = co phan ky, doc tung dong o tren de biet cho nao.");

            string report = sb.ToString();

            // Luôn ghi file — không phụ thuộc người dùng chép được chữ từ TaskDialog.
            string path = null;
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "FenbeVel-SelfTest");
                // CreateDirectory does nothing when the folder already exists, and WriteAllText
                // replaces an earlier report for the same Revit version.
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, "selftest-revit" + runningOn + ".txt");
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(path, report, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // A write failure is logged and leaves path null, so the dialog is shown without
                // the footer.
                AQLogger.ErrorSilent("AQSelfTestCmd: khong ghi duoc bao cao", ex);
            }

            // Ampersands are replaced with &amp; only in the dialog content; the saved file keeps
            // the report unchanged.
            TaskDialog td = new TaskDialog("FenbeVel - Tu kiem tra")
            {
                MainInstruction = fail == 0
                    ? $"Dat toan bo {scored} phep thu. Van tay: {fingerprint}"
                    : $"CO {fail}/{scored} PHEP THU KHONG DAT.",

                MainContent = report.Replace("&", "&amp;"),

                MainIcon = fail == 0 ? TaskDialogIcon.TaskDialogIconInformation
                                     : TaskDialogIcon.TaskDialogIconError
            };

            if (path != null)
                td.FooterText = "Da luu: " + path;

            td.Show();
            return Result.Succeeded;
        }
    }
}
