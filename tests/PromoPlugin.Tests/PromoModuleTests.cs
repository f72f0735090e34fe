/*
 * Exercises the promo module end to end through the Host helper. Each test starts with NewDevice,
 * then prepares a served set or a local cache and calls Host.Start. It then checks the returned
 * items, the publisher names passed out, and the files and PlayerPrefs keys left behind. Bundles
 * are compared as sorted sequences, so the order Start returns is not tested. The tag from
 * ServeSample or WriteCache prefixes every bundle, so items can be traced to their source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OBTAVEL;
using PromoPlugin;
using UnityEngine;
using Xunit;

public class PromoModuleTests
{
    [Fact]
    public void StartFetchesSavesAndAnnouncesThePromoSet()
    {
        Host.NewDevice();
        string tag = Host.ServeSample();
        List<string> publishers = new List<string>();

        List<PackageData> items = Host.Start(publishers);

        // Every entry of Host.apps must come back exactly once, carrying the served tag.
        Assert.Equal(Host.apps.Select(app => tag + app).OrderBy(b => b), items.Select(i => i.app_bundle).OrderBy(b => b));
        Assert.All(items, i => Assert.Equal(128, i.app_icon.width));
        Assert.Equal(new[] { "Example+Games" }, publishers);
        Assert.Contains(tag + "puzzle", File.ReadAllText(PromoModule.GetExternalPath() + "promo_data.json"));
        Assert.All(Host.apps, app => Assert.True(File.Exists(ConstSettings.GetStorageIconPath(tag + app))));
        // LastPromoUpd is stored as a time later than now, which marks when the next refresh falls
        // due.
        Assert.True(DateTime.Parse(PlayerPrefs.GetString("LastPromoUpd", "")) > DateTime.Now);
    }

    [Fact]
    public void AFailedFetchIsSentAgainAfterFiveSeconds()
    {
        Host.NewDevice();
        // With the set removed the first fetch fails. The sample reappears two seconds later, so
        // the items can only match if Start fetches again.
        File.Delete(Path.Combine(Host.server_dir, "promo_set.json"));
        Task<string> served = Task.Delay(2000).ContinueWith(_ => Host.ServeSample());

        List<PackageData> items = Host.Start(new List<string>());

        // served.Result waits for the delayed serve and yields its tag.
        Assert.Equal(Host.apps.Select(app => served.Result + app).OrderBy(b => b), items.Select(i => i.app_bundle).OrderBy(b => b));
    }

    [Fact]
    public void IconsNarrowerThan100PxAreNeitherSavedNorAnnounced()
    {
        Host.NewDevice();
        string tag = Host.ServeSample();
        string set_path = Path.Combine(Host.server_dir, "promo_set.json");
        // Pointing only the puzzle entry at narrow.png gives that app an icon under 100 px, while
        // chess and racing keep theirs.
        File.WriteAllText(set_path, File.ReadAllText(set_path).Replace("puzzle.png", "narrow.png"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "narrow.png"), Path.Combine(Host.server_dir, "narrow.png"), true);

        List<PackageData> items = Host.Start(new List<string>());

        Assert.Equal(new[] { tag + "chess", tag + "racing" }, items.Select(i => i.app_bundle).OrderBy(b => b));
        Assert.False(File.Exists(ConstSettings.GetStorageIconPath(tag + "puzzle")));
    }

    [Fact]
    public void StartWithTheTimerNotDueAnnouncesTheCachedSet()
    {
        Host.NewDevice();
        // The cache is written with the current version and no refresh is due, so Start must take
        // its items from the cache.
        string tag = Host.WriteCache(PromoModule.promo_version);
        List<string> publishers = new List<string>();

        List<PackageData> items = Host.Start(publishers);

        Assert.Equal(Host.apps.Select(app => tag + app).OrderBy(b => b), items.Select(i => i.app_bundle).OrderBy(b => b));
        Assert.All(items, i => Assert.Equal(128, i.app_icon.width));
        Assert.Equal(new[] { "Example+Games" }, publishers);
    }

    [Fact]
    public void AnOlderStoredVersionClearsTheCachedSetAndTheTimer()
    {
        Host.NewDevice();
        string tag = Host.WriteCache(PromoModule.promo_version - 1);

        List<PackageData> items = Host.Start(new List<string>());

        // Neither the returned items nor the rewritten promo_data.json may carry the old tag, and
        // PromoVersion is raised to the current value.
        Assert.DoesNotContain(items, i => i.app_bundle.StartsWith(tag));
        Assert.DoesNotContain(tag, File.ReadAllText(PromoModule.GetExternalPath() + "promo_data.json"));
        Assert.Equal(PromoModule.promo_version, PlayerPrefs.GetInt("PromoVersion", -1));
    }

    [Fact]
    public void GetPromoItemsGivesUpToNItemsWithIconsInDrawnOrder()
    {
        Host.NewDevice();
        string tag = Host.WriteCache(PromoModule.promo_version);
        // Removing chess's stored icon leaves two items that have icons.
        File.Delete(ConstSettings.GetStorageIconPath(tag + "chess"));
        Host.Start(new List<string>());

        PackageData[] all = PromoModule.GetPromoItems(3);
        PackageData[] first = PromoModule.GetPromoItems(1);

        Assert.Equal(new[] { tag + "puzzle", tag + "racing" }, all.Select(i => i.app_bundle).OrderBy(b => b));
        // A one-item draw returns the same bundle that led the three-item draw.
        Assert.Equal(all[0].app_bundle, Assert.Single(first).app_bundle);
        // A count of zero yields both items rather than none.
        Assert.Equal(2, PromoModule.GetPromoItems(0).Length);
    }
}
