/*
 * Runs the door and window opening processing inside Revit's external-event context one slice at a
 * time, so the progress window can update between slices. The view model builds one handler per
 * run, attaches its ExternalEvent through SetExternalEvent and raises it. Each Execute processes
 * at most BatchSize elements of the current variant in one transaction, then re-raises itself
 * through QueueNext. When a variant's list is exhausted, that same call assigns types, creates the
 * variant's schedule and moves to the next variant. RequestCancel only sets a flag that Execute
 * checks, and Finish closes the progress window whether the run completed or was cancelled.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Progress;
using Proem_MainClasses;
using Zalvovik;

namespace Proem
{
    public class ProemExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Elements per transaction: with 45 doors, the doors variant takes three Execute calls of
        /// 20, 20 and 5.
        /// </summary>
        private const int BatchSize = 20;

        private readonly ExternalCommandData _commandData;
        private readonly ProemUI _uiSettings;
        private readonly OperationProgressViewModel _progress;
        /// <summary>
        /// Only enabled variants are added, doors before windows, so _currentVariantIndex walks
        /// only the work actually requested.
        /// </summary>
        private readonly List<VariantState> _variants = new List<VariantState>();
        private readonly Proem_MainActions _actions = new Proem_MainActions();

        /// <summary>
        /// QueueNext needs this to re-raise; it stays null until SetExternalEvent, which Run calls
        /// before the first Raise.
        /// </summary>
        private ExternalEvent _externalEvent;
        private int _currentVariantIndex;
        /// <summary>
        /// Running total across all variants, used as the progress value; it is not reset when the
        /// next variant starts.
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
            // Sums only the enabled lists and treats a null list as empty: doors on with 45 and
            // windows off with 30 gives 45. Math.Max keeps the maximum at 1 or more when there is
            // nothing to process.
            _progress.ProgressMax = Math.Max(1, (uiSettings.doorsAction ? (doorList?.Count ?? 0) : 0) + (uiSettings.windowsAction ? (windowList?.Count ?? 0) : 0));
            _progress.ProgressText = "0 / " + _progress.ProgressMax;
            _progress.StatusText = "Подготовка к обработке";
        }

        public void SetExternalEvent(ExternalEvent externalEvent)
        {
            _externalEvent = externalEvent;
        }

        /// <summary>
        /// Sets the flag only: the running loop stops before its next element, the elements it has
        /// already done are committed, and Finish(true) runs before any further work.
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

            // Reached when Execute is raised after every variant has been handled.
            if (_currentVariantIndex >= _variants.Count)
            {
                Finish(false);
                return;
            }

            VariantState state = _variants[_currentVariantIndex];

            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // An empty list skips the batch and goes straight to type assignment and schedule
            // creation for this variant.
            if (state.Index < state.Elements.Count)
            {
                using (Transaction transactionBatch = new Transaction(doc, GetTransactionName(state.Variant)))
                {
                    transactionBatch.Start();
                    int processedInBatch = 0;

                    // Because the cancel flag is checked here, a cancel can stop the run
                    // mid-batch; the elements already processed in this batch are still committed
                    // below.
                    while (state.Index < state.Elements.Count && processedInBatch < BatchSize && !_cancelRequested)
                    {
                        // ProcessElement fills state.Complex and state.DictOfElements, which
                        // persist across Execute calls and are read by ApplyTypeAssignments once
                        // the whole list is done.
                        _actions.ProcessElement(doc, state.Elements[state.Index], state.Variant, state.Complex, state.DictOfElements);
                        state.Index++;
                        processedInBatch++;
                        _completedElements++;
                        _progress.Progress = _completedElements;
                        _progress.ProgressText = _completedElements + " / " + _progress.ProgressMax;
                        _progress.StatusText = GetStatusText(state);
                    }

                    transactionBatch.Commit();
                }
            }

            if (_cancelRequested)
            {
                Finish(true);
                return;
            }

            // Elements remain, so control goes back to Revit and the next batch runs on the next
            // raise.
            if (state.Index < state.Elements.Count)
            {
                QueueNext();
                return;
            }

            // Runs only after every element of this variant has been processed, so the assignment
            // sees the complete dictionary.
            using (Transaction transactionTypeAssignment = new Transaction(doc, "Назначение типов проемов"))
            {
                transactionTypeAssignment.Start();
                _actions.ApplyTypeAssignments(doc, state.DictOfElements, state.Complex, _uiSettings, state.Variant);
                transactionTypeAssignment.Commit();
            }

            _actions.CreateSchedule(_commandData, _uiSettings, state.Variant);

            _currentVariantIndex++;

            // The next variant's first batch runs on the next raise, not in this call.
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
            return "ProemExternalEventHandler";
        }

        /// <summary>
        /// Posts Raise to the current dispatcher at Background priority, so it runs after this
        /// Execute returns and after pending input and rendering; any exception from Raise is
        /// discarded.
        /// </summary>
        private void QueueNext()
        {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _externalEvent?.Raise();
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void Finish(bool cancelled)
        {
            _progress.CanCancel = false;
            // Clamped so the text never shows more than the maximum.
            _progress.ProgressText = Math.Min(_completedElements, _progress.ProgressMax) + " / " + _progress.ProgressMax;
            _progress.StatusText = cancelled ? "Обработка отменена" : "Обработка завершена";
            _progress.CloseWindow?.Invoke();

            if (cancelled)
            {
                TaskDialog.Show("Проемы", "Обработка проемов отменена пользователем.");
            }
        }

        /// <summary>
        /// Any variant other than "doors" gets the window transaction name.
        /// </summary>
        private static string GetTransactionName(string variant)
        {
            return string.Equals(variant, "doors") ? "Создание ведомости дверных проемов" : "Создание ведомости оконных проемов";
        }

        private static string GetStatusText(VariantState state)
        {
            string variantName = string.Equals(state.Variant, "doors") ? "двери" : "окна";
            return "Обработка: " + variantName + " " + state.Index + " / " + state.Elements.Count;
        }

        /// <summary>
        /// Per-variant cursor and accumulators that survive between Execute calls. Index marks the
        /// next element to process, and a null list becomes an empty one.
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
            public int Index { get; set; }
            public List<double> Complex { get; } = new List<double>();
            public Dictionary<ElementId, double> DictOfElements { get; } = new Dictionary<ElementId, double>();
        }
    }
}
