/*
 * Tracks one or more sub-progress values for a single notification and folds them into one array
 * for display. Callers report through the Progress<double> handlers in Progresses, and each
 * handler stores its latest value in localProgressValues. OnProgressChanged then republishes
 * derived values into ProgressValues before raising ProgressChanged: the value of the step that
 * just reported in sequential mode, and the mean of all steps in summary mode. In sequential mode,
 * whichever handler reported last becomes CurrentProgressIndex, which raises
 * CurrentProgressIndexChanged when it changes.
 */
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class NotificationProgress : Notification
    {
        /// <summary>
        /// One handler per sub-progress, in index order; these are the objects handed out to
        /// callers.
        /// </summary>
        internal IProgress<double>[] Progresses { get; }

        /// <summary>
        /// Latest value from each handler, kept apart from ProgressValues because in sequential or
        /// summary mode ProgressValues holds derived slots rather than one slot per handler.
        /// </summary>
        private readonly double[] localProgressValues;

        /// <summary>
        /// Internal reporters that write the derived slots. Each one is null when its mode is off,
        /// so every use is guarded by IsSequential or IsSummaryProgress.
        /// </summary>
        private readonly IProgress<double> currentProgress;
        private readonly IProgress<double> totalProgress;

        private int _CurrentProgressIndex;
        public int CurrentProgressIndex
        {
            get => _CurrentProgressIndex;
            set
            {
                if (_CurrentProgressIndex != value)
                {
                    int oldValue = _CurrentProgressIndex;
                    _CurrentProgressIndex = value;
                    OnCurrentProgressIndexChanged(this, new(oldValue, value));
                }
            }
        }
        public event EventHandler<ValueChangedEventArgs<int>>? CurrentProgressIndexChanged;
        private void OnCurrentProgressIndexChanged(object? sender, ValueChangedEventArgs<int> eventArgs)
        {
            CurrentProgressIndexChanged?.Invoke(sender, eventArgs);
        }

        public int NumberOfProgresses { get; }
        public bool IsSummaryProgress { get; }
        public bool IsSequential { get; }

        /// <summary>
        /// The slot layout depends on the mode. Sequential mode puts the active step's value in
        /// slot 0, non-sequential mode gives one slot per handler, and summary mode appends one
        /// slot for the average. For n = 3, sequential plus summary gives [current, total], and
        /// non-sequential plus summary gives [p0, p1, p2, total].
        /// </summary>
        public double[] ProgressValues { get; }
        public event EventHandler? ProgressChanged;

        public TextWithArguments[] ProgressInfos { get; }

        public NotificationProgress(
            object sender,
            ulong id,
            string title,
            string message,
            NotificationPriority priority,
            Action<object, INotification> callbackAction,
            int numberOfProgresses,
            bool isSummaryProgress = true,
            bool isSequential = true,
            params object[] arguments) :
            base(sender, null, id, title, message, priority, callbackAction, arguments)
        {
            if (numberOfProgresses < 1)
            {
                throw new ArgumentException("At least one IProgress<double> is required.", nameof(numberOfProgresses));
            }

            NumberOfProgresses = numberOfProgresses;
            IsSummaryProgress = isSummaryProgress;
            IsSequential = isSequential;

            Progresses = new IProgress<double>[numberOfProgresses];
            localProgressValues = new double[numberOfProgresses];

            for (int i = 0; i < numberOfProgresses; i++)
            {
                // A for-loop variable is shared across iterations, so without this copy every
                // handler would write to index n.
                int iLocal = i;

                // Progress<double> posts this callback to the SynchronizationContext captured
                // here, or to the thread pool if there is none, instead of running it inside
                // Report.
                Progresses[i] = new Progress<double>((p) =>
                {
                    localProgressValues[iLocal] = p;
                    if (IsSequential)
                    {
                        CurrentProgressIndex = iLocal;
                    }
                    else
                    {
                        // ProgressValues is assigned later in the constructor, but the lambda
                        // reads the property only when it runs, which is after construction.
                        ProgressValues[iLocal] = p;
                    }
                    OnProgressChanged();
                });
            }

            // Counts the derived slots and hands out their indices in order: current first, then
            // total.
            var totalProgressValues = 0;

            if (isSequential)
            {
                var currentId = totalProgressValues++;

                currentProgress = new Progress<double>((p) =>
                {
                    ProgressValues[currentId] = p;
                });
            }
            else
            {
                // Non-sequential mode reserves slots 0..n-1 for the handlers, so a summary slot,
                // if there is one, lands at index n.
                totalProgressValues = numberOfProgresses;
            }

            if (isSummaryProgress)
            {
                var currentId = totalProgressValues++;

                totalProgress = new Progress<double>((p) =>
                {
                    ProgressValues[currentId] = p;
                });
            }

            ProgressValues = new double[totalProgressValues];
            ProgressInfos = new TextWithArguments[Math.Max(numberOfProgresses, totalProgressValues)]; // the callers name each progress (phases[i])
            for (int i = 0; i < ProgressInfos.Length; i++)
            {
                ProgressInfos[i] = TextWithArguments.Empty;
            }
        }

        private void OnProgressChanged()
        {
            if (IsSequential)
            {
                // CurrentProgressIndex was just set to the reporting handler, so this republishes
                // that step's own value.
                currentProgress.Report(localProgressValues[CurrentProgressIndex]);
            }

            if (IsSummaryProgress)
            {
                // The summary is the plain mean of the latest values. With n = 4 and values 1, 1,
                // 0.5 and 0, it reports 2.5 / 4 = 0.625.
                totalProgress.Report(localProgressValues.Sum() / NumberOfProgresses);
            }

            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
