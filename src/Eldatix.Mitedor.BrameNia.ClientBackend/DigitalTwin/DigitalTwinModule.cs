/*
 * Turns live lathe data into a component digital twin. Each U-axis position sample is resampled
 * once per estimated spindle revolution and appended to the latest machine operation. Each strain
 * reading has a drifting baseline subtracted and is interpolated onto those same revolution times.
 * Every filled step then cuts the workpiece profile and publishes a cutting-edge position. The
 * calls must come in order: NewPart or LoadPart builds componentTwin, NewOperation appends an
 * operation, and IsOperationEnabled starts or stops the handlers, which share the iteration fields
 * below. The remaining methods read and write stored parts, operations, inserts and materials
 * through ComponentTwinLoadSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using System.Threading;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class DigitalTwinModule
    {

        private ICurrentToolService toolService;
        private IMachineManagerCpc1 machine;
        private readonly IDataModelRecorderService recorderService;
        private IStrainSource strainSource;
        /// <summary>
        /// Gets one entry per revolution step filled by the strain handler, taken from the
        /// operation's InsertPosition after the profile is cut.
        /// </summary>
        public readonly DataSource<Tuple<double, double>> cuttingEdgePosition;
        /// <summary>
        /// Replaced by NewPart and LoadPart and null until one of them runs; StartDigitalTwin
        /// subscribes the handlers only when it holds at least one operation.
        /// </summary>
        public ComponentTwin componentTwin;
        /// <summary>
        /// Built from componentTwin when adaptive limits are switched on and reference parts exist,
        /// and set to null when they are switched off.
        /// </summary>
        public AdaptiveLimits adaptiveLimits;

        // iteration variables
        private List<double> startTimes = new List<double>(); // used to offset time array from each new machine operation
        /// <summary>
        /// UTC instant set when an operation is enabled; both handlers measure sample times in
        /// seconds since it.
        /// </summary>
        private DateTime timeReference = new DateTime();
        /// <summary>
        /// Set to true by StartDigitalTwin so that the first sample after a start seeds the
        /// averages and the histories.
        /// </summary>
        private bool isFirstMachine;
        private bool isFirstStrain;
        private double oldstrain0 = 0.0;
        private double oldstrain1 = 0.0;
        /// <summary>
        /// Previous strain sample, offset-corrected, used as the left end of the linear
        /// interpolation.
        /// </summary>
        private double oldStrainTime = 0.0;
        /// <summary>
        /// Count of strain steps written for the current operation; after the first strain it is at
        /// least 1, and TimeHistory[strainCount-1] is the step the handler tries to fill next.
        /// </summary>
        private int strainCount = 0;
        private double oldPositionU = 0.0;
        private double oldPositionW = 0.0;
        private double oldPositionTime = 0.0;
        /// <summary>
        /// Count of revolution steps added to TimeHistory since the operation began; the strain
        /// loop never runs past it.
        /// </summary>
        private int rotationCount = 0;
        private double rotationNextTime = 0.0;
        /// <summary>
        /// Sets both the window of the three moving averages and how many copies of the first
        /// sample prefill them; a change takes effect only when StartDigitalTwin recreates the
        /// averages.
        /// </summary>
        public int averagingsize = 25;
        /// <summary>
        /// Smoothed spindle frequency in revolutions per second, which sets the length of each time
        /// step.
        /// </summary>
        private SignalProcessingFunctionsDT.MovingAverage rotationFreqAverage;
        /// <summary>
        /// Per-channel strain baselines, updated only while the tool is out of cut and subtracted
        /// from every raw reading.
        /// </summary>
        private SignalProcessingFunctionsDT.MovingAverage strainOffset0;
        private SignalProcessingFunctionsDT.MovingAverage strainOffset1;


        public DigitalTwinModule(IMachineManagerCpc1 machineManager, ICurrentToolService currentToolService, IDataModelRecorderService recorderService)
        {
            this.toolService = currentToolService;
            this.machine = machineManager;
            this.recorderService = recorderService;
            this.cuttingEdgePosition = new DataSource<Tuple<double, double>>();
        }


        
        /// <summary>
        /// Runs for each U position sample. When the sample time passes rotationNextTime, it
        /// records the averaged rpm and a W/U position interpolated to that time, then advances by
        /// one revolution period. For example, 600 rpm gives 10 rev/s, so steps fall 0.1 s apart.
        /// </summary>
        void NewUPositionReceived(LongIndexedValue<double> indexedValue)
        {
            DateTime time = DateTime.FromBinary(indexedValue.Index);
            double U = indexedValue.Value;
            // Enumerable.First throws when no axis has the name, so the model must contain "W1"
            // and "SP1".
            double W = machine.Model.Axes.Where((Axis a) => a.Name == "W1").First().PositionSource.Output;
            double speed = machine.Model.Axes.Where((Axis a) => a.Name == "SP1").First().SpeedSource.Output;
            double timeSec = (time-timeReference).TotalSeconds;
            // Converts rpm to revolutions per second.
            double rotFreq = speed/60;
            List<MachineOperation> machineOperations = componentTwin.machineOperations;
            if (machineOperations == null || machineOperations.Count == 0) { return; } // if there is no operation nothing should happen

            MachineOperation machineOperation = machineOperations[machineOperations.Count - 1];

            // fill rotation average if it is first round
            if (isFirstMachine)
            {
                // Fills the window with copies of the first frequency so the first step length
                // rests on it.
                for (int i = 0; i < averagingsize; i++)
                {
                    rotationFreqAverage.AddSample(rotFreq);
                }
                startTimes.Add(timeSec);  // set starttime when data from machine is recieved
                // The value is zero only when the startTimes entry added on the line above is
                // element 0.
                machineOperation.machineData.TimeHistory.Add(timeSec - startTimes[0]); // first time value in simulation is zero sec
                machineOperation.machineData.PositionHistory.Add(new Tuple<double, double>(W, U));
                // The 3 rev/s floor limits the first step to 1/3 s; with the spindle stopped (0
                // rpm), dt is 0.333 s.
                double dt = 1.0 / Math.Max(rotationFreqAverage.Average, 3.0);
                rotationNextTime = timeSec + dt;
                isFirstMachine = false;
                rotationCount++;
            }

            // At most one step is added per sample, even when the gap between samples spans
            // several revolution periods.
            if (timeSec >= rotationNextTime)
            {
                machineOperation.machineData.RpmHistory.Add(rotationFreqAverage.Average*60.0);
                // This is the fraction of the way from the previous sample to this one. Example:
                // previous at 1.00 s with U=10, now 1.20 s with U=12, step at 1.05 s gives 0.25
                // and iU=10.5. Tuples are stored as (W, U).
                double dPos = (rotationNextTime - oldPositionTime) / (timeSec - oldPositionTime);
                double iU = oldPositionU + (U - oldPositionU) * dPos;
                double iW = oldPositionW + (W - oldPositionW) * dPos;
                machineOperation.machineData.PositionHistory.Add(new Tuple<double, double>(iW, iU));
                // The floor of 2 rev/s caps later steps at 0.5 s.
                double dt = 1.0 / Math.Max(rotationFreqAverage.Average, 2.0);
                rotationNextTime += dt;
                rotationCount++;
                // The strain handler resamples onto these TimeHistory values, so each entry added
                // here opens one strain slot.
                machineOperation.machineData.TimeHistory.Add(rotationNextTime-startTimes[0]);
            }

            // Kept as the left end of the next interpolation.
            oldPositionU  = U;
            oldPositionW  = W;
            oldPositionTime = timeSec;

            // The sample is added after the step check, so it affects the next period rather than
            // the current one.
            rotationFreqAverage.AddSample(rotFreq);
        }



        /// <summary>
        /// Runs when strain channel 0 is invalidated and reads both channels. It removes the
        /// baselines and then, for every revolution step whose time has passed, interpolates the
        /// strain, cuts the profile and publishes the edge position.
        /// </summary>
        private void StrainSource_Invalidated(object sender, IndexedInvalidateEventArgs e)
        {
            if (strainSource == null) { return; }
            double strain0 = strainSource.Channels[0].Output;
            double strain1 = strainSource.Channels[1].Output;

            List<MachineOperation> machineOperations = componentTwin.machineOperations;
            if (machineOperations == null || machineOperations.Count == 0) { return; } // if there is no operation nothing should happen

            MachineOperation machineOperation = machineOperations[machineOperations.Count - 1];

            // Converted to UTC to match timeReference, which is set from a UTC value.
            DateTime time = DateTime.FromBinary(e.Index.Value).ToUniversalTime();
            double timeSec = (time - timeReference).TotalSeconds;
            // Stops once the strain entries are as many as the time steps, so strain never gets
            // ahead of the machine data.
            if (machineOperation.machineData.TimeHistory.Count <= machineOperation.sensorData.Strain.Count ) { return; }
            if (isFirstStrain)
            {
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "first strain recieved: {0}", timeSec);
                }
                // Prefilling with the first reading makes the first offset-corrected strain zero.
                for (int i = 0; i < averagingsize; i++)
                {
                    strainOffset0.AddSample(strain0);
                    strainOffset1.AddSample(strain1);
                }
                // On a fresh operation strainCount is 0, so this opening slot sits at the first
                // time step with zero strain and zero chip geometry.
                machineOperation.sensorData.Time.Add(machineOperation.machineData.TimeHistory[strainCount]);
                machineOperation.sensorData.Strain.Add(new Tuple<double, double>(0.0, 0.0));
                machineOperation.Chipgeometry.Add(new Tuple<double, double>(0.0, 0.0));
                isFirstStrain = false;
                strainCount++;
            }
            // While the tool is in cut the baselines stay fixed, so cutting load is not absorbed
            // into the offset.
            if (!machineOperation.InCutChip() && !machineOperation.InCutForce()) // if we are not cutting update offset
            {
                strainOffset0.AddSample(strain0);
                strainOffset1.AddSample(strain1);
            }
            double newtime = timeSec;
            double new0 = (strain0 - strainOffset0.Average);
            double new1 = (strain1 - strainOffset1.Average);


            // Catches up every step whose time the current sample has reached, bounded by
            // rotationCount. TimeHistory is relative to startTimes[0], so that value is added back
            // to compare it in timeReference seconds.
            while (newtime - startTimes[0] >= machineOperation.machineData.TimeHistory[strainCount-1] && strainCount < rotationCount)
            {
                // time is in machine time. 
                double dTime = (machineOperation.machineData.TimeHistory[strainCount-1] + startTimes[0] - oldStrainTime) / (newtime - oldStrainTime);
                // Throws when the target step is not before the current sample.
                if (dTime >= 1.0) { throw new ArgumentOutOfRangeException(); }
                double istrain0 = oldstrain0 + (new0 - oldstrain0) * dTime;
                double istrain1 = oldstrain1 + (new1 - oldstrain1) * dTime;
                machineOperation.sensorData.Time.Add(machineOperation.machineData.TimeHistory[strainCount - 1]);
                machineOperation.sensorData.Strain.Add(new Tuple<double, double>(istrain0, istrain1));

                machineOperation.CutFromProfile();
                strainCount++;
                // Copying the machined profile back lets the next NewOperation start from the
                // material already removed.
                componentTwin.internalProfile = machineOperation.machinedProfile;
                cuttingEdgePosition.AddData(machineOperation.InsertPosition());
            }
            // Offset-corrected values are stored, so interpolation stays in baseline-free units.
            oldStrainTime = newtime;
            oldstrain0 = new0;
            oldstrain1 = new1;
        }

        /// <summary>
        /// Raised with a null sender after changes to the twin, the operation state, the limits or
        /// the stored lists.
        /// </summary>
        public event EventHandler TwinChanged;
        private void RaiseTwinChanged()
        {
            this.TwinChanged?.Invoke(null,EventArgs.Empty);
        }

        private bool _IsDigitalTwinEnabled;
        /// <summary>
        /// The setter acts only on a real change: true subscribes the handlers and false
        /// unsubscribes them.
        /// </summary>
        public bool IsDigitalTwinEnabled {
            get
            {
                return _IsDigitalTwinEnabled;
            }
            set 
            {
                if (_IsDigitalTwinEnabled != value)
                {
                    _IsDigitalTwinEnabled = value;
                    if (value) {
                        StartDigitalTwin();
                    } else {
                        StopDigitalTwin();
                    }
                }
            }
        }
        private bool _IsAdaptiveLimitsEnabled;
        /// <summary>
        /// Turning this on without a twin that has reference parts sets the flag but builds no
        /// limits and raises no event.
        /// </summary>
        public bool IsAdaptiveLimitsEnabled
        {
            get
            {
                return _IsAdaptiveLimitsEnabled;
            }
            set
            {
                if (_IsAdaptiveLimitsEnabled != value)
                {
                    _IsAdaptiveLimitsEnabled = value;
                    if (value) {
                        if (componentTwin != null && componentTwin.referenceParts.Count > 0)
                        {
                            adaptiveLimits = new AdaptiveLimits(componentTwin);
                            RaiseTwinChanged();
                        }
                    } else {
                        adaptiveLimits = null;
                        RaiseTwinChanged();
                    }
                }
            }
        }

        /// <summary>
        /// When the item already exists under that component name, the current twin stays as it is
        /// and no event is raised.
        /// </summary>
        public void NewPart(string WPNameString, string WPItemString, WorkpieceMaterial materialType, double WPDia, double WPLength, double resolution)
        {
            List<string> existingParts = ComponentTwinLoadSave.GetPartList(WPNameString);
            if (existingParts.Contains(WPItemString))
            {
                return;
            }
            componentTwin = new ComponentTwin(WPNameString, WPItemString, materialType, WPDia, WPLength, resolution);
            RaiseTwinChanged();
        }

        public void LoadPart(string component, string item, string operation)
        {
            componentTwin = ComponentTwinLoadSave.LoadComponent(component, item, operation);
            RaiseTwinChanged();
        }

        public void SaveOperation()
        {
            ComponentTwinLoadSave.SaveCurrentOperation(this.componentTwin);
        }

        /// <summary>
        /// Records the current part as a reference and saves the whole component; these reference
        /// parts are what adaptive limits are built from.
        /// </summary>
        public void AddToReference()
        {
            componentTwin.referenceParts.Add(componentTwin.PartNo);
            ComponentTwinLoadSave.SaveComponent(componentTwin);
        }
        /// <summary>
        /// Reads the stored list, appends the insert and writes the list back, so each call adds
        /// one entry even for a repeated insert.
        /// </summary>
        public void AddInsertToList(CuttingInsert insert)
        {
            List<CuttingInsert> inserts = ComponentTwinLoadSave.LoadAvailableInserts();
            inserts.Add(insert);
            ComponentTwinLoadSave.SaveAvailableInserts(inserts);
            RaiseTwinChanged();
        }

        public void AddMaterialToList(WorkpieceMaterial material)
        {
            List<WorkpieceMaterial> materials = ComponentTwinLoadSave.LoadAvailableMaterials();
            materials.Add(material);
            ComponentTwinLoadSave.SaveAvailableMaterials(materials);
            RaiseTwinChanged();
        }

        public List<string> ComponentNameList()
        {
            return ComponentTwinLoadSave.GetComponentList();
        }

        public List<string> PartNameList (string componentName)
        {
            return ComponentTwinLoadSave.GetPartList(componentName);
        }

        public List<string> OperationNameList ( string componentName, string partName )
        {
            return ComponentTwinLoadSave.GetOperationList(componentName, partName);
        }

        /// <summary>
        /// Numbers entries from 1, for example "1: name", matching the 1-based index that
        /// LoadInsert takes.
        /// </summary>
        public List<string> InsertNameList ()
        {
            List<CuttingInsert> insert = ComponentTwinLoadSave.LoadAvailableInserts();
            List<string> lstring = new List<string>();
            int i = 0;
            foreach (CuttingInsert item in insert)
            {
                i++;
                lstring.Add(i.ToString() + ": " + item.Name);
            }
            return lstring;
        }

        public List<CuttingInsert> InsertList()
        {
            return ComponentTwinLoadSave.LoadAvailableInserts();
        }

        /// <summary>
        /// Reloads the stored list on every call. i must be between 1 and the count, and the
        /// profile is rebuilt with the same argument that NewInsert uses.
        /// </summary>
        public CuttingInsert LoadInsert(int i)
        {
            List<CuttingInsert> insert = ComponentTwinLoadSave.LoadAvailableInserts();
            if (i <= 0 || i > insert.Count) { throw new ArgumentOutOfRangeException(); }
            CuttingInsert ins = insert[i - 1];
            ins.CreateProfile(ins.NoseRadius/10.0);
            return ins;
        }

        public CuttingInsert NewInsert (string name, double noseRadius, double alfa, double beta)
        {
            CuttingInsert I = new CuttingInsert(name, noseRadius, alfa, beta);
            I.CreateProfile(noseRadius / 10.0);
            return I;
        }

        public List<string> MaterialNameList()
        {
            List<WorkpieceMaterial> material = ComponentTwinLoadSave.LoadAvailableMaterials();
            List<string> lstring = new List<string>();
            int i = 0;
            foreach (WorkpieceMaterial item in material)
            {
                i++;
                lstring.Add(i.ToString() + ": " + item.Name);
            }
            return lstring;
        }

        public List<WorkpieceMaterial> MaterialList()
        {
            return ComponentTwinLoadSave.LoadAvailableMaterials();
        }

        /// <summary>
        /// Same 1-based index as MaterialNameList; values outside 1 to the count throw.
        /// </summary>
        public WorkpieceMaterial LoadMaterial(int i)
        {
            List<WorkpieceMaterial> material = ComponentTwinLoadSave.LoadAvailableMaterials();
            if (i <= 0 || i > material.Count) { throw new ArgumentOutOfRangeException(); }
            return material[i - 1];
        }

        public WorkpieceMaterial NewMaterial(string name, double kc1, double mc, double mu, double ktS, double krS )
        {
            return new WorkpieceMaterial( name,  kc1,  mc,  mu,  ktS,  krS );
        }

        /// <summary>
        /// Resets the interpolation counters so that strain and rotation steps restart at zero for
        /// the new operation. The operation starts from the twin's current internalProfile, and
        /// nothing happens when there is no twin.
        /// </summary>
        public void NewOperation(string operationNameString, Tuple<double,double> toolOffset, Tuple<double, double> workPieceOffset, CuttingInsert insert)
        {
            ToolSense toolsense = new ToolSense("", new StrainGaugeCalibration());
            if (componentTwin == null) { return; }
            oldPositionTime = 0.0;
            oldStrainTime = 0.0;
            rotationCount = 0;
            strainCount = 0;
            componentTwin.machineOperations.Add(new MachineOperation(operationNameString, toolOffset, workPieceOffset, toolsense, insert, componentTwin.internalProfile));
            RaiseTwinChanged();
        }

        private bool _IsOperationEnabled;
        /// <summary>
        /// The setter does nothing while there is no twin or the twin has no operation.
        /// </summary>
        public bool IsOperationEnabled
        {
            get
            {
                return _IsOperationEnabled;
            }
            set
            {
                if (_IsOperationEnabled != value)
                {
                    if (componentTwin != null && (componentTwin.machineOperations.Count > 0))
                    {
                        if (value)
                        {
                            timeReference = DateTime.Now.ToUniversalTime();
                            MachineOperation machineOperation = componentTwin.machineOperations[componentTwin.machineOperations.Count - 1];
                            // StartTime is set only when the operation lists exactly one cut file,
                            // while timeReference is reset on every enable.
                            if (machineOperation.cutFileNames.Count == 1)
                            {
                                timeReference = DateTime.Now.ToUniversalTime();
                                machineOperation.StartTime = timeReference;
                            }
                                
                            // Starting the handlers happens before the flag is set and the event
                            // is raised.
                            IsDigitalTwinEnabled = true;
                            _IsOperationEnabled = true;
                            RaiseTwinChanged();
                        } 
                        else 
                        {
                            // Handlers are stopped before the operation is saved, so no sample can
                            // change it during the save.
                            IsDigitalTwinEnabled = false;
                            _IsOperationEnabled = false;
                            SaveOperation();
                            RaiseTwinChanged();
                        }
                     }
                } else {
                    _IsOperationEnabled = false;
                }
            }
        }

        public MachineOperation LoadOperation(string component, string item, string operation, Tuple<double[],double[]> profile )
        {
            return ComponentTwinLoadSave.LoadOperation( component, item, operation, profile, 25 );
        }


        /// <summary>
        /// Needs the connected tool to be a SilentToolsPlusTool and returns otherwise, leaving
        /// IsDigitalTwinEnabled true with nothing subscribed. The averages are recreated only when
        /// missing or when the latest operation has no time steps yet, so a resumed operation keeps
        /// its smoothing.
        /// </summary>
        void StartDigitalTwin()
        {
            if (toolService.CurrentTool.ConnectedTool is Eldatix.Mitedor.BrameNia.Tooling.SilentTools.SilentToolsPlusTool)
            {
                strainSource = (toolService.CurrentTool.ConnectedTool as Eldatix.Mitedor.BrameNia.Tooling.SilentTools.SilentToolsPlusTool).LoadAndDeflectionSource;
            }
            else { return; }
            if (componentTwin == null || componentTwin.machineOperations == null) { return; }
            if (componentTwin.machineOperations.Count == 0) { return; }
            if (componentTwin.machineOperations[componentTwin.machineOperations.Count-1].machineData.TimeHistory.Count == 0 || rotationFreqAverage == null || strainOffset0 == null || strainOffset1 == null)
            {
                rotationFreqAverage = new SignalProcessingFunctionsDT.MovingAverage(averagingsize);
                strainOffset0 = new SignalProcessingFunctionsDT.MovingAverage(averagingsize);
                strainOffset1 = new SignalProcessingFunctionsDT.MovingAverage(averagingsize);
            }
            // Each start re-seeds the averages and histories from its first samples.
            isFirstMachine = true;
            isFirstStrain = true;
            if (strainSource!=null)
            {
                // Only channel 0 triggers the handler, which then reads both channels.
                this.strainSource.Channels[0].Invalidated += StrainSource_Invalidated;
            }
            // This subscription ends when StopDigitalTwin cancels cts.
            machine.Model.Axes[0].PositionSource.WithIndex().Subscribe(this.NewUPositionReceived, cts.Token);
        }
        void StopDigitalTwin()
        {
            // Cancels the position subscription and replaces the token source so the next start
            // gets a live token.
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
            if (this.strainSource != null)
            {
                this.strainSource.Channels[0].Invalidated -= StrainSource_Invalidated;
            }
        }
        /// <summary>
        /// Shared by StartDigitalTwin and StopDigitalTwin to end the position subscription.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
    }
}
