using System.Collections.Generic;
using System.IO;
using OBTAVEL;
using PromoPlugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ButtonTests
{
    [Fact]
    public void PromoButtonShowsTheItemAndOpensItsUtmLink()
    {
        Host.NewDevice(RuntimePlatform.Android);
        Texture2DUtils.TryLoad(Path.Combine(Host.sample_dir, "chess.png"), out Texture2D icon, TextureFormat.RGBA32);
        PromoItem item = new PromoItem { app_bundle = "com.example.chess", app_alias = "chess.alias", app_name = "Chess Club" };
        GameObject button_object = new GameObject("PromoButton");
        Image image = button_object.AddComponent<Image>();
        GameObject label_object = new GameObject("Label");
        Text label = label_object.AddComponent<Text>();
        label_object.transform.SetParent(button_object.transform);
        PromoButton button = button_object.AddComponent<PromoButton>();

        button.Init(new PackageData(item, icon), 0);
        string printed = Host.Printed(button.Action);

        Assert.Same(icon, image.sprite.texture);
        Assert.Equal("Chess Club", label.text);
        Assert.Contains("OpenURL: market://details?id=chess.alias&referrer=utm_source=obtavel_referral&utm_medium=PromoBox", printed);
        Assert.Contains("Analytics: MoreGames MainMenu=com.example.chess, Platform=Android", printed);

        // With an empty alias, Action prints nothing at all: it opens no link and logs no
        // analytics event.
        item.app_alias = "";
        button.Init(new PackageData(item, icon), 0);
        Assert.Equal("", Host.Printed(button.Action));
    }

    [Fact]
    public void MoreGamesOpensThePublishersStoreSearch()
    {
        Host.NewDevice();
        // The cache is written under the plug-in's own promo_version before Start, so the start
        // begins from this saved set.
        Host.WriteCache(PromoModule.promo_version);
        Host.Start(new List<string>());

        string printed = Host.Printed(new GameObject("MoreGames").AddComponent<OpenPublishserAccount>().Action);

        Assert.Contains("OpenURL: market://search?q=pub:Example+Games", printed);
        Assert.Contains("Analytics: MoreGames MoreGames=Example+Games, Platform=WindowsEditor", printed);
    }
}
