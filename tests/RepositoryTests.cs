using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenriLio.Service.Repository;
using ZenriLio.Service.Repository.DataObjects;
using ZenriLio.Service.Repository.Repositories;

// Runs on the SqlServerCe stand-in, on the MariaDB that .ci/run starts.
public class RepositoryTests
{
    static readonly DateTime Today = DateTime.Today;

    static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static SqlServerCeRepository Open(string folder)
    {
        var repository = new SqlServerCeRepository();
        repository.Initialize(folder);
        return repository;
    }

    [Fact]
    public void StoresLicencesAndNodeInformationAndReopensThem()
    {
        string folder = NewFolder();
        IRepository repository = Open(folder);
        repository.AddLicense("L1", "Permanent", "PagePack", Today.AddDays(-1), Today.AddDays(30), 365, 100, "file");
        repository.AddLicense("L1", "Permanent", "PagePack", Today.AddDays(-1), Today.AddDays(60), 365, 200, "file2");
        repository.AddNodeInformation("DeploymentId", "D1");
        repository.UpdateNodeInformation("DeploymentId", "D2");
        string fingerprint = repository.GetNodenformation("HardwareFingerprint").Value;

        repository = Open(folder);
        var licence = repository.GetLicense("L1");
        Assert.Equal("file2", licence.LicenseFile);
        Assert.Equal(200, licence.PageCount);
        Assert.Equal(Today.AddDays(60), licence.ExpirationDate);
        Assert.Single(repository.GetLicenses());
        Assert.Equal("D2", repository.GetNodenformation("DeploymentId").Value);
        Assert.Equal(fingerprint, repository.GetNodenformation("HardwareFingerprint").Value);
        Assert.Throws<ArgumentException>(() => repository.UpdateNodeInformation("HardwareFingerprint", "x"));
        Assert.ThrowsAny<Exception>(() => repository.AddNodeInformation("DeploymentId", "D3"));
        Assert.Null(repository.GetLicense("none"));
    }

    [Fact]
    public void ActivationDecidesValidityAndStatusIsStored()
    {
        IRepository repository = Open(NewFolder());
        repository.AddLicense("A", "Permanent", "PagePack", null, Today.AddDays(30), 365, 100, "f");
        Assert.Empty(repository.GetValidLicenses());
        repository.ActivateLicense("A", Today.AddDays(-2));
        repository.ActivateLicense("A", Today.AddDays(-1));
        Assert.Equal(Today.AddDays(-2), repository.GetValidLicenses().Single().ActivationDate);
        repository.DeactivateLicense("A");
        Assert.Empty(repository.GetValidLicenses());

        DateTime noticed = new DateTime(2026, 1, 2, 3, 4, 5);
        repository.UpdateLicenseStatus("A", License.StatusWarningLevel2, noticed);
        var licence = repository.GetLicense("A");
        Assert.Equal(License.StatusWarningLevel2, licence.NotificationStatus);
        Assert.Equal(noticed, licence.NotificationUTC);
        Assert.True(repository.DeleteLicense("A"));
        Assert.NotNull(repository.GetLicense("A"));
    }

    [Fact]
    public void UsageIsCountedPerServerAndPeriod()
    {
        IRepository repository = Open(NewFolder());
        string machine = SqlServerCeRepository.GetMachineName();
        repository.AddLicense("U", "Permanent", "PagePack", Today.AddDays(-40), Today.AddDays(30), 365, 1000, "f");
        repository.AddUsage("U", machine, Today, 0, 10);
        repository.AddUsage("U", machine, Today, 0, 5);
        repository.AddUsage("U", "OTHER", Today, 0, 20);
        repository.AddUsage("U", machine, Today.AddDays(-31), 0, 7);
        Assert.True(repository.AddPages("U", machine, Today, 5));
        Assert.False(repository.AddPages("U", "NONE", Today, 5));
        Assert.Throws<ArgumentException>(() => repository.AddPages("U", machine, Today, -1));

        Assert.Equal(35, repository.GetUsedPageCount("U", Today, Today));
        Assert.Equal(42, repository.GetUsedPageCount("U", Today.AddDays(-31), Today));
        Assert.Equal(0, repository.GetUsedPageCount("U", Today.AddDays(1), Today.AddDays(2)));

        repository.UnlockUsageInfo("U", Today);
        var full = repository.GetLicense("U", UsageInformationType.Full);
        Assert.Equal(3, full.UsageInformations.Count);
        Assert.All(full.UsageInformations.Where(u => u.Period == Today), u => Assert.Equal(2, u.Flag & 2));
        Assert.Equal(2, repository.GetLicense("U", UsageInformationType.Local).UsageInformations.Count);
    }

    [Fact]
    public void ValidLicenceNeedsCurrentDatesAndPagesLeft()
    {
        IRepository repository = Open(NewFolder());
        repository.AddLicense("E", "Permanent", "PagePack", Today.AddDays(-30), Today.AddDays(-1), 365, 100, "f");
        Assert.Equal(LicenseStatus.NoValidLicense, repository.HasValidLicense());
        repository.AddLicense("V", "Permanent", "PagePack", Today.AddDays(-1), Today.AddDays(30), 365, 100, "f");
        repository.AddUsage("V", "SRV", Today, 0, 40);
        Assert.Equal(LicenseStatus.ValidLicense, repository.HasValidLicense());
        Assert.True(repository.AddPages("V", "SRV", Today, 60));
        Assert.Equal(LicenseStatus.NoValidLicense, repository.HasValidLicense());
    }
}
