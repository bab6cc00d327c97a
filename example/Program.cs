// Does the programmer framework's part for one socket: starts the card's player-service stand-in,
// puts the FPGA stand-in with a chip in the socket, loads the driver and runs every job in order.
// Arguments: the STAPL file, the actions to run (comma list), the JTAG ID of the chip in hex
// (0 for an empty socket).
using System;
using System.IO;
using System.Linq;
using AlgoPhy;
using AlgoStapl;
using DataIO.Viper.DriverInterface.Driver;
using StaplCard;
using ViperExceptions;

// Any other count prints the usage and exits with 2, which keeps it apart from the 1 returned for
// a rejected file or a failed programming run.
if (args.Length != 3) {
    Console.WriteLine("usage: Example <file.stp> <ACTION[,ACTION...]> <chip JTAG ID in hex>");
    return 2;
}
string file = args[0];

// The service must be listening before the execution step sends its requests, and `using var`
// stops its listener when the program returns.
using var playerService = new StaplPlayerService();
var driver = new AlgoStaplPlayer { DutId = 0, FpgaApi = new VhdlMB3_V03Api(Convert.ToUInt32(args[2], 16)) };
Console.WriteLine($"Driver: {driver.Name} {driver.DeviceMenuName}, JTAG ID 0x{driver.DeviceJtagId:X8}, DriverId {driver.DriverId}");
// The tests show that OneTimeInit puts the player at /tmp/stapl, and the service refuses to play
// without it.
driver.OneTimeInit();
driver.Init();

Console.WriteLine("File extensions: " + string.Join(" ", driver.GetFileExtensions()));
// Clearing first means only this file's actions are offered.
driver.ClearActions();
using (FileStream stream = File.OpenRead(file)) {
    // On rejection Item2 holds a message such as " No Notes found from file", which already starts
    // with a space.
    Tuple<bool, string> validation = driver.ValidateStaplFile(stream);
    if (!validation.Item1) {
        Console.WriteLine("STAPL file rejected:" + validation.Item2);
        return 1;
    }
}
Console.WriteLine("Available actions: " + string.Join(",", driver.GetAvailableActions()));
driver.SetUserSelectedActions(args[1].Split(','));
// The tests show that a cleared selection reads null, and ?? turns that into an empty list.
Console.WriteLine("Selected actions: " + string.Join(",", driver.GetUserSelectedActions() ?? new string[0]));

byte[] image = File.ReadAllBytes(file);
// The whole file becomes one range of region 0. The job checksum is taken from this stream's CRC
// line.
driver.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 0, ByteLength = image.Length, UserDataStream = new MemoryStream(image) });
// The mode name ends in ": ", so this prints e.g. "STAPL File CS: 1A2B".
Console.WriteLine(driver.JobChecksumModeName + driver.CalculateJobChecksum());
Console.WriteLine("Empty socket: " + driver.DoEmptySocketTest());
Console.WriteLine("Continuity test: " + driver.DoContinuityTest());
Console.WriteLine("Device info: " + driver.CollectDeviceInfo());
int[] enabledRegions = { 0 };
// The tests show that the Read queue is empty, so this prints 0. It is built for display only and
// never run.
Console.WriteLine("Read queue: " + driver.ConstructOperationQueue(ExecutionFlowType.Read, enabledRegions).Count + " operations");

try {
    driver.PowerUp.Run();
    try {
        foreach (DriverOperation step in driver.ConstructOperationQueue(ExecutionFlowType.Programming, enabledRegions)) {
            if (step.Type == DriverOperationType.Operation) {
                ((IRun)step.Operation).Run();
                continue;
            }
            // Each region step gets the whole image as one slice at offset 0. The tests show that
            // any other offset throws GENERIC.
            var slice = new MultiSlice(image, 0);
            foreach (IConsumeDataV3 write in step.Regions.SelectMany(r => driver.MemoryRegions[r].Operations)
                         .OfType<IConsumeDataV3>().Where(o => o.Enabled)) {
                write.BeginWrite(slice);
                write.EndWrite(slice);
            }
        }
    } finally {
        // Power goes down even when the ID check or an action throws.
        driver.PowerDown.Run();
    }
} catch (ViperException e) {
    Console.WriteLine($"Programming failed: {e.ErrorCode}: {e.Message}");
    return 1;
}
Console.WriteLine("Programming passed");
return 0;
