/*
 * Holds a program name and three histories: times, rpm values and two-coordinate positions. The
 * constructor starts each list empty, so callers can append without a null check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class MachineData
    {
        public string ProgramName { get; set; }
        public List<double> TimeHistory { get; set; }
        public List<double> RpmHistory { get; set; }
        public List<Tuple<double,double>> PositionHistory { get; set; }


        public MachineData()
        {
            TimeHistory = new List<double>();
            RpmHistory = new List<double>();
            PositionHistory = new List<Tuple<double,double>>();
        }
    }
}
