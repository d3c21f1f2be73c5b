using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>Kết quả chạy theo lô.</summary>
    public sealed class AQBatchResult
    {
        public int SuccessfulItems { get; set; }
        public int BatchCount { get; set; }
    }

    /// <summary>
    /// Chạy nhiều phần tử theo lô: mỗi lô một Transaction, tất cả gom trong một TransactionGroup
    /// (một mục Undo).
    /// </summary>
    public static class AQBatchTransactionUtils
    {
        /// <param name="processItem">Trả về true nếu phần tử được xử lý thành công.</param>
        /// <param name="progressCallback">Nhận (số đã xử lý, tổng số) sau mỗi phần tử.</param>
        public static AQBatchResult RunInBatches<T>(Document document, IList<T> items, string transactionGroupName,
            string transactionName, int batchSize, Func<T, bool> processItem, IFailuresPreprocessor failuresPreprocessor = null,
            Action<int, int> progressCallback = null)
        {
            var result = new AQBatchResult();
            if (items == null || items.Count == 0)
            {
                return result;
            }

            int size = Math.Max(1, batchSize);
            using var group = new TransactionGroup(document, transactionGroupName);
            group.Start();
            try
            {
                for (int start = 0; start < items.Count; start += size)
                {
                    using var trans = new Transaction(document, transactionName);
                    if (failuresPreprocessor != null)
                    {
                        FailureHandlingOptions options = trans.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failuresPreprocessor);
                        trans.SetFailureHandlingOptions(options);
                    }

                    trans.Start();
                    int end = Math.Min(start + size, items.Count);
                    for (int i = start; i < end; i++)
                    {
                        if (processItem(items[i]))
                        {
                            result.SuccessfulItems++;
                        }
                        progressCallback?.Invoke(i + 1, items.Count);
                    }
                    trans.Commit();
                    result.BatchCount++;
                }
                group.Assimilate();
            }
            catch
            {
                if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                throw;
            }
            return result;
        }
    }
}
