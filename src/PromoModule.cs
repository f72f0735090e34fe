/*
 * Fetches a weighted list of promoted apps from a remote script, caches it and the app icons on
 * disk, and announces each promo whose icon is ready. At startup StaticAwake checks the stored
 * format version. On the next frame the cached JSON is applied first, then a new fetch is tried;
 * it runs at most once per timer window unless forced. Each parsed reply goes through SetPublisher
 * and InitPromoSet, which filter the items, order them by weighted draws, swap them into
 * promo_set, queue icon downloads and raise OnPackageReceived for items whose icon is already
 * cached. promo_set, icons_cache and enqueued_bundles are shared by these coroutines, and
 * blocking_access guards promo_set.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using OBTAVEL;
using System.Collections.Generic;

namespace PromoPlugin
{
    public static class PromoModule
    {
        /// <summary>
        /// Compared with the PromoVersion pref in CheckVersion; raising it clears the cached promo
        /// JSON and the fetch timer on the next start.
        /// </summary>
        public const int promo_version = 16;

        /// <summary>
        /// Turns on the Debug.Log output both here and in ServiceUtils.
        /// </summary>
        public static bool debug = false;
        /// <summary>
        /// Raised for each promo item whose icon is in icons_cache, either right after a new set is
        /// applied or when a queued icon arrives.
        /// </summary>
        public static event Action<PackageData> OnPackageReceived;
        /// <summary>
        /// Raised with each non-empty publisher value found in cached or received data.
        /// </summary>
        public static event Action<string> OnAccAliasReceived;

        /// <summary>
        /// The time of the next allowed fetch, written by SetNextPromoUpdate. The stored key keeps
        /// its name, LastPromoUpd.
        /// </summary>
        private const string next_promo_upd = "LastPromoUpd";
        /// <summary>
        /// Appended to bundle, platform and locale before hashing in ReceivePromoSet, so the
        /// request hash depends on it.
        /// </summary>
        private const string promo_key = "PrOmOhAsH";
        /// <summary>
        /// Base URL for requests; the PROMO_HOST environment variable takes priority when it is
        /// set.
        /// </summary>
        private static readonly string host = Environment.GetEnvironmentVariable("PROMO_HOST") ?? "https://promo.example/Scr/";
        private const string promo_data_file = "promo_data.json";

        private const float promo_set_update_interval = 1f;

        /// <summary>
        /// Total number of requests ReceivePromoSet makes, counting the first, before it gives up.
        /// </summary>
        private const int max_retry_efforts = 5;

        /// <summary>
        /// Set while GetIcons runs, so a second batch waits until the first one finishes.
        /// </summary>
        private static bool downloads_in_progress = false;
        /// <summary>
        /// Set around reads and writes of promo_set. Coroutines wait for it to clear, while
        /// EnqueDownloads, AnnounceAvailableItems and GetPromoItems skip their work instead.
        /// </summary>
        private static bool blocking_access = false;
        private static string publisher = "";


        /// <summary>
        /// Bundles whose icon download was queued but whose icon is not yet cached; removing a
        /// bundle from here when its icon is cached is what triggers its announcement.
        /// </summary>
        private static List<string> enqueued_bundles = new List<string>();
        private static List<PromoItem> promo_set = new List<PromoItem>();
        /// <summary>
        /// Maps each bundle to its icon; the first texture stored for a bundle is kept and later
        /// ones are ignored.
        /// </summary>
        private static Dictionary<string, Texture2D> icons_cache = new Dictionary<string, Texture2D>();


        [AwakeStatic]
        public static void StaticAwake()
        {
            AwakeStatic.Done(typeof(PromoModule));


            // A failure here is only logged; SavePromoData tries to create the folder again before
            // it writes.
            if (!Directory.Exists(GetExternalPath()))
            {
                try
                {
                    Directory.CreateDirectory(GetExternalPath());
                }catch(Exception ex)
                {
                    ex.LogException("PromoModule");
                }
            }

            // Runs before the deferred load, so a stale cached file is deleted before
            // LoadLocalResources could read it.
            CheckVersion();

            NextFrameCall.Add(LoadAtInitialization);
        }

        private static void CheckVersion()
        {
            // Returns -1 on the first run, so a fresh install also takes the clearing branch.
            int cur_version = PlayerPrefs.GetInt("PromoVersion", -1);
            if (cur_version < promo_version)
            {
                ClearLocalData();

                // An empty time string fails to parse in LoadPromoSet, which leaves
                // DateTime.MinValue, so the next call fetches at once.
                PlayerPrefs.SetString(next_promo_upd, "");
                PlayerPrefs.SetInt("PromoVersion", promo_version);
                NextFrameCall.SavePrefs();
            }
        }

        private static void ClearLocalData()
        {
            string path = PromoModule.GetExternalPath() + promo_data_file;
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    ex.LogException("PromoModule Remove File");
                }
            }
        }

        /// <summary>
        /// Applies the cached set first so items can appear before, or without, a network reply;
        /// LoadPromoSet then fetches if the timer allows.
        /// </summary>
        private static void LoadAtInitialization()
        {
            LoadLocalResources();
            LoadPromoSet();
        }

        private static void LoadLocalResources()
        {
            string path = PromoModule.GetExternalPath() + promo_data_file;
            if (File.Exists(path))
            {
                string data = null;
                try
                {
                    data = File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    ex.LogException("PromoModule: Read data error:");
                    // A read failure leaves the module empty until a fetch succeeds.
                    return;
                }

                PromoData promo_data = ParsePromoData(data);
                if(promo_data != null)
                {
                    //Start Load Icons
                    CoroutineHandler.Start(LoadCachedIcons(promo_data));

                    SetPublisher(promo_data.pub);
                    InitPromoSet(promo_data.promo_set);
                }
            }
        }

        private static IEnumerator LoadCachedIcons(PromoData data)
        {
            // Loads icons saved on earlier runs from the ConstSettings storage path; items with no
            // stored file are skipped here.
            int count = data.promo_set.Length;
            for(int i=0;i<count;++i)
            {
                string app_bundle = data.promo_set[i].app_bundle;
                string icon_path = ConstSettings.GetStorageIconPath(app_bundle);
                if(File.Exists(icon_path))
                {
                    Texture2D icon;
                    // Yields one frame before each file load, which spreads the decoding of
                    // several icons over separate frames.
                    yield return null;
                    if(Texture2DUtils.TryLoad(icon_path, out icon, TextureFormat.RGBA32))
                    {
                        // CacheIcon, unlike CacheAndSaveIcon, does not store the texture again,
                        // since it was just read from storage.
                        CacheIcon(app_bundle, icon);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a fetch only when the stored next-update time has passed or ignore_timer is true.
        /// An empty bundle and a negative platform make ReceivePromoSet use this app's own values.
        /// Example: with no stored key, the default is DateTime.Now.ToString(), which drops
        /// fractions of a second, so it parses to a time no later than now and the fetch starts.
        /// </summary>
        public static void LoadPromoSet(string bundle = "", int platform = -1, bool ignore_timer = false)
        {
            DateTime next_upd_time;
            DateTime.TryParse(PlayerPrefs.GetString(next_promo_upd, DateTime.Now.ToString()), out next_upd_time);
            if (next_upd_time <= DateTime.Now || ignore_timer)
            {
                CoroutineHandler.Start(ReceivePromoSet(bundle, platform));
            }
        }

        private static void SetPublisher(string val)
        {
            // Empty values are ignored, so a reply without pub keeps the earlier publisher.
            if(!string.IsNullOrEmpty(val))
            {
                publisher = val;
                if (debug) Debug.Log("PromoModule: publisher=" + val);
                if (OnAccAliasReceived != null) OnAccAliasReceived(val);
            }
        }

        private static void InitPromoSet(PromoItem[] set)
        {
            // Drops the items that ServiceUtils rules out for this device; an empty result leaves
            // the current promo_set untouched.
            List<PromoItem> filtered_set = ServiceUtils.FilterPromoSets(set);

            if (filtered_set.Count > 0)
            {
                CoroutineHandler.Start(SelectPromoItems(filtered_set));
            }
        }

        /// <summary>
        /// Orders the items by repeated draws without replacement, each draw using
        /// WeightedRandom.RandomW on the weights still left, so every item appears exactly once.
        /// Example: with indices [0,1,2], a draw of 1 appends item 1 and leaves [0,2], so a later
        /// draw of 1 means item 2.
        /// </summary>
        private static IEnumerator SelectPromoItems(List<PromoItem> set)
        {
            List<PromoItem> p_selection = new List<PromoItem>();
            List<float> weights = new List<float>();
            List<int> indices = new List<int>();
            int count = set.Count;
            for(int i=0;i<count;++i)
            {
                weights.Add(set[i].GetPromoWeight());
                indices.Add(i);
            }
            for(int i=0;i<count;++i)
            {
                if(weights.Count > 0)
                {
                    int index = WeightedRandom.RandomW(weights.ToArray());
                    p_selection.Add(set[indices[index]]);
                    weights.RemoveAt(index);
                    indices.RemoveAt(index);
                }
            }

            while (blocking_access) yield return null;
            // Waits for any reader to finish before the swap; the new list replaces promo_set as a
            // whole.
            BlockAccess(true);
            promo_set = p_selection;
            BlockAccess(false);
            // Order matters: AnnounceAvailableItems announces icons that are already cached right
            // away, while the rest are announced from the cache methods once their downloads
            // complete.
            EnqueDownloads();
            AnnounceAvailableItems();
        }

        private static void EnqueDownloads()
        {
            // Collects bundles that were never queued before and marks them in enqueued_bundles,
            // so a later set containing them does not queue them again.
            List<PackageInfo> queue = new List<PackageInfo>();
            if (!blocking_access)
            {
                BlockAccess(true);
                int count = promo_set.Count;
                for (int i = 0; i < count; ++i)
                {
                    string bundle = promo_set[i].app_bundle;
                    if (!enqueued_bundles.Contains(bundle))
                    {
                       enqueued_bundles.Add(bundle);
                       queue.Add(new PackageInfo(bundle, promo_set[i].icon_url));
                    }
                }
                BlockAccess(false);
            }

            // If promo_set was blocked, the queue stays empty and nothing is downloaded on this
            // call.
            if(queue.Count > 0)
            {
                CoroutineHandler.Start(GetIcons(queue));
            }
        }
           

        /// <summary>
        /// Downloads the icons one after another, each through LoadAppIcon into CacheAndSaveIcon.
        /// </summary>
        private static IEnumerator GetIcons(List<PackageInfo> queue)
        {
            while (downloads_in_progress) yield return null;
            downloads_in_progress = true;
            int count = queue.Count;
            for (int i = 0; i < count; ++i)
            {
                yield return LoadAppIcon(queue[i], CacheAndSaveIcon);
            }
            downloads_in_progress = false;
        }

        private delegate void IconLoaded(string app_bundle, Texture2D icon);
        /// <summary>
        /// Calls on_complete only for a successful download whose decoded texture is at least 100
        /// pixels wide; errors, empty URLs and narrower images end without a callback.
        /// </summary>
        private static IEnumerator LoadAppIcon(PackageInfo package_inf, IconLoaded on_complete)
        {
            Texture2D icon = null;
            if (package_inf != null && !string.IsNullOrEmpty(package_inf.icon_url))
            {
                using (WWW www = new WWW(package_inf.icon_url))
                {
                    yield return www;

                    if (string.IsNullOrEmpty(www.error))
                    {
                        // The 2x2 size is replaced by the image's own size when
                        // LoadImageIntoTexture decodes into this texture.
                        icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        www.LoadImageIntoTexture(icon);
                        icon.filterMode = FilterMode.Trilinear;
                        if (icon.width < 100) icon = null;
                    }
                }
            }

            if (icon != null && on_complete != null) on_complete(package_inf.app_bundle, icon);
        }

        public static string GetPublisher()
        {
            return publisher;
        }

        /// <summary>
        /// The next fetch is allowed 24 hours plus 0 to 22 whole hours from now, because the int
        /// overload of Random.Range excludes its upper bound. Example: a draw of 5 gives now + 29
        /// hours.
        /// </summary>
        private static void SetNextPromoUpdate()
        {
            PlayerPrefs.SetString(next_promo_upd, DateTime.Now.AddDays(1).AddHours(UnityEngine.Random.Range(0, 23)).ToString());
            NextFrameCall.SavePrefs();
        }

        private static void BlockAccess(bool param) { blocking_access = param; }

        /// <summary>
        /// Requests the promo set for the given or current bundle, platform and locale, signed with
        /// an MD5 of those values joined with promo_key.
        /// </summary>
        private static IEnumerator ReceivePromoSet(string b = "", int p = -1)
        {
            string bundle = b == "" ? ServiceUtils.GetAppBundle() : b;
            string platform = p >= 0 ?  p.ToString() : ServiceUtils.GetPlatform().ToString();
            string locale = Languages.GetLanguage().ToString();

            string hash = Utils.Md5Sum(bundle + platform + locale + promo_key);

            // The hash covers the raw values, while bundle and platform go into the query
            // URL-escaped.
            string url = host + "getpromosetjson.php?" + "bundle=" + WWW.EscapeURL(bundle) + "&platform=" + WWW.EscapeURL(platform) + "&locale=" + locale + "&hash=" + hash;
            if (debug) Debug.Log("PromoModule: ReceivePromoSet " + url);
            int attempts = 0;

            WWW www = null;
            do
            {
                // Each retry disposes the failed request and waits 5 seconds; with
                // max_retry_efforts at 5, that means at most 5 requests and 4 waits.
                if (attempts > 0)
                {
                    www.Dispose();
                    yield return new WaitForSeconds(5);
                }
                ++attempts;
                // Each attempt sends a new request.
                www = new WWW(url);
                yield return www;
            } while (!string.IsNullOrEmpty(www.error) && attempts < max_retry_efforts);

            // Disposes whichever request ended the loop, whether it succeeded or failed.
            using (www)
            {
                if (!string.IsNullOrEmpty(www.error))
                {
                    if (debug) Debug.LogWarning("PromoModule: Receive PromoSet from OBTAVEL server failed: " + www.error);
                }
                else
                {
                    // The raw text is saved before parsing, so it is written and the timer is
                    // reset even if it later fails to parse.
                    SavePromoData(www.text);

                    if (debug) Debug.Log("PromoModule: Received PromoSet: " + www.text);

                    PromoData promo_data = ParsePromoData(www.text);
                    if (promo_data != null)
                    {
                        SetPublisher(promo_data.pub);
                        InitPromoSet(promo_data.promo_set);
                    }
                }
            }
        }

        [ContextMenu("test")]
        private static void test()
        {
            // Logs the JSON that JsonUtility produces for PromoData, showing the field names
            // promo_set and pub that a reply has to use.
            Debug.Log(JsonUtility.ToJson(new PromoData(new PromoItem[3], "pub_acc")));
        }

        /// <summary>
        /// Shape of both the server reply and the cached file, read by JsonUtility through its
        /// public fields.
        /// </summary>
        private class PromoData
        {
            public PromoItem[] promo_set;
            public string pub;

            public PromoData(PromoItem[] promo_set, string pub)
            {
                this.promo_set = promo_set;
                this.pub = pub;
            }

            /// <summary>
            /// Declared with new, so it runs only through a PromoData-typed reference and not
            /// through object.ToString.
            /// </summary>
            new public string ToString()
            {
                if (promo_set == null) return "NULL";
                return "PromoData: [" + promo_set.ConvertToString() + " \npub=" + pub + "]";
            }
        }

        /// <summary>
        /// Returns null for empty text or for text JsonUtility rejects; callers then skip applying
        /// it.
        /// </summary>
        private static PromoData ParsePromoData(string raw_set)
        {
            if(string.IsNullOrEmpty(raw_set)) return null;
            try
            {
                return JsonUtility.FromJson<PromoData>(raw_set);
            }
            catch(Exception ex)
            {
                ex.LogException("PromoModule: ParsePromoSet failed:");
                return null;
            }
        }

        /// <summary>
        /// Empty text leaves both the file and the timer as they were, so the next LoadPromoSet
        /// fetches again. The timer is reset even if writing fails.
        /// </summary>
        private static void SavePromoData(string data)
        {
            if (data.Length > 0)
            {
                try
                {
                    string dir = PromoModule.GetExternalPath();

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllText(dir + promo_data_file, data);
                }catch (Exception ex)
                {
                    ex.LogException("PromoModule: write data error:");
                }
                SetNextPromoUpdate();
            }
        }

        /// <summary>
        /// Handles downloaded icons: stores them through Texture2DUtils as well as in memory, and
        /// announces the bundle only if it was still marked as queued.
        /// </summary>
        private static void CacheAndSaveIcon(string bundle, Texture2D icon)
        {
            if (!icons_cache.ContainsKey(bundle))
            {
                Texture2DUtils.CacheLikeIconFor(bundle, icon);
                icons_cache.Add(bundle, icon);

                if (enqueued_bundles.Remove(bundle))
                {
                    AnnounceAvailableItem(bundle);
                }
            }
        }

        private static void CacheIcon(string bundle, Texture2D icon)
        {
            if (!icons_cache.ContainsKey(bundle))
            {
                icons_cache.Add(bundle, icon);

                if (enqueued_bundles.Remove(bundle))
                {
                    AnnounceAvailableItem(bundle);
                }
            }
        }

        /// <summary>
        /// Finds the first item in promo_set with this bundle; a bundle that is no longer in the
        /// set is not announced.
        /// </summary>
        private static void AnnounceAvailableItem(string bundle)
        {
            PromoItem upd_item = null;
            for (int i = 0; i < promo_set.Count; ++i)
            {
                if(promo_set[i].app_bundle == bundle)
                {
                    upd_item = promo_set[i];
                    break;
                }
            }

            if(upd_item != null)
            {
                AnnounceAvailablePackage(upd_item);
            }
        }

        private static void AnnounceAvailablePackage(PromoItem p_item)
        {
            PackageData next_package = GetPackageData(p_item);
            if (next_package != null && OnPackageReceived != null) OnPackageReceived(next_package);
        }

        /// <summary>
        /// Announces only the items whose icons are already cached; the others are announced when
        /// their icons arrive.
        /// </summary>
        private static void AnnounceAvailableItems()
        {
            if (!blocking_access)
            {
                BlockAccess(true);
                int count = promo_set.Count;
                for (int i = 0; i < count; ++i)
                {
                    AnnounceAvailablePackage(promo_set[i]);
                }
                BlockAccess(false);
            }
        }

        /// <summary>
        /// Returns up to required_items packages that have icons, in promo_set order. A value of
        /// zero or less never matches the count check, so every ready item is returned. If
        /// promo_set is blocked, the result is empty.
        /// </summary>
        public static PackageData[] GetPromoItems(int required_items)
        {
            List<PackageData> arr = new List<PackageData>();
            if (!blocking_access)
            {
                BlockAccess(true);
                int count = promo_set.Count;
                for (int i = 0; i < count; ++i)
                {
                    PackageData next_package = GetPackageData(promo_set[i]);
                    if (next_package != null && next_package.app_icon != null) arr.Add(next_package);
                    if (arr.Count == required_items) break;
                }
                BlockAccess(false);
            }

            return arr.ToArray();
        }

        /// <summary>
        /// Returns null when the bundle has no cached icon, which callers treat as not ready.
        /// </summary>
        private static PackageData GetPackageData(PromoItem p_item)
        {
            Texture2D icon;
            if (icons_cache.TryGetValue(p_item.app_bundle, out icon))
            {
                return new PackageData(p_item, icon);
            }
            return null;
        }

        /// <summary>
        /// Folder under persistentDataPath for the cached JSON; the trailing slash lets callers
        /// append file names directly.
        /// </summary>
        public static string GetExternalPath()
        {
            return Application.persistentDataPath + "/OBTAVELPromo/";
        }
    }
}
