/*
 * A serializable settings object passed to each STAPL operation. The constructor sets AlgoRef,
 * IsDebug, DutId and JobProcess explicitly, and leaves TimeOut, DeviceJtagId and the voltage
 * levels at their type defaults.
 */
using System;
using AlgoPhy;

namespace AlgoStapl;

[Serializable]
public class AlgoStaplParameters {

    public AlgoStaplParameters() {
        AlgoRef = null;
        IsDebug = false;
        DutId = 0;
        JobProcess = 0;
    }

    public AlgoPhy.VoltageLevels IoVoltageLevels;

    public AlgoPhy.VoltageLevels CoreVoltageLevels;

    public AlgoStaplPlayer AlgoRef { get; set; }

    public bool IsDebug { get; set; }

    public int DutId { get; set; }

    public int JobProcess { get; set; }

    public int TimeOut { get; set; }

    public uint DeviceJtagId { get; set; }
}
