// Stand-in for the maker's framework (namespaces OBTAVEL and OBTAVEL.ADS): not the maker's code, a small
// working replacement with only the members that the plug-in calls, each written from how it is called.
// AnalyticsManager stands in for the analytics service: it prints the event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OBTAVEL.ADS;
using UnityEngine;

namespace OBTAVEL
{
    //============================================================================
    // Marks a static start-up method; the method tells Done once its type has started.
    [AttributeUsage(AttributeTargets.Method)]
    public class AwakeStatic : Attribute
    {
        private static readonly HashSet<Type> started = new HashSet<Type>();

        public static void Done(Type type) { started.Add(type); }
    }

    //============================================================================
    // Runs coroutines for static code, on one hidden object.
    public class CoroutineHandler : MonoBehaviour
    {
        private static CoroutineHandler instance;

        public static Coroutine Start(IEnumerator routine)
        {
            if (!instance) instance = new GameObject("CoroutineHandler").AddComponent<CoroutineHandler>();
            return instance.StartCoroutine(routine);
        }
    }

    //============================================================================
    public static class NextFrameCall
    {
        public static void Add(Action action) { CoroutineHandler.Start(CallNextFrame(action)); }

        // PlayerPrefs are written to disk on the next frame.
        public static void SavePrefs() { Add(PlayerPrefs.Save); }

        private static IEnumerator CallNextFrame(Action action)
        {
            yield return null;
            action();
        }
    }

    //============================================================================
    public static class ConstSettings
    {
        public static string GetApplicationAlias() { return Application.identifier; }

        // Icons are kept beside the promo data, under PromoModule.GetExternalPath().
        public static string GetStorageIconPath(string app_bundle)
        {
            return Application.persistentDataPath + "/OBTAVELPromo/" + app_bundle + ".png";
        }

        // The store link of app_alias with the UTM referrer of this app.
        public static string GetUTMLink(string app_alias, string utm_medium, string utm_source, AdType ad_type, string utm_content, bool escape)
        {
            string utm = "utm_source=" + utm_source + "&utm_medium=" + utm_medium + "&utm_campaign=" + GetApplicationAlias();
            if (!string.IsNullOrEmpty(utm_content)) utm += "&utm_content=" + utm_content;
            if (Application.platform == RuntimePlatform.IPhonePlayer) return "itms-apps://itunes.apple.com/app/" + app_alias + "?" + utm;
            return "market://details?id=" + app_alias + "&referrer=" + (escape ? WWW.EscapeURL(utm) : utm);
        }
    }

    //============================================================================
    public static class Texture2DUtils
    {
        public static bool TryLoad(string path, out Texture2D texture, TextureFormat format)
        {
            texture = new Texture2D(2, 2, format, false);
            return File.Exists(path) && texture.LoadImage(File.ReadAllBytes(path));
        }

        // Saves the icon where GetStorageIconPath points for the bundle.
        public static void CacheLikeIconFor(string app_bundle, Texture2D icon)
        {
            string path = ConstSettings.GetStorageIconPath(app_bundle);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, icon.EncodeToPNG());
        }
    }

    //============================================================================
    public static class WeightedRandom
    {
        // Draws an index with a chance in proportion to its weight; with no positive weight, any
        // index alike.
        public static int RandomW(float[] weights)
        {
            float total = weights.Sum(w => Math.Max(w, 0));
            if (total <= 0) return UnityEngine.Random.Range(0, weights.Length);
            float draw = UnityEngine.Random.Range(0f, total);
            for (int i = 0; i < weights.Length; ++i)
            {
                draw -= Math.Max(weights[i], 0);
                if (draw < 0) return i;
            }
            return Array.FindLastIndex(weights, w => w > 0);
        }
    }

    //============================================================================
    public static class Languages
    {
        // The two-letter code of the system's language, "en" where none is set.
        public static string GetLanguage()
        {
            string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return code == "iv" ? "en" : code;
        }
    }

    //============================================================================
    public static class Utils
    {
        public static string Md5Sum(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public static void LogException(this Exception ex, string tag) { Debug.LogError(tag + " " + ex.Message); }

        public static string ConvertToString<T>(this IEnumerable<T> items) { return string.Join(", ", items); }
    }

    //============================================================================
    public enum AnalyticsEvents { MoreGames }

    public static class AnalyticsManager
    {
        public static void Log(string evt, Dictionary<string, object> categories)
        {
            Debug.Log("Analytics: " + evt + " " + string.Join(", ", categories.Select(c => c.Key + "=" + c.Value)));
        }
    }
}

namespace OBTAVEL.ADS
{
    public enum AdType { None }
}
