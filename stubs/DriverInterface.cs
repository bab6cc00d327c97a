// Stand-in for the programmer framework's driver interface (DataIO.Viper.DriverInterface.Driver):
// the interfaces a driver implements and the types the framework hands it, with only the members
// that the driver, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace DataIO.Viper.DriverInterface.Driver;

public enum ErrorCodes {
    GENERIC,
    GENERICREPEAT,
    DEVICEID,
    VerifyERROR
}

public enum DriverReleaseStatus {
    Released
}

public enum ManufacturerList {
    Microchip
}

public enum ExecutionFlowType {
    Programming,
    Read
}

public enum DriverOperationType {
    Operation,
    MapRegion
}

public class DriverValidationError {
}

public interface IOperation {
    string Name { get; }
    bool Enabled { get; set; }
}

public interface IRun : IOperation {
    void Run();
}

/// <summary>
/// One piece of a region's data: Data holds Length bytes that start at slice SliceOffset.
/// </summary>
public interface IMultiSlice {
    byte[] Data { get; }
    long Length { get; }
    long SliceOffset { get; }
    long NumberOfSlices { get; }
}

/// <summary>
/// A slice of one-byte slices, as the framework hands a file's bytes to a region.
/// </summary>
public class MultiSlice : IMultiSlice {
    public MultiSlice(byte[] data, long sliceOffset) {
        Data = data;
        SliceOffset = sliceOffset;
    }

    public byte[] Data { get; }
    public long Length => Data.Length;
    public long SliceOffset { get; }
    public long NumberOfSlices => Data.Length;
}

public interface IConsumeDataV3 : IOperation {
    void BeginWrite(IMultiSlice slice);
    void EndWrite(IMultiSlice slice);
}

public interface IProduceDataV3 : IOperation {
}

public interface IRepeatDataV3 : IOperation {
}

public interface IMemoryRegion {
    Collection<IOperation> Operations { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public class MemoryRegionAttribute : Attribute {
    public MemoryRegionAttribute(string name) {
    }
}

public class MemorySubRange {
    public int MemoryRegionIndex { get; set; }
    public long StartByteOffset { get; set; }
    public long ByteLength { get; set; }
}

public class MemoryRange : MemorySubRange {
    public Stream UserDataStream { get; set; }
    public List<MemorySubRange> SubRangeIndexes { get; } = new List<MemorySubRange>();
}

public class DriverOperation {
    public DriverOperation(DriverOperationType type, IOperation operation, int[] regions) {
        Type = type;
        Operation = operation;
        Regions = regions;
    }

    public DriverOperationType Type { get; }
    public IOperation Operation { get; }
    public int[] Regions { get; }
}

public interface IDriverOperationQueue {
    Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
}

public interface IDriverJobChecksumOverride {
    string CalculateJobChecksum();
    string JobChecksumModeName { get; }
}

public interface ISTAPLAlgorithm {
    string[] GetFileExtensions();
    Tuple<bool, string> ValidateStaplFile(FileStream file);
    string[] GetAvailableActions();
    string[] GetUserSelectedActions();
    void SetUserSelectedActions(string[] actions);
    void ClearActions();
}

public interface IDriverOneTimeInit {
    void OneTimeInit();
}
