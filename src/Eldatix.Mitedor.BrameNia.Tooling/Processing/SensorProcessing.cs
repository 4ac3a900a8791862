/*
 * Base class for sensor pipelines. It keeps the input sources and a registry of the units that
 * subclasses build in their constructors. Each unit is keyed by the calling class name plus a
 * given name, and that key is also set as its Description. Units are kept in the order they were
 * added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public abstract class SensorProcessing : IDisposable, ISensorInputSource
    {
        public ISensorSource[] InputSource { get; }

        public Dictionary<string, IDataSource> ProcessingUnits { get; } = new Dictionary<string, IDataSource>();
        protected List<IDataSource> ProcessingSources { get; } = new List<IDataSource>();
        protected SensorProcessing(params ISensorSource[] inputSource)
        {
            InputSource = inputSource;
        }

        protected void AddProcessingUnit(string name, IDataSource dataSource)
        {
            // Frame 1 is the caller of this method. For example, PowerProcessing registering
            // batteryChargingDistinct gets the key PowerProcessing-batteryChargingDistinct.
            var callerName = new StackTrace().GetFrame(1).GetMethod().ReflectedType.Name;
            var keyName = callerName + "-" + name;
            
            // Dictionary.Add throws on a repeated key, so each name can be registered only once
            // per class.
            ProcessingUnits.Add(keyName, dataSource);
            dataSource.Description = keyName;

            ProcessingSources.Add(dataSource);
        }

        public void Dispose()
        {
            // Disposes in reverse, so units added later, which may read from earlier ones, go
            // first.
            for(var x =  ProcessingSources.Count - 1; x >= 0; x--)
                ProcessingSources[x].Dispose();
        }
    }
}
