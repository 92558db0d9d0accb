using System.Threading;
using Xunit;
using ZenriLio;

public class HandlerTests
{
    static readonly Mutex StoreLock = new Mutex();

    [Fact]
    public void AnswersVersionAndRejectsUnknownOrUnterminatedCommands()
    {
        var handler = new CommandHandler_1_1.Handler_1_1(StoreLock, false, false);
        Assert.Equal("1.1<EOF>", handler.HandleCommand("GV<EOF>"));
        Assert.Equal(ErrorCode.err_protocol.ToErrorString(), handler.HandleCommand("ZZ<EOF>"));
        Assert.Equal(ErrorCode.err_connection_corrupted.ToErrorString(), handler.HandleCommand("GV"));
        string version10 = new CommandHandler_1_0.Handler_1_0(StoreLock, false, false).HandleCommand("GV<EOF>");
        Assert.Equal("1.0<EOF>", version10);
    }

    [Fact]
    public void RestrictedModeDeniesStoreChangesAndOemModeNeedsSetLicense()
    {
        var restricted = new CommandHandler_1_1.Handler_1_1(StoreLock, true, false);
        Assert.Equal(ErrorCode.err_access_denied.ToErrorString(), restricted.HandleCommand("RL X<EOF>"));
        var oem = new CommandHandler_1_1.Handler_1_1(StoreLock, false, true);
        Assert.Equal(ErrorCode.err_license_not_set.ToErrorString(), oem.HandleCommand("GS<EOF>"));
    }

    [Fact]
    public void ACommandThatThrowsLeavesTheBuffer()
    {
        foreach (bool version11 in new[] { true, false })
        {
            var storeLock = new Mutex();
            CommandHandler.IHandler handler = version11 ? new CommandHandler_1_1.Handler_1_1(storeLock, false, false) : new CommandHandler_1_0.Handler_1_0(storeLock, false, false);
            // Another connection's thread ended while it held the store lock, so GS's wait throws.
            var thread = new Thread(() => storeLock.WaitOne());
            thread.Start();
            thread.Join();
            Assert.Throws<AbandonedMutexException>(() => handler.HandleCommand("GS<EOF>"));
            Assert.Equal(version11 ? "1.1<EOF>" : "1.0<EOF>", handler.HandleCommand("GV<EOF>"));
        }
    }
}
