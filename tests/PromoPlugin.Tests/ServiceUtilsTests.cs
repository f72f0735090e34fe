/*
 * Checks the static platform helpers against the platform faked by Host.NewDevice. It covers
 * market URL schemes and platform names per platform, including an explicit override, and which
 * promo items FilterPromoSets keeps.
 */
using System.Linq;
using PromoPlugin;
using UnityEngine;
using Xunit;

public class ServiceUtilsTests
{
    [Fact]
    public void MarketUrlFollowsTheDetectedOrOverriddenPlatform()
    {
        Host.NewDevice(RuntimePlatform.Android);
        Assert.Equal("market://details?id=com.a", MarketBridge.GetAppMarketURL("com.a"));
        Host.NewDevice(RuntimePlatform.IPhonePlayer);
        Assert.Equal("itms-apps://itunes.apple.com/app/id1", MarketBridge.GetAppMarketURL("id1"));
        Assert.Equal("IOS", ServiceUtils.GetPlatformName());

        // After the override, the URL and the name follow WIN although the device is still an
        // iPhone.
        ServiceUtils.OverridePlatform(ServiceUtils.PLATFORM.WIN);
        Assert.Equal("ms-windows-store:navigate?appid=9A", MarketBridge.GetAppMarketURL("9A"));
        Assert.Equal("WP", ServiceUtils.GetPlatformName());
    }

    [Fact]
    public void FilterDropsOnAndroidTheRunningAppZeroWeightAndInstalledApps()
    {
        // Only com.zero has weight 0, and every other item weighs 1.
        PromoItem[] set = new[] { "com.running", "com.zero", "com.installed", "com.kept" }
            .Select(b => new PromoItem { app_bundle = b, weight = b == "com.zero" ? 0 : 1 }).ToArray();
        Host.NewDevice(RuntimePlatform.Android);
        Application.identifier = "com.running";
        AndroidJavaObject.installed_packages.Add("com.installed");
        // Android drops the running app, the zero-weight item and any installed package.
        Assert.Equal(new[] { "com.kept" }, ServiceUtils.FilterPromoSets(set).Select(i => i.app_bundle));
        Application.platform = RuntimePlatform.WindowsEditor;
        // In the editor the set passes through unfiltered, while a Windows player gets an empty
        // result.
        Assert.Equal(set, ServiceUtils.FilterPromoSets(set));
        Application.platform = RuntimePlatform.WindowsPlayer;
        Assert.Empty(ServiceUtils.FilterPromoSets(set));
    }
}
