namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Threading.Tasks;

    /// <summary>
    /// Records the outputs of recording sources into a data model (data points of each source held in memory,
    /// the buffered points of the pre-recording time included), and writes the data model as a cut file when stopped.
    /// </summary>
    public class DataModelRecorder
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private string? folder;
        private string? fileName;
        private BrameNiaDataModel? dataModel;

        /// <summary>
        /// Starts recording the data sources of <paramref name="recordingValues"/> into <paramref name="dataModel"/>;
        /// their descriptions are added to it. The cut file is written to <paramref name="folder"/> as
        /// <paramref name="fileName"/>.cut when the recording is stopped.
        /// </summary>
        public Task StartRecordAsync(string folder, string fileName, BrameNiaDataModel dataModel, params DataSourceDescriptionBundle[] recordingValues)
        {
            this.folder = folder;
            this.fileName = fileName;
            this.dataModel = dataModel;

            foreach (var recordingValue in recordingValues.Where(rv => rv?.Description?.DataSeriesId != null && rv.DataSource != null))
            {
                var description = recordingValue.Description;
                if (dataModel.DataSeries.ContainsKey(description.DataSeriesId!.Value))
                {
                    continue;
                }

                var recordingSource = recordingValue.DataSource.Value;
                description.UnderlyingDataTypeEnum ??= TypeToDataTypeConverter.GetDataType(recordingSource.InputSource.OutputType);

                var dataPoints = new List<IDataPoint>();
                dataModel.DataDescriptions.Add(description);
                dataModel.DataSeries.Add(description.DataSeriesId.Value, new Lazy<Task<IList<IDataPoint>>>(() => Task.FromResult<IList<IDataPoint>>(dataPoints)));
                subscriptions.Add(recordingSource.Output.Subscribe(dataPoint =>
                {
                    lock (dataPoints)
                    {
                        dataPoints.Add(dataPoint);
                    }
                }));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops recording, lets <paramref name="postProcess"/> complete the data model, then writes the cut file.
        /// </summary>
        public async Task StopRecordAsync(Func<BrameNiaDataModel, Task>? postProcess = null)
        {
            subscriptions.Clear();
            if (dataModel == null)
            {
                return;
            }

            if (postProcess != null)
            {
                await postProcess(dataModel).ConfigureAwait(false);
            }

            await dataModel.WriteToFileAsync(folder!, fileName).ConfigureAwait(false);
        }
    }
}
