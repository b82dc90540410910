/*
 * Loads Launcher.exe and checks that its ICD10.Payload zip holds at least the program, its config,
 * both databases and the DRG program. It then calls the private static Prepare by reflection on a
 * new temp folder and expects a refusal wrapped in TargetInvocationException. The folder must
 * exist afterwards but stay empty.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void LauncherCarriesTheProgramAndRefusesAPayloadThatIsNotTheLicensedBuild()
    {
        var launcher = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "launcher", "Launcher.exe"));
        using (var zip = new ZipArchive(launcher.GetManifestResourceStream("ICD10.Payload")))
            Assert.Subset(zip.Entries.Select(e => e.FullName).ToHashSet(), new[] { "ICD10Desktop.exe", "ICD10Desktop.exe.config", "ICD10_CM.db", "ICD10_PCS.db", "DRGSimulator/DRGSimulator.exe" }.ToHashSet());
        string destination = Path.Combine(Path.GetTempPath(), "icd10-share-" + Guid.NewGuid().ToString("N"));
        var prepare = launcher.GetType("Launcher").GetMethod("Prepare", BindingFlags.NonPublic | BindingFlags.Static);
        var refusal = Assert.Throws<TargetInvocationException>(() => prepare.Invoke(null, new object[] { destination }));
        Assert.Equal("程式內附檔案校驗失敗，請重新取得分享版 EXE。", refusal.InnerException.Message);
        Assert.Empty(Directory.GetFileSystemEntries(destination));
    }
}
