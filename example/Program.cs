// The host's part, as the engine would play it: sets the engine stand-in going, starts the plug-in,
// runs frames, fills a promo button per item, clicks the first, then the more-games button.
// Usage: Example [platform, such as Android] [installed packages, comma-separated]
using System;
using System.IO;
using PromoPlugin;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main(string[] args)
    {
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "promo-example");
        if (args.Length > 0) Application.platform = Enum.Parse<RuntimePlatform>(args[0]);
        if (args.Length > 1) AndroidJavaObject.installed_packages.AddRange(args[1].Split(','));

        PromoModule.OnAccAliasReceived += pub => Console.WriteLine("Publisher: " + pub);
        PromoModule.OnPackageReceived += item => Console.WriteLine("Promo item: " + item.app_bundle + ", icon " + item.app_icon.width + "x" + item.app_icon.height);
        PromoModule.StaticAwake();
        EngineLoop.RunUntilIdle();

        PackageData[] items = PromoModule.GetPromoItems(3);
        PromoButton first = null;
        for (int i = 0; i < items.Length; ++i)
        {
            GameObject button_object = new GameObject("PromoButton" + i);
            button_object.AddComponent<Image>();
            GameObject label_object = new GameObject("Label");
            label_object.AddComponent<Text>();
            label_object.transform.SetParent(button_object.transform);

            PromoButton button = button_object.AddComponent<PromoButton>();
            button.Init(items[i], i);
            if (first == null) first = button;
            Console.WriteLine("Button " + i + ": \"" + label_object.GetComponent<Text>().text + "\", sprite of " + button_object.GetComponent<Image>().sprite.texture.width + " px");
        }

        if (first != null) first.Action();
        new GameObject("MoreGames").AddComponent<OpenPublishserAccount>().Action();
    }
}
