// Stand-in for the programmer framework's DataIO.Viper.DriverBase.Driver.MemoryRegionV4: a region
// that holds its operations. The framework uses the layout arguments; nothing here does.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver;

public class MemoryRegionV4 : IMemoryRegion {
    public MemoryRegionV4(string name, long numberOfSlices, int sliceSize, long startSlice, long blankValue,
        int addressStep, bool visible, int index, IDictionary<string, string> regionFeature) {
    }

    public Collection<IOperation> Operations { get; } = new Collection<IOperation>();

    public Collection<IRepeatDataV3> BlankCheckOperation { get; } = new Collection<IRepeatDataV3>();
}
