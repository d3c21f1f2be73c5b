/*
 * Lets a Revit transaction continue or roll back after its failures are checked, keeping up to
 * eight failure descriptions in Messages across every call on the same instance. By default only
 * an error-severity failure triggers rollback; when the constructor flag is true, any reported
 * failure does.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    // ════════════════════════════════════════════════
    // AQJoinFailurePreprocessor
    // ════════════════════════════════════════════════

    public class AQJoinFailurePreprocessor : IFailuresPreprocessor
    {
        public System.Collections.Generic.List<string> Messages { get; } = [];
        private readonly bool _rollbackWarnings;

        public AQJoinFailurePreprocessor(bool rollbackWarnings = false)
            => _rollbackWarnings = rollbackWarnings;

        public FailureProcessingResult PreprocessFailures(
            FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();
            // With no failures the call returns at once, so nothing is recorded.
            if (messages.Count == 0)
                return FailureProcessingResult.Continue;

            // Collecter pour debug
            foreach (var msg in messages)
                if (Messages.Count < 8)
                    Messages.Add(msg.GetDescriptionText());

            // For example, with the flag false and only warnings present, processing continues; a
            // single error forces rollback.
            if (!_rollbackWarnings &&
                !messages.Any(f => f.GetSeverity() ==
                    FailureSeverity.Error))
                return FailureProcessingResult.Continue;

            return FailureProcessingResult.ProceedWithRollBack;
        }
    }
}
