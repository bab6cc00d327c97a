using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
namespace AlgoStapl;

/// <summary>
/// Checks the chip's JTAG ID against the configured DeviceJtagId and throws DEVICEID on a mismatch.
/// </summary>
[Serializable]
public class AlgoStaplIdCheck : IRun {

    private readonly VhdlMB3_V03Api _api;

    private AlgoStaplData _algoStaplData;

    private bool _enabled;

    private AlgoStaplParameters _params;

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public AlgoStaplIdCheck(VhdlMB3_V03Api api, AlgoStaplParameters param, AlgoStaplData algoStaplData) {
        _enabled = true;
        _api = api;
        _params = param;
        _algoStaplData = algoStaplData;
    }

    public void Run() {
        Logger.Info(" STAPL Player - ID CHECK ");
        var jtagId = _algoStaplData.ReadJtagId();
        // 0x0FFFFFFF clears the top four bits, so for example 0x1ABCDEF1 becomes 0x0ABCDEF1.
        jtagId = jtagId & 0x0FFFFFFF;

        // DeviceJtagId must be configured without its top four bits or it can never match.
        if (jtagId != _params.DeviceJtagId) {
            throw new ViperException(ErrorCodes.DEVICEID,
                $" Device ID Error - Expected 0x{_params.DeviceJtagId:X8} - From Chip 0x{jtagId:X8}");
        }
    }

    /// <summary>
    ///     Validate the driver settings
    /// </summary>
    /// <param name="errors">A collection of driver validation errors that can be appended to for this instance.</param>
    /// <returns>True if successful, False if there are errors.</returns>
    public bool Validate(Collection<DriverValidationError> errors) {
        return true;
    }

    /// <summary>
    ///     Gets a value indicating whether this operation is optional and can be disabled.
    /// </summary>
    public bool Optional => false;

    /// <summary>
    ///     Gets or sets a value indicating whether this operation is enabled.
    /// </summary>
    public bool Enabled {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>
    ///     Gets the name of the operation.
    /// </summary>
    public string Name => "ID Check";

    /// <summary>
    ///     Gets a value indicating whether this operation modifies the content of the device under test.
    /// </summary>
    /// <remarks>This means you can not perform the operation just to get information.</remarks>
    public bool ModifiesDevice => false;

    public bool RunSerial => false;

    public virtual bool Test(Collection<DriverValidationError> errors) {
        return false;
    }

    public byte[] GetData(byte[] dat) {
        return null;
    }

    /// <summary>
    ///     Put send raw data, receive raw data
    /// </summary>
    /// <param name="dat">send data byte[]</param>
    /// <returns>Received raw data</returns>
    public byte[] PutData(byte[] dat) {
        return null;

    }

    /// <summary>
    ///     Get sends a converted command to the Framework, which then returns converted data - converted at the Framework.
    /// </summary>
    /// <param name="msg">issued command</param>
    /// <returns>retreived data</returns>
    public string Get(string msg) {
        return null;
    }

    /// <summary>
    ///     Put/command interfaces for control
    /// </summary>
    /// <param name="cmd">The command to deliver to the device.</param>
    /// <returns>Received data</returns>
    public string Put(string cmd) {
        return null;
    }
}
