// Stand-in for the MB3 FPGA API (AlgoPhy) on the programmer's card, which drives a socket's power,
// pins and JTAG sequencer. This one models the socket: it tracks the supplies and the pins, and
// holds a chip whose JTAG ID is given by whoever creates it (0: empty socket).
using System.Collections.Generic;
using DataIO.Logger;

namespace AlgoPhy;

public enum VoltageLevels {
    Volt12,
    Volt15,
    Volt18,
    Volt25,
    Volt33
}

public enum MBControlE {
    Select
}

public static class FpgaDesign {
    public static readonly DAIOLogger Logger = new DAIOLogger("FpgaDesign");
}

/// <summary>
/// One shift of a sequence: ShiftLength bits of DataIn go out while the same number come back.
/// </summary>
public class Seq_FrameData {
    public uint DataIn { get; set; }
    public uint CtrlIn { get; set; }
    public int ShiftLength { get; set; }
}

public interface IAlgoFpgaMB3_V03 {
    void Seq_Initialize(int frequency, int mode, bool option, params string[] pins);
    void Seq_ClearSequences();
    int Seq_AddSequence(Seq_FrameData[] frames);
    void Seq_RunSequence(int sequence, bool wait);
    uint Seq_GetDataOut(int sequence, int frame);
}

public class VhdlMB3_V03Api : IAlgoFpgaMB3_V03 {
    private readonly uint _chipJtagId;
    private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
    private readonly List<Seq_FrameData[]> _sequences = new List<Seq_FrameData[]>();
    private readonly List<uint[]> _dataOut = new List<uint[]>();

    /// <param name="chipJtagId">The JTAG ID of the chip in the socket; 0 for an empty socket.</param>
    public VhdlMB3_V03Api(uint chipJtagId) {
        _chipJtagId = chipJtagId;
    }

    /// <summary>Core supply in volts, 0 when off.</summary>
    public float Vcc { get; private set; }

    /// <summary>I/O supply in volts, 0 when off.</summary>
    public float Vio { get; private set; }

    public void SetPin(string pin, bool level) {
        _pins[pin] = level;
    }

    /// <summary>
    /// The level last set on the pin; a pin never set reads low.
    /// </summary>
    public bool ReadPin(string pin) {
        return _pins.TryGetValue(pin, out var level) && level;
    }

    public void MBControl(MBControlE control, bool state) {
    }

    public void VioPowerUp(float volts) {
        Vio = volts;
    }

    public void VccPowerUp(float volts) {
        Vcc = volts;
    }

    public void VccPowerDown() {
        Vcc = 0;
    }

    public void VioPowerDown() {
        Vio = 0;
    }

    public void Seq_Initialize(int frequency, int mode, bool option, params string[] pins) {
    }

    public void Seq_ClearSequences() {
        _sequences.Clear();
        _dataOut.Clear();
    }

    public int Seq_AddSequence(Seq_FrameData[] frames) {
        _sequences.Add(frames);
        _dataOut.Add(new uint[frames.Length]);
        return _sequences.Count - 1;
    }

    /// <summary>
    /// A powered chip shifts its ID out of a 32-bit frame and zeros out of the others; with no chip
    /// or a supply off, the data line floats and every bit reads 1.
    /// </summary>
    public void Seq_RunSequence(int sequence, bool wait) {
        bool chipAnswers = _chipJtagId != 0 && Vcc > 0 && Vio > 0;
        Seq_FrameData[] frames = _sequences[sequence];
        for (int i = 0; i < frames.Length; i++) {
            uint allOnes = frames[i].ShiftLength >= 32 ? 0xFFFFFFFF : (1u << frames[i].ShiftLength) - 1;
            if (!chipAnswers) {
                _dataOut[sequence][i] = allOnes;
            } else {
                _dataOut[sequence][i] = frames[i].ShiftLength == 32 ? _chipJtagId : 0;
            }
        }
    }

    public uint Seq_GetDataOut(int sequence, int frame) {
        return _dataOut[sequence][frame];
    }
}
