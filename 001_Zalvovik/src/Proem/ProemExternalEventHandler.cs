/*
 * Processes the chosen door and window element lists in batches of 20 across repeated Revit
 * external-event callbacks, so the progress window can update between batches. Each enabled
 * variant, doors first and then windows, keeps its own cursor and the collections that are passed
 * to every element call. Execute runs one batch in a transaction and, while elements remain,
 * queues another raise of the same event. Once a variant is exhausted it applies type assignments,
 * creates the schedule and moves on. SetExternalEvent must be called before Execute can queue
 * itself again, and a cancel flag is checked before, during and after each batch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Progress;
using Proem_MainClasses;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Proem
{
    public class ProemExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Number of elements handled per Execute call. Each batch is committed in its own
        /// transaction. For example, 45 doors take three calls, with batches of 20, 20 and 5.
        /// </summary>
        private const int BatchSize = 20;

        private readonly ExternalCommandData _commandData;
        private readonly ProemUI _uiSettings;
        private readonly OperationProgressViewModel _progress;
        private readonly Proem_MainActions _actions = new Proem_MainActions();
        /// <summary>
        /// Holds only the variants enabled in the settings, in the order doors then windows.
        /// </summary>
        private readonly List<VariantState> _variants = new List<VariantState>();

        private ExternalEvent _externalEvent;
        /// <summary>
        /// Points into _variants. Execute only reads a variant while this index is below Count.
        /// </summary>
        private int _currentVariantIndex;
        /// <summary>
        /// A running total across all variants that drives the progress bar, so the window count
        /// continues from the door count rather than restarting at zero.
        /// </summary>
        private int _completedElements;
        private bool _cancelRequested;

        public ProemExternalEventHandler(
            ExternalCommandData commandData,
            ProemUI uiSettings,
            List<ElementId> doorList,
            List<ElementId> windowList,
            OperationProgressViewModel progress)
        {
            _commandData = commandData;
            _uiSettings = uiSettings;
            _progress = progress;

            if (uiSettings.doorsAction)
            {
                _variants.Add(new VariantState("doors", doorList));
            }

            if (uiSettings.windowsAction)
            {
                _variants.Add(new VariantState("windows", windowList));
            }

            _progress.Progress = 0;
            // Only enabled lists are counted, and a null list counts as 0. For example, 12 doors
            // and 30 windows give 42. Math.Max keeps the maximum at least 1, so an empty selection
            // shows "0 / 1".
            _progress.ProgressMax = Math.Max(
                1,
                (uiSettings.doorsAction ? (doorList?.Count ?? 0) : 0) +
                (uiSettings.windowsAction ? (windowList?.Count ?? 0) : 0));
            _progress.ProgressText = $"0 / {_progress.ProgressMax}";
            _progress.StatusText = "Подготовка к обработке";
        }

        public void SetExternalEvent(ExternalEvent externalEvent)
        {
            _externalEvent = externalEvent;
        }

        /// <summary>
        /// Only sets the flag. The batch loop checks it before each element, and the next check in
        /// Execute then ends the run as cancelled.
        /// </summary>
        public void RequestCancel()
        {
            _cancelRequested = true;
            _progress.StatusText = "Отмена будет выполнена после текущей порции";
        }

        public void Execute(UIApplication app)
        {
            if (_cancelRequested)
            {
                Finish(true);
                return;
            }

            // Reached once all variants are done, and at once when _variants is empty, and it ends
            // the run normally.
            if (_currentVariantIndex >= _variants.Count)
            {
                Finish(false);
                return;
            }

            VariantState state = _variants[_currentVariantIndex];
            Document doc = app.ActiveUIDocument.Document;

            // A variant with no elements left, such as an empty list, skips the batch transaction
            // and goes straight to type assignment and schedule creation.
            if (state.Index < state.Elements.Count)
            {
                using (Transaction parameterTransaction = new Transaction(doc, GetTransactionName(state.Variant)))
                {
                    parameterTransaction.Start();
                    int processedInBatch = 0;

                    while (state.Index < state.Elements.Count &&
                           processedInBatch < BatchSize &&
                           !_cancelRequested)
                    {
                        _actions.ProcessElement(
                            doc,
                            state.Elements[state.Index],
                            state.Variant,
                            state.Complex,
                            state.DictOfElements);

                        // Index advances only after the element is processed, so the next Execute
                        // resumes at the first unprocessed element.
                        state.Index++;
                        processedInBatch++;
                        _completedElements++;

                        _progress.Progress = _completedElements;
                        _progress.ProgressText = $"{_completedElements} / {_progress.ProgressMax}";
                        _progress.StatusText = GetStatusText(state);
                    }

                    // Commit runs even when cancellation stopped the loop early, so the elements
                    // already processed in this batch are kept.
                    parameterTransaction.Commit();
                }
            }

            // Cancelling after a batch skips type assignment and schedule creation for the current
            // variant.
            if (_cancelRequested)
            {
                Finish(true);
                return;
            }

            // Elements remain, so this call returns without assigning types and another raise
            // continues the variant.
            if (state.Index < state.Elements.Count)
            {
                QueueNext();
                return;
            }

            // Runs once per variant, after its last batch, using the Complex and DictOfElements
            // that were passed through every ProcessElement call.
            using (Transaction typeTransaction = new Transaction(doc, "Назначение типов проемов"))
            {
                typeTransaction.Start();
                _actions.ApplyTypeAssignments(doc, state.DictOfElements, state.Complex, _uiSettings, state.Variant);
                typeTransaction.Commit();
            }

            _actions.CreateSchedule(_commandData, _uiSettings, state.Variant);
            _currentVariantIndex++;

            // The next variant starts in a fresh raise rather than inside this callback.
            if (_currentVariantIndex < _variants.Count)
            {
                _progress.StatusText = GetStatusText(_variants[_currentVariantIndex]);
                QueueNext();
                return;
            }

            Finish(false);
        }

        public string GetName()
        {
            return nameof(ProemExternalEventHandler);
        }

        private void QueueNext()
        {
            // The Raise is posted at Background priority instead of being made directly. It
            // therefore runs after this callback returns and after pending higher-priority
            // dispatcher work, such as progress-window rendering.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    try
                    {
                        _externalEvent?.Raise();
                    }
                    catch
                    {
                    }
                }));
        }

        /// <summary>
        /// Math.Min clamps the displayed count to ProgressMax. The dialog box appears only on
        /// cancellation.
        /// </summary>
        private void Finish(bool cancelled)
        {
            _progress.CanCancel = false;
            _progress.ProgressText = $"{Math.Min(_completedElements, _progress.ProgressMax)} / {_progress.ProgressMax}";
            _progress.StatusText = cancelled ? "Обработка отменена" : "Обработка завершена";
            _progress.CloseWindow?.Invoke();

            if (cancelled)
            {
                TaskDialog.Show("Проемы", "Обработка проемов отменена пользователем.");
            }
        }

        private static string GetTransactionName(string variant)
        {
            // Any variant other than "doors" gets the window transaction name.
            return variant == "doors"
                ? "Создание ведомости дверных проемов"
                : "Создание ведомости оконных проемов";
        }

        private static string GetStatusText(VariantState state)
        {
            string title = state.Variant == "doors" ? "двери" : "окна";
            return $"Обработка: {title} {state.Index} / {state.Elements.Count}";
        }

        /// <summary>
        /// Per-variant progress. A null element list becomes an empty list, so the Count and index
        /// checks in Execute work unchanged.
        /// </summary>
        private class VariantState
        {
            public VariantState(string variant, List<ElementId> elements)
            {
                Variant = variant;
                Elements = elements ?? new List<ElementId>();
            }

            public string Variant { get; }
            public List<ElementId> Elements { get; }
            /// <summary>
            /// These collections live for the whole variant and persist across batches, because
            /// each ProcessElement call and the final ApplyTypeAssignments receive the same
            /// instances.
            /// </summary>
            public List<double> Complex { get; } = new List<double>();
            public Dictionary<ElementId, double> DictOfElements { get; } = new Dictionary<ElementId, double>();
            public int Index { get; set; }
        }
    }
}
