// Stand-in for the Revit API (the host program): failure messages posted when a transaction
// commits. A test puts the messages in Document.Failures; a failures preprocessor sees them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(System.Guid guid) { Guid = guid; }
        public System.Guid Guid { get; }
    }

    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = new FailureDefinitionId(new System.Guid("b4176cef-6086-45a8-a066-c3fd424c9412"));
        }
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }

        public FailureDefinitionId Id { get; }
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = string.Empty;
        public List<ElementId> FailingElementIds { get; } = new List<ElementId>();
    }

    public class FailureMessageAccessor
    {
        private readonly FailureMessage _message;

        internal FailureMessageAccessor(FailureMessage message) { _message = message; }

        public FailureDefinitionId GetFailureDefinitionId() => _message.Id;
        public string GetDescriptionText() => _message.Description;
        public FailureSeverity GetSeverity() => _message.Severity;
        public ICollection<ElementId> GetFailingElementIds() => _message.FailingElementIds.ToList();

        internal FailureMessage Message => _message;
    }

    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly string _transactionName;

        internal FailuresAccessor(Document document, string transactionName)
        {
            _document = document;
            _transactionName = transactionName;
        }

        public Document GetDocument() => _document;
        public string GetTransactionName() => _transactionName;

        public IList<FailureMessageAccessor> GetFailureMessages()
            => _document.Failures.Select(f => new FailureMessageAccessor(f)).ToList();

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity)
            => _document.Failures.Where(f => f.Severity == severity).Select(f => new FailureMessageAccessor(f)).ToList();

        /// <summary>
        /// This stub removes any message, errors included, unlike Revit, which throws when the
        /// message passed is not a warning.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor failure) => _document.Failures.Remove(failure.Message);

        public void DeleteAllWarnings() => _document.Failures.RemoveAll(f => f.Severity == FailureSeverity.Warning);

        public FailureSeverity GetSeverity() => _document.Failures.Select(f => f.Severity).DefaultIfEmpty(FailureSeverity.None).Max();
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }

        /// <summary>
        /// These three options are ignored in this stub, while Revit applies them to rollback and
        /// to how failures are shown to the user.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) => this;
    }
}
