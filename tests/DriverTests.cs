using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

// The jobs share the card's files (/tmp/stapl, /tmp/IMAGE{dut}.BIN) and the player service's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlgoStapl.Tests;

/// <summary>
/// The driver's jobs, each through the driver as the framework joins it: constructor, DutId and the
/// FPGA API of a socket holding a chip, Init, then the job.
/// </summary>
public class DriverTests {
    /// <summary>
    /// This is the smallest text that validates: one NOTE, two ACTION lines that give
    /// "PROGRAM,VERIFY", and a CRC line whose value 1A2B is the expected job checksum.
    /// </summary>
    internal const string Stapl = "NOTE \"DEVICE\" \"M2GL010\";\nACTION PROGRAM = DO_PROGRAM;\nACTION VERIFY = DO_VERIFY;\nCRC 1A2B;\n";
    internal const uint ChipJtagId = 0x1F8031CF;

    /// <summary>
    /// OneTimeInit is not called here, so tests that need the player on the card call it
    /// themselves.
    /// </summary>
    internal static AlgoStaplPlayer LoadDriver(uint chipJtagId, int dutId = 0) {
        var driver = new AlgoStaplPlayer { DutId = dutId, FpgaApi = new VhdlMB3_V03Api(chipJtagId) };
        driver.Init();
        return driver;
    }

    /// <summary>
    /// A fresh queue is built on each call. With region 0 enabled, index 0 is the ID check and
    /// index 2 is the STAPL execution.
    /// </summary>
    internal static IRun QueuedOperation(AlgoStaplPlayer driver, int index) {
        return (IRun)driver.ConstructOperationQueue(ExecutionFlowType.Programming, new[] { 0 }).ElementAt(index).Operation;
    }

    internal static IConsumeDataV3 RegionWrite(AlgoStaplPlayer driver) {
        // Single throws unless exactly one consuming operation of region 0 is enabled, so every
        // caller also checks that count.
        return driver.MemoryRegions[0].Operations.OfType<IConsumeDataV3>().Single(o => o.Enabled);
    }

    private static FileStream StaplFile(string content) {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        // DeleteOnClose removes the temporary file when the test disposes the stream.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }

    [Fact]
    public void OneTimeInit_PutsThePlayerOnTheCardAsAnExecutable() {
        // The driver is not set up and has no DutId or FpgaApi; OneTimeInit works without them.
        new AlgoStaplPlayer().OneTimeInit();

        // The file on the card must equal the embedded StaplPlayerV2 resource byte for byte.
        var player = (byte[])new ResourceManager("AlgoStapl.Properties.Resources", typeof(AlgoStaplPlayer).Assembly)
            .GetObject("StaplPlayerV2");
        Assert.NotEmpty(player);
        Assert.Equal(player, File.ReadAllBytes("/tmp/stapl"));
        Assert.True(File.GetUnixFileMode("/tmp/stapl").HasFlag(UnixFileMode.UserExecute));
    }

    /// <summary>
    /// The cases are: both NOTE and ACTION present, NOTE missing, and ACTION missing. The messages
    /// begin with a space.
    /// </summary>
    [Theory]
    [InlineData(Stapl, true, "")]
    [InlineData("ACTION PROGRAM = DO_PROGRAM;\nCRC 1A2B;\n", false, " No Notes found from file")]
    [InlineData("NOTE \"DEVICE\" \"M2GL010\";\nCRC 1A2B;\n", false, " No Actions found from file")]
    public void ValidateStaplFile_TakesTheActionsOnlyFromAFileWithNotesAndActions(string content, bool valid, string message) {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);
        // This marker shows that a rejected file leaves the earlier actions as they were instead
        // of clearing them.
        driver.ActionsFromFile = "EARLIER";

        using (FileStream file = StaplFile(content)) {
            Assert.Equal(Tuple.Create(valid, message), driver.ValidateStaplFile(file));
        }
        Assert.Equal(valid ? "PROGRAM,VERIFY" : "EARLIER", driver.ActionsFromFile);
    }

    [Fact]
    public void Actions_AreOfferedFromTheFileAndTheChoiceKeptUntilCleared() {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);
        using (FileStream file = StaplFile(Stapl)) {
            driver.ValidateStaplFile(file);
        }

        // Offered actions keep the file's order. The selection keeps the user's order and is not
        // checked against the offer.
        Assert.Equal(new[] { "PROGRAM", "VERIFY" }, driver.GetAvailableActions());
        driver.SetUserSelectedActions(new[] { "VERIFY", "PROGRAM" });
        Assert.Equal(new[] { "VERIFY", "PROGRAM" }, driver.GetUserSelectedActions());

