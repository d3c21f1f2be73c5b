using System;

namespace FenbeVel
{
    /// <summary>
    /// Reports progress at a throttled rate over a known total. Pure .NET: it can be
    /// constructed on any thread. The caller owns thread marshalling (for example by
    /// passing a delegate that posts back to the Revit main thread).
    /// </summary>
    public sealed class AQProgressReporter : IProgress<double>
    {
        private readonly int _total;
        private readonly int _throttle;
        private readonly Action<double> _report;
        private int _count;

        /// <param name="total">Total number of units to process. Must be greater than zero.</param>
        /// <param name="throttle">Report only every N-th unit to avoid flooding the UI.</param>
        /// <param name="report">Callback invoked with the progress percentage (0-100).</param>
        public AQProgressReporter(int total, int throttle, Action<double> report)
        {
            if (total <= 0) throw new ArgumentOutOfRangeException(nameof(total));
            if (throttle <= 0) throw new ArgumentOutOfRangeException(nameof(throttle));
            _total = total;
            _throttle = throttle;
            _report = report ?? throw new ArgumentNullException(nameof(report));
        }

        /// <summary>
        /// Explicit implementation: a caller holding the interface passes its own percentage
        /// straight through, bypassing the throttle and the count.
        /// </summary>
        void IProgress<double>.Report(double value)
        {
            _report(value);
        }

        public void Step()
        {
            // The count keeps rising past the total, so Percentage can exceed 100 when Step is
            // called more often than total.
            _count++;
            // With throttle 10 and total 25, reports fire at 40 and 80; the last 20 percent shows
            // only through Complete.
            if (_count % _throttle == 0)
                _report(_count * 100.0 / _total);
        }

        public void Complete()
        {
            _report(100.0);
        }

        public int Count => _count;
        public double Percentage => _total <= 0 ? 0 : _count * 100.0 / _total;
    }
}
