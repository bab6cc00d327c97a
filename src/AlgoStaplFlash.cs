/*
 * Defines a memory region with write, read, verify and blank-check operations, each built from the
 * same API and parameter objects. The region constructor registers one instance of each operation
 * with the inherited lists. The write operation hands the incoming slice to
 * AlgoStaplPlayer.WriteImageBinToCard on BeginWrite at slice offset 0, then sets a flag so the
 * same instance makes no further copy. The read, verify and blank-check operations log their
 * calls. Each operation's Validate and Test return false, and Get and Put return null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;


namespace AlgoStapl;

public class AlgoStaplFlash : MemoryRegionV4 {

    /// <summary>
    /// The base call passes the region name and feature map through with fixed numeric arguments;
    /// the blank check goes into BlankCheckOperation and the rest into Operations in write, read,
    /// verify order.
    /// </summary>
    public AlgoStaplFlash(string name, IDictionary<string, string> regionFeature,
        VhdlMB3_V03Api api, AlgoStaplParameters parameters) : base(name, 8388608, 1, 0,
        0xFF, 1, true, 0, regionFeature) {

        Operations.Add(new AlgoStaplWriteProgramMemory(api, parameters));
        Operations.Add(new AlgoStaplReadProgramMemory(api, parameters));
        Operations.Add(new AlgoStaplVerifyProgramMemory(api, parameters));

        BlankCheckOperation.Add(new AlgoStaplBlankCheckProgramMemory(api, parameters));

    }

    /// <summary>
    /// Consumes data in one-unit slices but does its work only in BeginWrite, handing over the
    /// whole slice in one call.
    /// </summary>
    [Serializable]
    public class AlgoStaplWriteProgramMemory : IConsumeDataV3 {

        private AlgoStaplParameters _params;
        private VhdlMB3_V03Api _api;
        private bool _writeFilesDone;
        /// <summary>
        /// Set after the first completed write and never cleared, so later BeginWrite calls on this
        /// instance only check the offset.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Each region builds its own instance, so the done flag belongs to that region object.
        /// </summary>
        public AlgoStaplWriteProgramMemory(VhdlMB3_V03Api api, AlgoStaplParameters parameters) {
            _params = parameters;
            _api = api;
            _writeFilesDone = false;
        }

        public long SliceSize => 1;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The offset check runs before the done flag is tested, so a non-zero offset throws even
        /// after the write; SliceOffset 256 gives "unexpected SliceOffset 256".
        /// </summary>
        public void BeginWrite(IMultiSlice slice) {
            if (slice.SliceOffset != 0) {
                throw new ViperException(ErrorCodes.GENERIC, $"unexpected SliceOffset {slice.SliceOffset}");
            }

            if (!_writeFilesDone) {
                Logger.Info("   DUT{0} AlgoStaplFlash.BeginWrite: NumberOfSlices={1} Length={2}, SliceOffset={3}",
                    _params.DutId, slice.NumberOfSlices, slice.Length, slice.SliceOffset);

                var timeWatch = new Stopwatch();
                timeWatch.Start();
                // The timing log measures only this call.
                AlgoStaplPlayer.WriteImageBinToCard(_params.DutId, slice);
                Logger.Info("DUT{0} Writing files took {1} ms", _params.DutId, timeWatch.ElapsedMilliseconds);
                // Set only after WriteImageBinToCard returns; if that call throws, the flag stays
                // false and the next BeginWrite tries again.
                _writeFilesDone = true;
            }
        }

        /// <summary>
        /// Nothing is passed on here because BeginWrite has already handed over all the data.
        /// </summary>
        public void EndWrite(IMultiSlice slice) {
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }

        public void EndRange(int[] rangeCrc) { }

        public void EndRange() {
        }

        /// <summary>
        /// Returns false without adding any error to the collection.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) {
            return false;
        }

        /// <summary>
        /// Optional is true for all four operations in this region, so each can be disabled.
        /// </summary>
        public bool Optional => true;

        public bool Enabled {
            get => _enabled;
            set => _enabled = value;
        }
        public string Name => "Load STAPLE File";
        /// <summary>
        /// The only operation here that reports it modifies the device.
        /// </summary>
        public bool ModifiesDevice => true;

        public virtual bool Test(Collection<DriverValidationError> errors) {
            return false;
        }

        public string Get(string msg) {
            return null;
        }

        public string Put(string cmd) {
            return null;
        }
    }

    /// <summary>
    /// WORK IN PROGRESS *** NOT AVAILABLE from CPLD YET *** WORK IN PROGRESS ***
    /// </summary>
    [Serializable]
    public class AlgoStaplVerifyProgramMemory : IConsumeDataV3 {
        /// <summary>
        /// Left uninitialised, so Enabled reads false until it is set, while the write, read and
        /// blank-check operations start enabled.
        /// </summary>
        private bool _enabled;
        private AlgoStaplParameters _params;
        private VhdlMB3_V03Api _api;

        public AlgoStaplVerifyProgramMemory(VhdlMB3_V03Api api, AlgoStaplParameters parameters) {
            _params = parameters;
            _api = api;
        }

        /// <summary>
        /// Two-unit slices, unlike the one-unit slices of the write operation.
        /// </summary>
        public long SliceSize => 2;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void BeginWrite(IMultiSlice slice) {
            Logger.Info("   ****   VERIFY **** - BeginWrite ");
        }

        public void EndWrite(IMultiSlice slice) {
            Logger.Info("   ****   VERIFY **** - EndWrite ");
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) {
            Logger.Info("   ****   VERIFY **** - BeginRange ");

        }

        public void EndRange(int[] rangeCrc) {
            Logger.Info("   ****   VERIFY **** - EndRange ");
        }

        public void EndRange() {
        }

        public bool Validate(Collection<DriverValidationError> errors) {
            return false;
        }

        public bool Optional => true;

        public bool Enabled {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Verify - NOT SUPPORTED";
        public bool ModifiesDevice => false;

        public virtual bool Test(Collection<DriverValidationError> errors) {
            return false;
        }

        public string Get(string msg) {
            return null;
        }

        public string Put(string cmd) {
            return null;
        }
    }

    [Serializable]
    public class AlgoStaplReadProgramMemory : IProduceDataV3 {
        private AlgoStaplParameters _params;
        private VhdlMB3_V03Api _api;

        public void EndRange() {
        }

        public long SliceSize => 2;

        private bool _enabled = true;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoStaplReadProgramMemory(VhdlMB3_V03Api api, AlgoStaplParameters parameters) {
            _api = api;
            _params = parameters;
        }

        /// <summary>
        /// Logs the requested size, offset and buffer length; dataSlice.Data is left as it was
        /// passed in.
        /// </summary>
        public void Read(IMultiSlice dataSlice) {

            Logger.Info(
                "   DUT{0} - Read Flash  Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                _params.DutId,
                dataSlice.NumberOfSlices, dataSlice.SliceOffset,
                dataSlice.Data.Length);

            Logger.Info(
                "   DUT{0}  ****   PIC16F Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
        }

        /// <summary>
        ///     Regions are ranges that are read/written.  A single Operation is used to drive
        ///     the DUT for a region.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex) { }

        public void EndRange(int[] rangeCrc) { }

        public bool Optional => true;

        public bool Enabled {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Read";
        public bool ModifiesDevice => false;

        public bool Validate(Collection<DriverValidationError> errors) {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) {
            return false;
        }

        public string Get(string msg) {
            return null;
        }

        public string Put(string cmd) {
            return null;
        }
    }

    /// <summary>
    /// Describes a repeating pattern rather than data: RepeatData and RepeatLength always return
    /// fixed values, and their setters discard what is assigned.
    /// </summary>
    [Serializable]
    public class AlgoStaplBlankCheckProgramMemory : IRepeatDataV3 {
        private AlgoStaplParameters _parms;
        private VhdlMB3_V03Api _api;
        private bool _enabled;
        private readonly byte[] _buffer;

        public AlgoStaplBlankCheckProgramMemory(VhdlMB3_V03Api api, AlgoStaplParameters parameters) {
            _parms = parameters;
            _api = api;
            _enabled = true;
            // Two 0xFF bytes make up the pattern that RepeatData returns.
            _buffer = new byte[2];
            _buffer[0] = 0xFF;
            _buffer[1] = 0xFF;
        }

        public bool Optional => true;

        public bool Enabled {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "BlankCheck - NOT SUPPORTED";
        public bool ModifiesDevice => false;

        public long SliceSize => 1;

        public long RepeatLength {
            get => 1;
            set { }
        }

        public byte[] RepeatData {
            // Returns the same array instance each time, so a caller that changes its bytes
            // changes them for every later read.
            get => _buffer;
            set { }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void BeginWrite(IMultiSlice slice) {
            // BeginWrite, EndWrite and BeginRange only log with the DUT id; both EndRange
            // overloads do nothing.
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - BeginWrite  ****  ", _parms.DutId);
        }

        public void EndWrite(IMultiSlice slice) {
            Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - EndWrite  ****  ", _parms.DutId);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex) {
            Logger.Info("   DUT{0}  ****   Serial Blank Check Flash - BeginRange  ****  ", _parms.DutId);
        }


        public void EndRange(int[] rangeCrc) {
        }

        public void EndRange() {
        }

        public bool Validate(Collection<DriverValidationError> errors) {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) {
            return false;
        }

        public string Get(string msg) {
            return null;
        }

        public string Put(string cmd) {
            return null;
        }
    }
}
