using System;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Tien ich Transaction de goi code Tools an toan:
    ///  - Tu dong Commit khi khong loi, RollBack khi co exception.
    ///  - Dispose transaction qua using.
    ///  - Cho phep cac Executer tap trung flow logic vao business, khong lap lai
    ///    boilerplate "trans.Start() ... trans.Commit()".
    /// </summary>
    public static class AQTransactionUtils
    {
        /// <summary>
        /// Thuc hien 'action' trong mot Transaction voi ten hien thi 'name'.
        /// Commit neu thanh cong; RollBack + ném lai exception neu that bai.
        /// </summary>
        public static void Run(Document doc, string name, Action action)
        {
            // Disposing a transaction that is still open rolls it back, and the explicit RollBack
            // below makes that happen before the rethrow.
            using var trans = new Transaction(doc, name);
            trans.Start();
            try
            {
                action();
                trans.Commit();
            }
            catch
            {
                // Commit itself can throw, so this checks that the transaction is still open
                // before rolling back.
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Phien ban tra ve gia tri tu 'func' sau khi Commit.
        /// </summary>
        public static T? Run<T>(Document doc, string name, Func<T> func)
        {
            using var trans = new Transaction(doc, name);
            trans.Start();
            try
            {
                T? result = func();
                trans.Commit();
                return result;
            }
            catch
            {
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Chạy action trong một Transaction có gắn IFailuresPreprocessor.
        /// </summary>
        public static void RunWithFailures(Document doc, string name, IFailuresPreprocessor preprocessor, Action action,
            bool clearAfterRollback = false)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (preprocessor == null) throw new ArgumentNullException(nameof(preprocessor));
            if (action == null) throw new ArgumentNullException(nameof(action));

            using var trans = new Transaction(doc, name);
            trans.Start();

            FailureHandlingOptions options = trans.GetFailureHandlingOptions();
            // The preprocessor has to be attached before Commit, because Commit is when failures
            // are processed.
            options.SetFailuresPreprocessor(preprocessor);

            if (clearAfterRollback)
            {
                options.SetClearAfterRollback(true);
            }

            // Options read from the transaction are a copy, so changes only take effect once set
            // back.
            trans.SetFailureHandlingOptions(options);

            try
            {
                action();
                trans.Commit();
            }
            catch
            {
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Phiên bản có giá trị trả về.
        /// </summary>
        public static T? RunWithFailures<T>(Document doc, string name, IFailuresPreprocessor preprocessor, Func<T> func,
            bool clearAfterRollback = false)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (preprocessor == null) throw new ArgumentNullException(nameof(preprocessor));
            if (func == null) throw new ArgumentNullException(nameof(func));

            using var trans = new Transaction(doc, name);
            trans.Start();

            FailureHandlingOptions options = trans.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(preprocessor);

            if (clearAfterRollback)
            {
                options.SetClearAfterRollback(true);
            }

            trans.SetFailureHandlingOptions(options);

            try
            {
                T? result = func();
                trans.Commit();
                return result;
            }
            catch
            {
                if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Shortcut: chạy action với bộ lọc xóa warning.
        /// </summary>
        public static void RunSuppressWarnings(Document doc, string name, Action action)
        {
            RunWithFailures(
                doc,
                name,
                new DCQDeleteWarningSuppressor(),
                action);
        }

        /// <summary>
        /// Chay cac cau lenh bao boc trong mot TransactionGroup lon: nhieu thao tac Modify
        /// se duoc gom thanh 1 nhom Undo. Neu xay ra exception, RollBack nhom.
        /// </summary>
        public static void RunGroup(Document doc, string name, Action action)
        {
            using var group = new TransactionGroup(doc, name);
            group.Start();
            try
            {
                action();
                // Assimilate merges the inner transactions into a single undo entry.
                group.Assimilate(); // Gop vao lich su Undo thanh mot muc
            }
            catch
            {
                if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Chay code trong SubTransaction long nhau ben trong Transaction chinh.
        /// Dùng khi loop qua nhieu doi tuong va muon Commit tung doi tuong thanh cong.
        /// </summary>
        public static void RunSub(Document doc, Action action)
        {
            // A SubTransaction needs an open outer Transaction; a failure here rolls back only
            // this step.
            using var sub = new SubTransaction(doc);
            sub.Start();
            try
            {
                action();
                sub.Commit();
            }
            catch
            {
                if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                throw;
            }
        }
    }
}
