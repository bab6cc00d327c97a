/*
 * Describes one FPGA device for the programmer and runs actions from a STAPL file on it. The
 * constructor fixes the device data. Init builds the shared parameters object, the power
 * operations, one pre-region operation (AlgoStaplIdCheck), one post-region operation
 * (AlgoStaplExecution) and a memory region. ConstructOperationQueue orders these for a programming
 * run. CalculateJobChecksum and ValidateStaplFile read action names and the CRC from the file, and
 * both action lists are kept as comma strings in configurable properties. Static helpers copy the
 * player executable and a per-DUT image to /tmp on the card, then read each back to check it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using AlgoBase;
using AlgoPhy;
using AlgoFoundation;
using System.Runtime.Serialization.Json;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace AlgoStapl
{
    public class AlgoStaplPlayer : BaseAlgo, IDriverOperationQueue, IDriverJobChecksumOverride, ISTAPLAlgorithm, IDriverOneTimeInit
    {
        private static readonly DAIOLogger _logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Directory that Path.Combine uses for both the executable ("/tmp/stapl") and the image
        /// files.
        /// </summary>
        public static readonly string DataFilePathOnCard = "/tmp";

        /// <summary>
        /// Per-DUT image name, so each socket gets its own file; DUT 3 gives "IMAGE3.BIN".
        /// </summary>
        public static string dataFileNameOnCard(int dutID) {
            return "IMAGE" + dutID + ".BIN";
        }
        /// <summary>
        /// Prefixes "tmp/" with no leading slash, so DUT 3 gives the relative path
        /// "tmp/IMAGE3.BIN", while WriteImageBinToCard builds "/tmp/IMAGE3.BIN" from
        /// DataFilePathOnCard.
        /// </summary>
        public static string dataFileNameOnCardPath(int dutID) {
            return "tmp/" + dataFileNameOnCard(dutID);
        }


        public override bool DoContinuityTest() {
            // no continuity support
            return false;
        }

        /// <summary>
        /// Powers up, reads the JTAG ID and powers down again before judging it; an ID of 0 or
        /// 0xFFFFFFFF counts as an empty socket (true), and any other value as occupied.
        /// </summary>
        public override bool DoEmptySocketTest() {
            PowerUp.Run();

            // PowerUp and PowerDown are only assigned in Init, so this test needs Init to have run
            // first.
            uint id = AlgoStaplData.ReadJtagId();
            PowerDown.Run();
            if ((id == 0) || (id == 0xFFFFFFFF)) {
                return true;
            }

            return false;
        }
        public AlgoStaplPlayer()
        {
            AlgoPhy.FpgaDesign.Logger.Info("Microsemi STAPL Player DUT{0}", DutId);
            Name = "Microsemi FPGA";
            DriverFeature = "STAPL Player support";
            ReleaseStatus = DriverReleaseStatus.Released;
            AlgoTypeVersion = 1;
            Version = 5; 
            AlgoFlavor = 0;
            Manufacturer = ManufacturerList.Microchip;
            DeviceId = 53915; // M2GL010
            MemorySize = " ";
			Keywords = "M2GLxxx Algo";
            DeviceMenuName = "M2GL010-FG-484";
            PartNamesString = "M2GL010-FG-484";
            DevicePackage = "FBGA484";
            AdapterListString = "110139";
            DeviceJtagId = 0x0F8031CF;
            CoreVoltageLevels = VoltageLevels.Volt12;
            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // since the ID is computed from those four values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[1];
            

            IoVoltageLevels = VoltageLevels.Volt33;
            JobProcessEnum = JobProgVerifyProcessStaplPlayer.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcessStaplPlayer.NoInUse;
            // The pins without "&SKIP" are exactly the ones AlgoStaplPowerUp and
            // AlgoStaplPowerDown drive or read: EX5, EX6, EX9, EX10, EX12, EX17 and EX18.
            PinResourceFilter = new[] { "EX1&SKIP", "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5", "EX6", "EX9", "EX10", "EX12", "EX17", "EX18" };
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("MB_3_V03");
                        
            // Created here with a reference back to this player; Init later passes it the FPGA API
            // and the parameters.
            AlgoStaplData = new AlgoStaplData(this);
            JobChecksumModeName = "STAPL File CS: ";
             FootNotes = "This support accepts only STAPL files. \r\n" +
                "Once you select a STAPL file DMS will present you with all available 'actions' from file.\r\n" +
                "Select the desired actions and arrange them in order you want them executed.";

        }


        public Enum JobBceProcessEnum { get; set; }

        /// <summary>
        ///Device JTAG ID
        /// </summary>
        [Configurable("Device JTAG ID",  ConfigurationAccess.UserReadWrite)]
        public uint DeviceJtagId { get; set; }

        public AlgoStaplData AlgoStaplData { get; set; }
        /// <summary>
        /// Null until Init runs, because Init builds it from DutId, DeviceJtagId and the two
        /// voltage levels.
        /// </summary>
        public AlgoStaplParameters AlgoStaplParameters { get; set; }

        [MemoryRegion("STAPL File")]
        public DataIO.Viper.DriverBase.Driver.MemoryRegionV4 ProgramMemory { get; set; }

        /// <summary>
        /// Builds the objects in dependency order: first the parameters, since the data object,
        /// both power operations, both region operations and the flash region all take them.
        /// FpgaApiMb3V03 comes from an "as" cast and is null when FpgaApi is any other type.
        /// </summary>
        public override void Init()
        {
            AlgoPhy.FpgaDesign.Logger.Info("Init MicroSemi STAPL Player- created DUT{0}", DutId);

            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Needed for typecast from FpgaApi to Spi Mb2 Api
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Needed for HW versus WaveForm
            AlgoStaplParameters = new AlgoStaplParameters()
            {
                AlgoRef = this,
                DutId = DutId,
                DeviceJtagId = DeviceJtagId,
                IoVoltageLevels = IoVoltageLevels,
                CoreVoltageLevels = CoreVoltageLevels
            };

            AlgoStaplData.Init(FpgaApiMb3V03, AlgoStaplParameters);

            // DoEmptySocketTest runs these two objects directly, outside the operation queue.
            PowerUp = new AlgoStaplPowerUp(FpgaApiMb3V03, AlgoStaplParameters);
            PowerDown = new AlgoStaplPowerDown(FpgaApiMb3V03);

            // Default pre-region operations

            PreRegionOperations.Add(new AlgoStaplIdCheck(FpgaApiMb3V03,AlgoStaplParameters,AlgoStaplData)); 

            // Default post-region operations
            PostRegionOperations.Add(new AlgoStaplExecution(FpgaApiMb3V03, AlgoStaplParameters, AlgoStaplData));

            Dictionary<string, string> properties = new Dictionary<string, string> {
                { "IsDataAlgoBound", "true" }
            };

            // Memory region, but not used, only needed to support PinResourceFilter 
            ProgramMemory = new AlgoStaplFlash("Program Memory", 
                properties, 
                FpgaApiMb3V03, 
                AlgoStaplParameters);
            // ConstructOperationQueue maps region index 0, and only when the caller enables that
            // index.
            MemoryRegions.Add(ProgramMemory);
        }
        /// <summary>
        /// Serializes two empty anonymous objects, so the result is always
        /// {"DeviceArchitecture":{},"DeviceSwitchCircuit":{}}.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var deviceArchitecture = new { };
            var deviceSwitchCircuit = new { };

            var deviceDescription = new { DeviceArchitecture = deviceArchitecture, DeviceSwitchCircuit = deviceSwitchCircuit };
            return JsonConvert.SerializeObject(deviceDescription);
        }
        /// <summary>
        /// For Programming, the queue holds the first pre-region operation, then the region-0 map
        /// if enabled, then the first post-region operation; Init adds one of each. Read and every
        /// other flow type return an empty queue.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> opQueue = new Queue<DriverOperation>();
            Console.WriteLine(" ***  ConstructOperationQueue - {0}  *** ", type);

            if (type == ExecutionFlowType.Programming)
            {
                Console.WriteLine("  *** Execute STAPL File: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                opQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0], null));

                // Only add the region if it is a subset
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // A null or non-matching enabledRegions skips the map, leaving a queue of just
                    // the two operations.
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.MapRegion, null, new[] { 0 }));
                }

                Console.WriteLine("  *** Execute STAPL File: Add Operation to the Queue: {0} ", PostRegionOperations[0].Name);
                opQueue.Enqueue(new DriverOperation(DriverOperationType.Operation, PostRegionOperations[0], null));
            }
            else if (type == ExecutionFlowType.Read)
            {
                Console.WriteLine("  *** READ Operation: DO NOTHING  ");

            }

            return opQueue;
        }


        /// <summary>
        /// Returns the four CRC characters copied from the file's CRC line, not the computed CRC.
        /// The computed value and the comma list of action names are only logged. With no ranges,
        /// or a null stream, the result comes from the untouched buffer of four NUL characters.
        /// </summary>
        public string CalculateJobChecksum() {

            
            // Validate / display full list of ranges, with any sub-ranges
            foreach (MemoryRange r in MemoryRanges) {
                  AlgoPhy.FpgaDesign.Logger.Info("Range: Region:{0}, StartAddress:0x{1:X}, Length:0x{2:X} ",
                        r.MemoryRegionIndex, r.StartByteOffset, r.ByteLength);
                  AlgoPhy.FpgaDesign.Logger.Info("UserDataStream: Length:0x{0:X} ",
                        r.UserDataStream.Length);

                  foreach (MemorySubRange sr in r.SubRangeIndexes) {
                      AlgoPhy.FpgaDesign.Logger.Info("SubRange: Region:{0}, StartAddress:0x{1:X}, Length:0x{2:X} ",
                            sr.MemoryRegionIndex, sr.StartByteOffset, sr.ByteLength);
                  }
            }           
            AlgoPhy.FpgaDesign.Logger.Info("Range Info: Range Count:{0} ", MemoryRanges.Count);


            // Seeds the running CRC kept in AlgoStaplData before any line is added, so each call
            // starts from 0xffff.
            AlgoStaplData.InitCrc(0xffff);
            string strAction = "";
            int numLines = 0;
            char[] crcHexRead = new char[4];

            // Only 1 range expected for STAPL, and no subranges.  Use that range stream
            if (MemoryRanges.Count > 0) {
                Stream strm = MemoryRanges[0].UserDataStream;
                if (strm != null) {
                    // Rewinds the stream, because it may already have been read by validation or
                    // an earlier checksum pass. The reader leaves the stream open for later passes.
                    strm.Position = 0;

                    using (StreamReader sr = new StreamReader(strm, leaveOpen: true)) {
                        string line;

                        while ((line = sr.ReadLine()) != null) {
                            numLines++;
                            // Splitting on single spaces keeps empty entries, so a line with a
                            // leading space has an empty first item and matches no keyword; an
                            // empty line gives [""] and reaches the CRC branch safely.
                            string[] items = line.Split(' ');

                            if (items[0] == "NOTE") {
                                AlgoPhy.FpgaDesign.Logger.Info("{0} ", line);
                            }
                            if (items[0] == "ACTION") {
                                AlgoPhy.FpgaDesign.Logger.Info("Action found: '{0}' ", line);
                                // Re-split dropping empty entries, so "ACTION  PROGRAM" with two
                                // spaces still yields PROGRAM; lines "ACTION ERASE ..." then
                                // "ACTION PROGRAM ..." build "ERASE,PROGRAM".
                                string[] actionItems = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (actionItems.Length > 1) {
                                    if (strAction.Length != 0) {
                                        strAction += ",";
                                    }
                                    // Action names join into a comma list; an ACTION line with no
                                    // name adds none.
                                    strAction += actionItems[1];
                                }
                            }

                            // CRC calc program adds all lines except the last CRC line, which contains the CRC value
                            if (items[0] != "CRC") {
                                // NOTE and ACTION lines are added too; the string from ReadLine
                                // carries no line terminator.
                                AlgoStaplData.AddStringToCrc(line);
                            } else {
                                // Takes the first four characters of the CRC token; a shorter or
                                // missing token leaves the buffer unchanged, which keeps any
                                // earlier value or the NUL chars.
                                if (items.Length > 1 && items[1].Length >= 4) {
                                    items[1].CopyTo(0, crcHexRead, 0, 4);
                                }
                            }
                        }
                    }
                }
                AlgoPhy.FpgaDesign.Logger.Info("All Action : '{0}' ", strAction);
                AlgoPhy.FpgaDesign.Logger.Info("CRC calculated: '{0:X4}' ", AlgoStaplData.GetCrc());
                AlgoPhy.FpgaDesign.Logger.Info("From File; CRC Value: '{0}', Lines:{1}", AlgoStaplData.ConvertCharToString(crcHexRead), numLines);
            }
            return AlgoStaplData.ConvertCharToString(crcHexRead);
        }
        /// <summary>
        /// Get-only auto-property, so only the constructor can set it.
        /// </summary>
        public string JobChecksumModeName { get; }

        /// <summary>
        ///Actions read from STAPL file
        /// </summary>
        [Configurable("File Actions", ConfigurationAccess.ComputerReadWrite)]
        public string ActionsFromFile { get; set; }

        /// <summary>
        ///User selected actions from file
        /// </summary>
        [Configurable("User Actions", ConfigurationAccess.ComputerReadWrite)]
        public string CustomerSelectedActions { get; set; }

        /// <summary>
        /// Replaces /tmp/stapl with the embedded player bytes, runs chmod +x and sync, then reads
        /// the file back and throws VerifyERROR on any byte difference. callShellProc starts each
        /// command and waits only 100 ms, not for the process to exit.
        /// </summary>
        public static void WriteJamExeToCard() {


            byte[] data = Properties.Resources.StaplPlayerV2;
            string dataFilePath = Path.Combine(AlgoStaplPlayer.DataFilePathOnCard, "stapl");
            // File.Delete raises no error when the file is absent, so a first run needs no
            // existence check.
            File.Delete(dataFilePath);
            File.WriteAllBytes(dataFilePath, data);
            Thread.Sleep(1);

            // enable executable state
            string args = "+x " + dataFilePath;
            LinuxUtils.callShellProc(LinuxUtils.chmodFunc, args);

            // Sync card 
            LinuxUtils.callShellProc(LinuxUtils.syncFunc, string.Empty);

            // Make verification - It does not correlate with C# file size in linux View 
            var dataDut = File.ReadAllBytes(dataFilePath);
            if (!dataDut.SequenceEqual(data)) {
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyERROR, "VerifyERROR on " + dataFilePath);
            }
        }

        /// <summary>
        /// Writes the first slice.Length bytes of slice.Data to /tmp/IMAGE&lt;dutID&gt;.BIN, syncs,
        /// and verifies by read-back like WriteJamExeToCard; DUT 2 gives /tmp/IMAGE2.BIN.
        /// </summary>
        public static void WriteImageBinToCard(int _dutID, IMultiSlice slice) {


            string dataFilePath = Path.Combine(AlgoStaplPlayer.DataFilePathOnCard, AlgoStaplPlayer.dataFileNameOnCard(_dutID));
            byte[] imageData = new byte[slice.Length];
            // Copying into an array of exactly slice.Length bytes means the file length equals
            // slice.Length, even when Data is longer.
            Array.Copy(slice.Data, imageData, slice.Length); // reset unused bytes to 0 

            File.Delete(dataFilePath);
            File.WriteAllBytes(dataFilePath, imageData);
            Thread.Sleep(1);
            LinuxUtils.callShellProc(LinuxUtils.syncFunc, string.Empty);

            // Make verification - It does not correlate with C# file size in linux View 
            var dataDut = File.ReadAllBytes(dataFilePath);
            // A mismatch in length or content both fail SequenceEqual and raise VerifyERROR.
            if (!dataDut.SequenceEqual(imageData)) {
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyERROR, "VerifyERROR on " + dataFilePath);
            }
        }

        /// <summary>
        /// We need a method to expose valid file extensions
        /// </summary>
        /// <returns></returns>
        public string[] GetFileExtensions() {
            return new string[] { "*.stp", "*.jam" };
        }

        /// <summary>
        /// Returns (true, "") only when ParseFile succeeds and gives a non-empty action list and
        /// checksum. ActionsFromFile is replaced only in that case, so a failed validation keeps
        /// the previous actions. Failure messages start with a space.
        /// </summary>
        public Tuple<bool,string> ValidateStaplFile(FileStream file)
        {
            string actionsFromFile;
            string checksumFromFile;

            if (!AlgoStaplData.ParseFile(file, out actionsFromFile, out checksumFromFile))
            {
                // Any false result from ParseFile is reported as missing notes.
                return new Tuple<bool, string>(false, " No Notes found from file");    
            }

            if ((actionsFromFile == null) || (actionsFromFile == ""))
            {
                return new Tuple<bool, string>(false, " No Actions found from file");    
            }

            if ((checksumFromFile == null) || (checksumFromFile == ""))
            {
                return new Tuple<bool, string>(false, " No CRC found from file");
            }

            ActionsFromFile = actionsFromFile;
            return new Tuple<bool, string>(true, "");
        }

        /// <summary>
        /// Splits the list that ValidateStaplFile stored back into separate action names.
        /// </summary>
        public string[] GetAvailableActions()
        {
           return AlgoStaplData.CreateStringArrayFromString(ActionsFromFile); 
        }

        public string[] GetUserSelectedActions()
        {
          return AlgoStaplData.CreateStringArrayFromString(CustomerSelectedActions);
        }

        /// <summary>
        /// Kept as one string so the selection fits the string-typed Configurable property;
        /// GetUserSelectedActions converts it back.
        /// </summary>
        public void SetUserSelectedActions(string[] actions)
        {
            CustomerSelectedActions = AlgoStaplData.CreateStringFromStringArray(actions);
        }

        /// <summary>
        /// Sets both lists to empty strings rather than null.
        /// </summary>
        public void ClearActions()
        {
            ActionsFromFile = "";
            CustomerSelectedActions = "";
        }

        /// <summary>
        /// Copies the player executable to the card through WriteJamExeToCard; a verify failure
        /// there raises its exception out of this method.
        /// </summary>
        public void OneTimeInit()
        {
            AlgoPhy.FpgaDesign.Logger.Info(" One Time Algo Init");
            WriteJamExeToCard();
        }
    }
}
