// Stand-in for the programmer framework's AlgoBase.BaseAlgo: the device description a driver fills,
// the lists and operations the framework reads back, and the helpers drivers call.
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase;

public abstract class BaseAlgo {
    public string Name { get; set; }
    public string DriverFeature { get; set; }
    public DriverReleaseStatus ReleaseStatus { get; set; }
    public int AlgoTypeVersion { get; set; }
    public int Version { get; set; }
    public int AlgoFlavor { get; set; }
    public ManufacturerList Manufacturer { get; set; }
    public int DeviceId { get; set; }
    public string MemorySize { get; set; }
    public string Keywords { get; set; }
    public string DeviceMenuName { get; set; }
    public string PartNamesString { get; set; }
    public string DevicePackage { get; set; }
    public string AdapterListString { get; set; }
    public string FootNotes { get; set; }
    public VoltageLevels CoreVoltageLevels { get; set; }
    public VoltageLevels IoVoltageLevels { get; set; }
    public string DriverId { get; set; }
    public byte[] ChipId { get; set; }
    public Enum JobProcessEnum { get; set; }
    public string[] PinResourceFilter { get; set; }
    public AlgoVersioning AlgoVersioning { get; set; }
    public List<string> AdapterIds { get; set; }
    public List<string> PartNames { get; set; }

    /// <summary>
    /// The socket this driver instance serves; the framework sets it before Init.
    /// </summary>
    public int DutId { get; set; }

    /// <summary>
    /// The FPGA API of the socket's card; the framework sets it before Init.
    /// </summary>
    public IAlgoFpgaMB3_V03 FpgaApi { get; set; }
    public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

    public IRun PowerUp { get; set; }
    public IRun PowerDown { get; set; }
    public List<IRun> PreRegionOperations { get; } = new List<IRun>();
    public List<IRun> PostRegionOperations { get; } = new List<IRun>();
    public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();

    /// <summary>
    /// The job's data, filled by the framework from the user's file.
    /// </summary>
    public List<MemoryRange> MemoryRanges { get; } = new List<MemoryRange>();

    public abstract void Init();
    public abstract bool DoContinuityTest();
    public abstract bool DoEmptySocketTest();
    public abstract string CollectDeviceInfo();

    /// <summary>
    /// Joins the four numbers that tell one driver from another, e.g. "53915.5.1.0".
    /// </summary>
    public static string CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor) {
        return $"{deviceId}.{version}.{algoTypeVersion}.{algoFlavor}";
    }

    public static List<string> CreateAdapterListFromAdapterString(string adapters) {
        return SplitList(adapters);
    }

    public static List<string> CreatePartNamesListFromPartNamesString(string partNames) {
        return SplitList(partNames);
    }

    private static List<string> SplitList(string commaList) {
        return commaList.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }
}
