using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace QUANOVIO.Tests.Start;

/// <summary>
/// Before any test runs, points the licence service at this machine and keeps app data out of the home folder.
/// TimeoutWebClient sends its requests through the system proxy, which it reads from https_proxy: here a loopback
/// port where nothing listens, so the service always refuses and no request leaves the machine. The licence file
/// and the trial-start copies go to a temp folder (ApplicationData and LocalApplicationData follow XDG_*).
/// </summary>
internal static class OfflineLicenceService
{
    [ModuleInitializer]
    internal static void PointAtThisMachine()
    {
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
        string root = Path.Combine(Path.GetTempPath(), "quanovio-tests-" + Environment.ProcessId);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        // GetFolderPath gives "" for a folder that doesn't exist, so both are made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }
}
