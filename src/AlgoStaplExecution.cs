using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoStapl;

[Serializable]
public class AlgoStaplExecution : IRun {

    [ConfigurableAttribute("Verbose STAPL Logging", ConfigurationAccess.ENGINEER | ConfigurationAccess.EEONLY,
        "Flag to enable or disable Verbose STAPL Execution logging")]

    public bool VerboseLogging { get; set; }

    private readonly VhdlMB3_V03Api _api;

    private AlgoStaplData _algoStaplData;

    private bool _enabled;

    private AlgoStaplParameters _params;

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public AlgoStaplExecution(VhdlMB3_V03Api api, AlgoStaplParameters param, AlgoStaplData algoStaplData) {
        _enabled = true;
        _api = api;
        _params = param;
        _algoStaplData = algoStaplData;
        VerboseLogging = true;
    }

    /// <summary>
    /// Runs each comma-separated selected action in order and stops at the first failure; with no
    /// action selected it fails.
    /// </summary>
    public void Run() {

        var actionStringList = _algoStaplData.CreateStringArrayFromString(_params.AlgoRef.CustomerSelectedActions);
        if (actionStringList == null) {
            throw new ViperException(ErrorCodes.GENERICREPEAT, $"DUT{_params.DutId} no STAPL action selected.");
        }
        foreach (var singleAction in actionStringList) {
            Logger.Info(" Action: {0} ", singleAction);
            CallStaplPlayerWithAction(singleAction, ErrorCodes.GENERICREPEAT, _params.TimeOut);
        }
    }

    /// <summary>
    /// Static, so all sockets share it and each socket's player output stays together in the log.
    /// </summary>
    private static readonly Mutex _mutLogger = new Mutex();

    private void CallStaplPlayerWithAction(string commandAction, Enum errorCode, int delayCount = 10) {
        // Only letters, digits and '_' are allowed because the name is put directly into the
        // player command line.
        if (commandAction != null && commandAction.Any(c => !char.IsLetterOrDigit(c) && c != '_')) {
            throw new ViperException(errorCode, $"DUT{_params.DutId} invalid STAPL action name.");
        }

        // staplCommandString

        var commandArgument = "-M8000000 ";

        if (VerboseLogging) {
            commandArgument += "-V "; //This parameter turns on the STAPL player’s verbose logging.
        }

        //Dut:Id
        commandArgument += $"-L{_params.DutId} ";

        // There is no space inside each -x option; every option ends with a trailing space so the
        // next one can be appended.
        commandArgument += $"-a{commandAction} ";
        commandArgument += AlgoStaplPlayer.dataFileNameOnCardPath(_params.DutId);

        Logger.Info(" Action - Arg: {0} ", commandArgument);

        var messages = LinuxUtils.RunStaplPlayerCommand(commandArgument).Split(new[] { "\r\n", "\r", "\n" },
            StringSplitOptions.RemoveEmptyEntries);

        // If Logger.Info throws, the mutex is never released, because there is no try/finally.
        _mutLogger.WaitOne();
        foreach (var message in messages) {
            Logger.Info("DUT{0}: {1}", _params.DutId, message);
        }

        _mutLogger.ReleaseMutex();

        var numberOfLinesInLog = messages.Length;
        Logger.Info("DUT{0}: Log Lines : {1}", _params.DutId, numberOfLinesInLog);

        // Success is accepted only when the last line is exactly "[SUCCESS]"; empty player output
        // fails.
        var resultLastLine = numberOfLinesInLog > 0 ? messages[numberOfLinesInLog - 1] : "";
        if (resultLastLine != "[SUCCESS]") {
            // Loop through log lines to detect all possible error messages
            string errorMsg = "";
            // Lines starting with "Exit code =" or "Error: " are joined with no separator and
            // added to the exception text.
            foreach (var succinctErrMsg in messages) {
                if (succinctErrMsg.StartsWith("Exit code =")) {
                    errorMsg += succinctErrMsg;
                }

                if (succinctErrMsg.StartsWith("Error: ")) {
                    errorMsg += succinctErrMsg;
                }
            }

            throw new ViperException(errorCode, $"DUT{_params.DutId} STAPL Player failed ({resultLastLine}).{errorMsg}");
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
    public string Name => "Stapl Execution";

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
