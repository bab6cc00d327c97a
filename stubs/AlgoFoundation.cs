// Stand-in for the programmer framework's AlgoFoundation: the configuration attribute and the
// versioning tag that drivers declare. The framework reads them; nothing here does.
using System;

namespace AlgoFoundation;

[Flags]
public enum ConfigurationAccess {
    UserReadWrite = 1,
    ComputerReadWrite = 2,
    ENGINEER = 4,
    EEONLY = 8
}

[AttributeUsage(AttributeTargets.Property)]
public class ConfigurableAttribute : Attribute {
    public ConfigurableAttribute(string name, ConfigurationAccess access, string description = null) {
    }
}

public class AlgoVersioning {
    public AlgoVersioning(string fpgaDesign) {
    }
}
