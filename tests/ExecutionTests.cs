using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StaplCard;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace AlgoStapl.Tests;

/// <summary>
/// The chosen actions, run by the Programming queue's execution step through the card's player
/// service on the image that region 0's write put on the card.
/// </summary>
public class ExecutionTests : IClassFixture<StaplPlayerService> {
    /// <summary>
    /// OneTimeInit puts the player where the service looks for it, and the region write puts the
    /// image at /tmp/IMAGE{dut}.BIN. Only then is the execution step (queue index 2) taken.
    /// </summary>
    private static IRun PrepareExecution(int dutId, params string[] actions) {
        AlgoStaplPlayer driver = DriverTests.LoadDriver(DriverTests.ChipJtagId, dutId);
        driver.OneTimeInit();
        driver.SetUserSelectedActions(actions);
        DriverTests.RegionWrite(driver).BeginWrite(new MultiSlice(Encoding.ASCII.GetBytes(DriverTests.Stapl), 0));
        return DriverTests.QueuedOperation(driver, 2);
    }

    [Fact]
    public void ActionsInTheFile_RunInTurnAndThePlayersLinesAreLogged() {
        IRun execution = PrepareExecution(3, "PROGRAM", "VERIFY");
        // The logger writes to standard output, so redirecting it captures the player's lines. The
        // finally restores it even when Run throws.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try {
            execution.Run();
        } finally {
            Console.SetOut(console);
        }

        // Each of the player's lines is logged after a "DUT3: " prefix.
        Assert.Contains("DUT3: Action PROGRAM of /tmp/IMAGE3.BIN done", log.ToString());
        Assert.Contains("DUT3: Action VERIFY of /tmp/IMAGE3.BIN done", log.ToString());
        Assert.Contains("DUT3: [SUCCESS]", log.ToString());
    }

    [Fact]
    public void AnActionTheFileLacks_FailsWithThePlayersErrorLines() {
        // ERASE has no ACTION line in the image, so the service answers with exit code 4.
        IRun execution = PrepareExecution(4, "ERASE");

        var error = Assert.Throws<ViperException>(() => execution.Run());
        Assert.Equal(ErrorCodes.GENERICREPEAT, error.ErrorCode);
        Assert.Contains("Error: action ERASE is not in /tmp/IMAGE4.BIN", error.Message);
        Assert.Contains("Exit code = 4", error.Message);
    }

    [Fact]
    public void AnActionNameWithASpace_IsRefusedBeforeItIsSent() {
        // Sent as is, the space would split the name into two words of the request, and the
        // service takes the first word that starts with -a.
        IRun execution = PrepareExecution(5, "PROGRAM -aVERIFY");

        var error = Assert.Throws<ViperException>(() => execution.Run());
        Assert.Equal(ErrorCodes.GENERICREPEAT, error.ErrorCode);
        Assert.Equal("DUT5 invalid STAPL action name.", error.Message);
    }

    [Fact]
    public void NoActionSelected_Fails() {
        IRun execution = PrepareExecution(6);

        var error = Assert.Throws<ViperException>(() => execution.Run());
        Assert.Equal(ErrorCodes.GENERICREPEAT, error.ErrorCode);
        Assert.Equal("DUT6 no STAPL action selected.", error.Message);
    }
}

/// <summary>
/// How the player's reply is gathered from a service that answers in two pieces and closes.
/// </summary>
public class PlayerReplyTests {
    /// <summary>
    /// In the first case the service sends a full reply without CMDDONE and closes. In the second
    /// case CMDDONE is split across two writes. Both must give the reply without CMDDONE.
    /// </summary>
    [Theory]
    [InlineData("Exit code = 0\n[SUCCESS]\n", "")]
    [InlineData("Exit code = 0\n[SUCCESS]\nCMD", "DONE\n")]
    public void TheReplyEndsAtCmdDoneOrWhenTheServiceCloses(string first, string second) {
        var listener = new TcpListener(IPAddress.Loopback, 50022);
        listener.Start();
        try {
            Task.Run(() => {
                using TcpClient client = listener.AcceptTcpClient();
                // The request is read once and ignored.
                client.GetStream().Read(new byte[4096], 0, 4096);
                client.GetStream().Write(Encoding.ASCII.GetBytes(first));
                // The pause makes the second piece arrive in a separate read.
                Thread.Sleep(300);
                client.GetStream().Write(Encoding.ASCII.GetBytes(second));
            });
            // Running the call on another task lets the test time out after five seconds instead
            // of hanging.
            Task<string> reply = Task.Run(() => LinuxUtils.RunStaplPlayerCommand("-aPROGRAM tmp/IMAGE0.BIN"));

            Assert.True(reply.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("Exit code = 0\n[SUCCESS]\n", reply.Result);
        } finally {
            // Stopping the listener frees the port for the next case.
            listener.Stop();
        }
    }
}