        // Clearing resets both to null, not to empty arrays.
        driver.ClearActions();
        Assert.Null(driver.GetAvailableActions());
        Assert.Null(driver.GetUserSelectedActions());
    }

    [Fact]
    public void JobChecksum_IsTheFilesCrcLine() {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);
        // Only the stream is set; the region index and length keep their defaults.
        driver.MemoryRanges.Add(new MemoryRange { UserDataStream = new MemoryStream(Encoding.ASCII.GetBytes(Stapl)) });

        Assert.Equal("1A2B", driver.CalculateJobChecksum());
        // A second call must give the same value as the first.
        Assert.Equal("1A2B", driver.CalculateJobChecksum());
        Assert.Equal("STAPL File CS: ", driver.JobChecksumModeName);
    }

    [Theory]
    [InlineData(ChipJtagId, false)]
    [InlineData(0u, true)]
    public void EmptySocketTest_ReadsTheIdBetweenPowerUpAndDown(uint chipJtagId, bool empty) {
        AlgoStaplPlayer driver = LoadDriver(chipJtagId);

        // With ID 0 every bit reads 1, which the driver reports as an empty socket.
        Assert.Equal(empty, driver.DoEmptySocketTest());
        // Vcc at 0 shows that the test powered the socket down again.
        Assert.Equal(0, driver.FpgaApiMb3V03.Vcc);
    }

    [Fact]
    public void CollectDeviceInfo_GivesTheDescriptionAsJson() {
        Assert.Equal("{\"DeviceArchitecture\":{},\"DeviceSwitchCircuit\":{}}", LoadDriver(ChipJtagId).CollectDeviceInfo());
    }

    [Fact]
    public void OperationQueue_ProgrammingChecksTheIdLoadsRegion0ThenExecutes_ReadDoesNothing() {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);

        DriverOperation[] programming = driver.ConstructOperationQueue(ExecutionFlowType.Programming, new[] { 0 }).ToArray();
        // The order is: check the chip, load the region's data, then run the actions.
        Assert.Equal(new[] { DriverOperationType.Operation, DriverOperationType.MapRegion, DriverOperationType.Operation },
            programming.Select(o => o.Type));
        Assert.Equal("ID Check", programming[0].Operation.Name);
        Assert.Equal(new[] { 0 }, programming[1].Regions);
        Assert.Equal("Stapl Execution", programming[2].Operation.Name);

        // With no enabled regions only the MapRegion step is dropped.
        Assert.Equal(2, driver.ConstructOperationQueue(ExecutionFlowType.Programming, new int[0]).Count);
        Assert.Empty(driver.ConstructOperationQueue(ExecutionFlowType.Read, new[] { 0 }));
    }

    [Fact]
    public void PowerUpAndDown_SetTheSuppliesAndPins() {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);
        VhdlMB3_V03Api api = driver.FpgaApiMb3V03;

        driver.PowerUp.Run();
        // Core at 1.2 V, I/O at 3.3 V.
        Assert.Equal((1.2f, 3.3f), (api.Vcc, api.Vio));
        Assert.True(api.ReadPin("EX18") && api.ReadPin("EX10") && api.ReadPin("EX12"));
        Assert.False(api.ReadPin("EX5") || api.ReadPin("EX9") || api.ReadPin("EX17"));

        driver.PowerDown.Run();
        Assert.Equal((0f, 0f), (api.Vcc, api.Vio));
        Assert.False(api.ReadPin("EX18") || api.ReadPin("EX10") || api.ReadPin("EX12") || api.ReadPin("EX6"));
    }

    [Fact]
    public void IdCheck_IgnoresTheTopFourBitsAndRefusesAnotherChip() {
        AlgoStaplPlayer driver = LoadDriver(ChipJtagId);
        driver.PowerUp.Run();
        // The check passes by not throwing.
        QueuedOperation(driver, 0).Run();

        // This ID differs from ChipJtagId in the top four bits and in bit 0.
        AlgoStaplPlayer other = LoadDriver(0x0F8031CE);
        other.PowerUp.Run();
        var error = Assert.Throws<ViperException>(() => QueuedOperation(other, 0).Run());
        Assert.Equal(ErrorCodes.DEVICEID, error.ErrorCode);
    }

    [Fact]
    public void LoadImage_WritesTheImageOnceAndOnlyFromOffset0() {
        // DutId 7 names the image file /tmp/IMAGE7.BIN.
        IConsumeDataV3 write = RegionWrite(LoadDriver(ChipJtagId, 7));
        byte[] image = Encoding.ASCII.GetBytes(Stapl);

        write.BeginWrite(new MultiSlice(image, 0));
        // The second write must leave the file unchanged, so only the first write lands.
        write.BeginWrite(new MultiSlice(new byte[] { 1 }, 0));
        Assert.Equal(image, File.ReadAllBytes("/tmp/IMAGE7.BIN"));

        // Offset 1 throws GENERIC.
        var error = Assert.Throws<ViperException>(() => write.BeginWrite(new MultiSlice(image, 1)));
        Assert.Equal(ErrorCodes.GENERIC, error.ErrorCode);
    }
}
