// Plays the host for the tests: the promo server stand-in on 127.0.0.1 with a copy of the sample, a new
// data folder a test, the plug-in's start run to its end, and what it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using OBTAVEL;
using PromoPlugin;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static readonly string[] apps = { "puzzle", "racing", "chess" };
    public static readonly string sample_dir = Path.Combine(AppContext.BaseDirectory, "sample");
    public static string server_dir;
    public static string server;

    // Before PromoModule reads PROMO_HOST.
    [ModuleInitializer]
    internal static void StartServer()
    {
        TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server_dir = Directory.CreateTempSubdirectory("promo-server").FullName;
        foreach (string file in Directory.GetFiles(sample_dir)) File.Copy(file, Path.Combine(server_dir, Path.GetFileName(file)));
        PromoServer.Start(port, server_dir);
        server = "http://127.0.0.1:" + port + "/";
        Environment.SetEnvironmentVariable("PROMO_HOST", server);
    }

    public static void NewDevice(RuntimePlatform platform = RuntimePlatform.WindowsEditor)
    {
        Application.persistentDataPath = Directory.CreateTempSubdirectory("promo-device").FullName;
        Application.platform = platform;
        Application.identifier = "com.example.game";
        AndroidJavaObject.installed_packages.Clear();
        ServiceUtils.OverridePlatform();
    }

    // The sample promo set under bundle names of its own (tag + puzzle, racing, chess), so that what
    // the plug-in keeps from another test's start does not meet them.
    public static string SampleSet(string host, out string tag)
    {
        tag = "com.t" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".";
        return File.ReadAllText(Path.Combine(sample_dir, "promo_set.json")).Replace("com.example.", tag).Replace("{host}", host);
    }

    public static string ServeSample()
    {
        File.WriteAllText(Path.Combine(server_dir, "promo_set.json"), SampleSet("{host}", out string tag));
        return tag;
    }

    // A promo set and its icons saved by an earlier start, whose icon links no longer answer, and the
    // timer not due.
    public static string WriteCache(int version)
    {
        Directory.CreateDirectory(PromoModule.GetExternalPath());
        File.WriteAllText(PromoModule.GetExternalPath() + "promo_data.json", SampleSet(server + "missing-", out string tag));
        foreach (string app in apps)
        {
            File.Copy(Path.Combine(sample_dir, app + ".png"), ConstSettings.GetStorageIconPath(tag + app));
        }
        PlayerPrefs.SetInt("PromoVersion", version);
        PlayerPrefs.SetString("LastPromoUpd", DateTime.Now.AddDays(1).ToString());
        return tag;
    }

    // Starts the plug-in as the engine would and runs frames until it is done.
    public static List<PackageData> Start(List<string> publishers)
    {
        List<PackageData> items = new List<PackageData>();
        Action<PackageData> on_item = items.Add;
        Action<string> on_publisher = publishers.Add;
        PromoModule.OnPackageReceived += on_item;
        PromoModule.OnAccAliasReceived += on_publisher;
        try
        {
            PromoModule.StaticAwake();
            Assert.True(EngineLoop.RunUntilIdle(30));
        }
        finally
        {
            PromoModule.OnPackageReceived -= on_item;
            PromoModule.OnAccAliasReceived -= on_publisher;
        }
        return items;
    }

    public static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }
}
