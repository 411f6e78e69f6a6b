/*
 * Attaches a preprocessor to a transaction so warnings are dropped and any error rolls it back,
 * recording the error text. Apply it before committing, then read the returned preprocessor's
 * flags.
 */
using Autodesk.Revit.DB;

namespace App.SheetManagement;

internal static class TransactionFailures
{
    public static FailurePreprocessor ApplyFailureHandling(Transaction transaction)
    {
        var preprocessor = new FailurePreprocessor();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(preprocessor);
        options.SetForcedModalHandling(false);
        transaction.SetFailureHandlingOptions(options);
        return preprocessor;
    }

    public sealed class FailurePreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Only the last error in a batch is kept, because earlier ones are overwritten.
        /// </summary>
        private string? errorDescription;
        /// <summary>
        /// This flag is never reset once set, so use one preprocessor per transaction.
        /// </summary>
        private bool hasError;

        public string? GetErrorDescription()
        {
            return errorDescription;
        }

        public bool GetHasError()
        {
            return hasError;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();
            if (messages.Count == 0)
                return FailureProcessingResult.Continue;

            var foundError = false;
            foreach (var message in messages)
            {
                // Deleted warnings cannot block the commit, and severities other than Warning and
                // Error are left as they are.
                if (message.GetSeverity() == FailureSeverity.Warning)
                    failuresAccessor.DeleteWarning(message);
                else if (message.GetSeverity() == FailureSeverity.Error)
                {
                    errorDescription = message.GetDescriptionText();
                    foundError = true;
                }
            }

            if (foundError)
            {
                hasError = true;
                // Rolls back the whole transaction whenever at least one error was seen.
                return FailureProcessingResult.ProceedWithRollBack;
            }

            return FailureProcessingResult.Continue;
        }
    }
}
