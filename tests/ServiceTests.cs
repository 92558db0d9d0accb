using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the built licence service (LicenseService/App.config: 127.0.0.1:9211) for the tests that
/// talk to it as its clients do.
/// </summary>
public class ServiceFixture : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
    readonly Process service;

    public ServiceFixture()
    {
        service = Start(Path.Combine(Root, "LicenseService/bin/Debug/LicenseService.exe"), "");
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", 9211).Close(); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public static Process Start(string exe, string arguments)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        return Process.Start(info);
    }

    public void Dispose()
    {
        if (!service.HasExited)
            service.Kill();
    }
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
    static string[] Talk(params string[] messages)
    {
        var answers = new string[messages.Length];
        using (var client = new TcpClient("127.0.0.1", 9211))
        using (NetworkStream stream = client.GetStream())
        {
            for (int i = 0; i < messages.Length; i++)
            {
                byte[] request = Encoding.UTF8.GetBytes(messages[i] + "<EOF>");
                stream.Write(request, 0, request.Length);
                var buffer = new byte[65536];
                int n = stream.Read(buffer, 0, buffer.Length);
                answers[i] = Encoding.UTF8.GetString(buffer, 0, n);
                if (n == 0)
                    break;
            }
        }
        return answers;
    }

    [Fact]
    public void ServesBothProtocolsAndClosesOnUnknownVersion()
    {
        Assert.Equal(new[] { "1.1<EOF>", "1.1<EOF>", "OK<EOF>" }, Talk("1.1", "GV", "CL"));
        Assert.Equal(new[] { "1.0<EOF>", "1.0<EOF>", "UNKNOWN COMMAND<EOF>" }, Talk("1.0", "GV", "CP"));
        Assert.Equal(new[] { "ERROR<EOF>", "" }, Talk("2.0", "GV"));
    }

    static int Nlt(string arguments)
    {
        using (Process nlt = ServiceFixture.Start(Path.Combine(ServiceFixture.Root, "NLT/bin/Debug/NLT.exe"), arguments))
        {
            nlt.WaitForExit();
            return nlt.ExitCode;
        }
    }

    [Fact]
    public void NltVerbsGiveTheirExitCodes()
    {
        Assert.Equal(0, Nlt("hwfp"));
        Assert.Equal(103, Nlt("bogus"));
        Assert.Equal(105, Nlt("activate"));
        Assert.Equal(108, Nlt("activate SN-1"));
        Assert.Equal(110, Nlt("deactivate SN-1"));
        Assert.Equal(112, Nlt("remove SN-1"));
        Assert.Equal(107, Nlt("load missing.lcxp"));
        Assert.Equal(109, Nlt("download SN-1"));
        Assert.Equal(104, Nlt("proxy host 70000"));
    }

    [Fact]
    public void NltLoadFailsOnlyWhenALicenceOfThePackageIsRefused()
    {
        string path = Path.Combine(Path.GetTempPath(), "unsigned.lcxp");
        var package = new NLT.PackageContents { ContentType = NLT.PackageContentType.Packages };
        package.Export(path);
        Assert.Equal(0, Nlt("load \"" + path + "\""));
        package.Licenses["SN-9"] = "<License><Product><Serial>SN-9</Serial></Product></License>";
        package.Export(path);
        Assert.Equal(111, Nlt("load \"" + path + "\""));
        File.WriteAllText(path, "no package");
        Assert.Equal(114, Nlt("load \"" + path + "\""));
    }
}
