using System;
using System.IO;
using PixRegistryAccess;
using SimpleLog;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class StartupSettingsTests
{
    static string ReadShared(string file)
    {
        // FileShare.ReadWrite lets this read succeed while the log's file listener may still hold
        // the file open for writing.
        using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var r = new StreamReader(s))
            return r.ReadToEnd();
    }

    [Fact]
    public void FirstStepsOfAStartTakeDataDirAndEnvironmentFromTheStore()
    {
        // A fresh GUID-named folder means the Logs, Configuration and Jobs checks cannot pass on
        // folders left by an earlier run.
        string data = Path.Combine(Path.GetTempPath(), "pc-data-" + Guid.NewGuid().ToString("N"));
        RegistryKey cv = Registry.LocalMachine.CreateSubKey(DefaultValues.RegCurrPath);
        cv.SetValue("DataDir", data);
        cv.SetValue(DefaultValues.environment, "devenv");
        cv.Close();

        // This comes before the log path is used, because the log file below must land under the
        // DataDir just written.
        DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
        string logFile = Path.Combine(DefaultValues.LogPath, "DorbeDex.log");
        Log.SetFileListener(logFile, 1024 * 1024, 2, true);
        Log.Info("first step logged");
        DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);

        foreach (string sub in new[] { "Logs", "Configuration", "Jobs" })
            Assert.True(Directory.Exists(Path.Combine(data, sub)), sub);
        Assert.Contains("first step logged", ReadShared(logFile));
        Assert.Equal("api.devenv.torrario.net", DefaultValues.ApiServer);
    }
}
