using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZenriLio;

// The licence store jobs of both protocols, on licence files made here: they carry no signature
// of the licence server, so every import ends at the signature check.
public class LicenseStoreTests
{
    static readonly Mutex StoreLock = new Mutex();
    const string Licence = "<License><Product><Serial>LS-1</Serial><Name>Scan</Name><Version>2.0</Version><Type>Beta</Type>"
        + "<Features><Feature>DontCall</Feature><Feature>OCR</Feature></Features></Product></License>";

    static CommandHandler.IHandler[] Handlers()
    {
        return new CommandHandler.IHandler[] { new CommandHandler_1_1.Handler_1_1(StoreLock, false, false), new CommandHandler_1_0.Handler_1_0(StoreLock, false, false) };
    }

    // 1.1 answers with the code; 1.0 answers ERROR and writes the code to the public log.
    static void Fails(CommandHandler.IHandler handler, string command, ErrorCode code)
    {
        handler.HandleCommand("CL<EOF>");
        string reply = handler.HandleCommand(command + "<EOF>");
        if (handler is CommandHandler_1_1.Handler_1_1)
            Assert.Equal(code.ToErrorString(), reply);
        else
            Assert.Equal("ERROR<EOF>", reply);
        Assert.Contains("ERROR:" + (int)code + " ", handler.HandleCommand("GL<EOF>"));
    }

    static string MakeFile(string name, string content)
    {
        string path = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllText(path, content);
        return path;
    }

    // An .lcxz is an Open Packaging Conventions package: a zip with its content types part.
    static string MakePackage(string name, string lcxContent)
    {
        string dir = Path.Combine(Path.GetTempPath(), name + ".d"), path = Path.Combine(Path.GetTempPath(), name);
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        File.Delete(path);
        File.WriteAllText(Path.Combine(dir, "[Content_Types].xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"lcx\" ContentType=\"text/xml\" /><Default Extension=\"txt\" ContentType=\"text/plain\" /></Types>");
        File.WriteAllText(Path.Combine(dir, lcxContent != null ? "LS-1.lcx" : "readme.txt"), lcxContent ?? "no licence");
        ZipFile.CreateFromDirectory(dir, path);
        return path;
    }

    [Fact]
    public void ImportOfLcxAndLcxzPackageFailsTheSignatureCheck()
    {
        string lcx = MakeFile("made-here.lcx", Licence), lcxz = MakePackage("made-here.lcxz", Licence);
        foreach (CommandHandler.IHandler handler in Handlers())
        {
            Fails(handler, "IL " + Licence, ErrorCode.LICERRORLICSIGNATURE);
            Fails(handler, "SL " + lcx, ErrorCode.LICERRORLICSIGNATURE);
            Fails(handler, "SL " + lcxz, ErrorCode.LICERRORLICSIGNATURE);
            Assert.DoesNotContain("LS-1", handler.HandleCommand("GS<EOF>"));
            Assert.Equal("<EOF>", handler.HandleCommand("GT LS-1<EOF>"));
        }
    }

    [Fact]
    public void SetLicenseNeedsAReadableLcxOrLcxzWithADontCallLicence()
    {
        string wrongExt = MakeFile("made-here.txt", Licence), noLicence = MakePackage("no-licence.lcxz", null);
        foreach (CommandHandler.IHandler handler in Handlers())
        {
            Fails(handler, "SL " + Path.Combine(Path.GetTempPath(), "missing.lcx"), ErrorCode.LICERRORCFILLER2);
            Fails(handler, "SL " + wrongExt, ErrorCode.LICERRORLICWRTEXT);
            Fails(handler, "SL " + noLicence, ErrorCode.LICINFOEXCODEMISSING);
            Fails(handler, "IL <License/>", ErrorCode.LICERRORLICCORRUPTED);
        }
    }

    [Fact]
    public void RemoveDeletesAStoredLicenceAndRefusesAnUnknownSerial()
    {
        foreach (CommandHandler.IHandler handler in Handlers())
        {
            // A licence of the store, as NLic loads it at start.
            var file = new LicFile();
            file.LoadLicFile(MakeFile("RM-1.lcx", Licence.Replace("LS-1", "RM-1")), LicFile.LOADTYPE.LOADTYPE_FILE);
            file.ExtractInfo();
            NLic.Instance.LicenseFileSet.AddLicense("RM-1", file);
            Assert.Equal("OK<EOF>", handler.HandleCommand("RL RM-1<EOF>"));
            Assert.False(File.Exists(file.m_filePath));
            Fails(handler, "RL RM-1", ErrorCode.LICERRORSLNULL);
        }
    }

    [Fact]
    public void ProductWithoutValidLicenceHasNoValidFeature()
    {
        string ocr = LicenseHelper.GetCRC32Value("OCR").ToString("X");
        foreach (CommandHandler.IHandler handler in Handlers())
        {
            Assert.Matches("^0(-W[0-9]+)?<EOF>$", handler.HandleCommand("SP P=Scan;V=2.0<EOF>"));
            Assert.Equal("invalid<EOF>", handler.HandleCommand("GF " + ocr + "<EOF>"));
            Fails(handler, "SP P=", ErrorCode.err_version_incompatible);
        }
    }

    [Fact]
    public void ProcessedPagesAreCounted()
    {
        // An installed machine has the licensing key; without it IncreaseProcessedPages writes nothing.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Normenex\Licensing").Close();
        foreach (CommandHandler.IHandler handler in Handlers())
        {
            Assert.Equal("OK<EOF>", handler.HandleCommand("PR 5<EOF>"));
            Fails(handler, "PR many", ErrorCode.err_unknown);
        }
        long before = PageCount();
        Handlers()[0].HandleCommand("PR 7<EOF>");
        Assert.Equal(before + 7, PageCount());
    }

    static long PageCount()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Normenex\Licensing"))
            return (long)key.GetValue("PageCount", 0L);
    }
}
