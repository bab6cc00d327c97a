/*
 * Reads a JTAG ID through the board API's sequencer and parses a text file of NOTE, ACTION and CRC
 * lines. ParseFile collects the action names and a 16-bit CRC over every line whose first token is
 * not CRC. The CRC state in _crcValue and _position is shared by InitCrc, AddStringToCrc,
 * AddCharToCrc and GetCrc; ParseFile resets it before reading, so calls on one instance must not
 * interleave. Init must run before ReadJtagId, which uses the stored API.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoStapl;

public class AlgoStaplData {
    public AlgoStaplPlayer Ref;

    private IAlgoFpgaMB3_V03 _api;

    private AlgoStaplParameters _params;

    // Crc calculation
    private ushort _crcValue;

    private long _position;
    // crc end

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public AlgoStaplData() { }

    public AlgoStaplData(AlgoStaplPlayer classRef) {
        Ref = classRef;
    }

    public void Init(IAlgoFpgaMB3_V03 api, AlgoStaplParameters parameter) {
        _api = api;
        _params = parameter;
        _position = 0;
    }

    public uint ReadJtagId() {

        _api.Seq_Initialize(1000000, 0, false, "EX6", "EX5", "EX9", "EX17");
        _api.Seq_ClearSequences();

        // Instruction Register:  Jtag Id + one cycle to catch updated values
        int sqIDRead = _api.Seq_AddSequence(new Seq_FrameData[] {
            new Seq_FrameData {
                DataIn = 0,
                CtrlIn = 0x00000FFF,
                ShiftLength = 16 // Preamble to go to reset
            },
            new Seq_FrameData {
                DataIn = 0xF0,
                CtrlIn = 0xE803,
                ShiftLength = 18
            },
            new Seq_FrameData {
                DataIn = 0,
                CtrlIn = 0x80000000,
                ShiftLength = 32
            },
            new Seq_FrameData {
                DataIn = 0,
                CtrlIn = 0x06,
                ShiftLength = 6
            }
        });

        Stopwatch swID = new Stopwatch();
        swID.Start();

        uint ReadId;
        // Runs the sequence at least once and repeats until the value read is neither 0 nor
        // 0xFFFFFFFF, or until more than 1000 ms have passed; on timeout the last value is
        // returned with no exception.
        do {
            //Run the sequenence
            _api.Seq_RunSequence(sqIDRead, true);

            ReadId = _api.Seq_GetDataOut(sqIDRead, 2);
            if (ReadId != 0x00 && ReadId != 0xFFFFFFFF) {
                Logger.Info("JTAG - ID = 0x{0:X8}", ReadId);
            }


            if (ReadId != 0x00 && ReadId != 0xFFFFFFFF) {
                break;
            }
        } while (swID.ElapsedMilliseconds <= 1000);
        return ReadId;
    }

    public void CallStaplPlayerWithAction(string commandAction, Enum errorCode, int delayCount = 10) {
        var osTimeWatch = new Stopwatch();
        osTimeWatch.Start();

        osTimeWatch.Stop();
        TimeSpan ts = osTimeWatch.Elapsed;
        string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds,
            ts.Milliseconds / 10);

        Logger.Info("------------ >>>>>>>>  {1} : RunTime of Action {0}  <<<<<<<< -------------", commandAction,
            elapsedTime);
    }

    public string ConvertByteToString(byte[] buffer) {
        return Encoding.UTF8.GetString(buffer);
    }

    public string ConvertCharToString(char[] buffer) {
        return new string(buffer);
    }

    public byte[] ConvertStringToBytes(string someString) {
        return Encoding.ASCII.GetBytes(someString);
    }

    public void InitCrc(int newValue) {
        _crcValue = (ushort)newValue;
        _position = 0;
    }

    public ushort GetCrc() {
        // For a 16-bit value, 0xFFFF minus x is its bitwise complement, so a register of 0x1234
        // gives 0xEDCB.
        return (ushort)(0xFFFF - _crcValue);
    }

    public void AddStringToCrc(string nextLine) {
        foreach (byte ch in ConvertStringToBytes(nextLine)) {
            AddCharToCrc(ch, _position++);
        }

        const int newline = 0x0A; // '\n'
        // ReadLine strips line endings, so every line is checksummed as ending in one LF byte,
        // whether the file used LF or CRLF.
        AddCharToCrc(newline, _position++);
    }

    /// <summary>
    /// Reflected CRC-16 step: the register shifts right once per bit, least significant bit first,
    /// and takes XOR 0x8408 when the outgoing bit differs from the data bit; only the low 8 bits of
    /// ch count. From 0xFFFF with ch 0x01, bit 0 matches (0x7FFF), then bit 1 differs (0x3FFF ^
    /// 0x8408 = 0xBBF7).
    /// </summary>
    public ushort AddCharToCrc(ushort ch, long position) {
        ushort i;
        ushort val = ch;
        ushort crc = _crcValue;

        for (i = 0; i < 8; i++) {
            int bit_xor = (val ^ crc) & 1;
            crc >>= 1;
            if (bit_xor == 1) {
                crc ^= 0x8408; // Reverse Polynom.  0x8408 = 1000 0100 0000 1000
            }

            val >>= 1;

        }

        _crcValue = crc;

        if (position < 20) {
            Logger.Info(" Char: 0x{0:X2} - CRC: 0x{1:X4} - Pos:{2} ", ch, _crcValue, position);
        }


        if (position > 3962370) {
            Logger.Info(" Char: 0x{0:X2} - CRC: 0x{1:X4} - Pos:{2} ", ch, _crcValue, position);
        }

        return _crcValue;
    }

    public string CreateStringFromStringArray(string[] stringList) {
        string listOfStrings = "";

        // Joins with commas and no spaces, so {"A","B"} gives "A,B"; an empty array gives an empty
        // string.
        for (var i = 0; i < stringList.Length; ++i) {
            if (i != 0) {
                listOfStrings += ",";
            }

            listOfStrings += stringList[i];
        }

        return listOfStrings;
    }

    public string[] CreateStringArrayFromString(string listOfStrings) {
        // Null or empty input returns null rather than an empty array, and Run treats null as no
        // action; "A,,B" yields three entries, one of them empty.
        if (!string.IsNullOrEmpty(listOfStrings)) {
            return listOfStrings.Split(',');
        }

        return null;
    }

    /// <summary>
    /// Returns true when any line's first token is NOTE. An empty stream gives no actions, a CRC
    /// string of "0" and false.
    /// </summary>
    public bool ParseFile(Stream userDataStream, out string actions, out string calculatedCrcString) {

        bool verboseLogging = true;
        var noteFound = false;
        var actionFound = "";

        uint lineCounter = 0;
        // Holds the first four characters of a CRC line's second token; they are used only in the
        // log below.
        char[] crcHexRead = new char[4] { (char)0, (char)0, (char)0, (char)0 };

        InitCrc(0xffff);
        // Rewinds the stream, and leaves the caller's stream open.
        userDataStream.Position = 0;
        using (StreamReader sr = new StreamReader(userDataStream, leaveOpen: true)) {
            string line;
            while ((line = sr.ReadLine()) != null) {
                lineCounter++;

                // Splitting on single spaces means a keyword counts only at the very start of a
                // line, matched case-sensitively.
                var items = line.Split(' ');
                if (items[0] == "NOTE") {
                    noteFound = true;
                    if (verboseLogging) {
                        Logger.Info("{0} ", line);
                    }
                }

                // The action name is the next token after the keyword; an ACTION line with no name
                // adds no action.
                if (items[0] == "ACTION") {
                    Logger.Info("Action found: '{0}' ", line);
                    string[] actionItems = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (actionItems.Length > 1) {
                        if (actionFound.Length != 0) {
                            actionFound += ",";
                        }

                        actionFound += actionItems[1];
                    }
                }

                // CRC lines stay out of the checksum, so the stored value cannot affect the
                // computed one; with several CRC lines the last usable one wins.
                if (items[0] != "CRC") {
                    AddStringToCrc(line);
                } else if (items.Length > 1 && items[1].Length >= 4) {
                    items[1].CopyTo(0, crcHexRead, 0, 4);
                }

            }
        }


        if (verboseLogging) {
            Logger.Info("All Action : '{0}' ", actionFound);
            Logger.Info("CRC calculated: '{0:X4}' ", GetCrc());
            Logger.Info("From File; CRC Value: '{0}', Lines:{1}", ConvertCharToString(crcHexRead), lineCounter);
        }

        actions = actionFound;
        // ToString on the ushort gives decimal, so 0xEDCB becomes "60875", not hex.
        calculatedCrcString = GetCrc().ToString();

        return noteFound;
    }
}
