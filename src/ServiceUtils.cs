/*
 * Helpers for the promo module: filtering promo items for the running device, reporting platform
 * codes and names, reading the app bundle, and turning a texture into a sprite. FilterPromoSets
 * does the device check; on Android it asks the package manager through JNI whether each promoted
 * app has a launch intent. GetPlatform supplies the platform code sent with promo requests, and
 * OverridePlatform can replace that code.
 */
using UnityEngine;
using System.Collections.Generic;
using OBTAVEL;

namespace PromoPlugin
{
    public static class ServiceUtils
    {
        public const int ANDROID_PLATFORM = 0;
        public const int IOS_PLATFORM = 1;

        // The values that GetPlatform returns, by name.
        public static class PLATFORM
        {
            public const int ANDROID = ANDROID_PLATFORM;
            public const int IOS = IOS_PLATFORM;
            /// <summary>
            /// No runtime platform maps to this code in GetPlatform; it appears only through
            /// OverridePlatform or an explicit argument.
            /// </summary>
            public const int WIN = 2;
        }


        /// <summary>
        /// Returns a new list, which is empty for null or empty input. On Android it keeps items
        /// that are not this app, have positive weight and have no launch intent. The editors and
        /// iPhone keep every item unchanged, and any other platform gets an empty list.
        /// </summary>
        public static List<PromoItem> FilterPromoSets(PromoItem[] input_set)
        {
            List<PromoItem> filtered_set = new List<PromoItem>(input_set != null ? input_set.Length : 0);
            if (input_set == null || input_set.Length == 0) return filtered_set;

            string cur_bundle = GetAppBundle();

            switch(Application.platform)
            {
                case RuntimePlatform.Android:
                    using (AndroidJavaClass jo = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                    {
                        using (AndroidJavaObject jo_activity = jo.GetStatic<AndroidJavaObject>("currentActivity"))
                        {
                            using (AndroidJavaObject jo_packManager = jo_activity.Call<AndroidJavaObject>("getPackageManager"))
                            {
                                // Without a package manager nothing can be checked, so the full
                                // list is kept, including this app and any zero-weight items.
                                if (jo_packManager == null || jo_packManager.GetRawObject() == System.IntPtr.Zero)
                                {
                                    if (PromoModule.debug) Debug.Log("PromoModule: PackageManager not found! Filter return full list.");
                                    filtered_set.AddRange(input_set);
                                    return filtered_set;
                                }

                                for(int i=0;i<input_set.Length;++i)
                                {
                                    if (cur_bundle.Equals(input_set[i].app_bundle)) continue;

                                    if(input_set[i].GetPromoWeight() <= 0)
                                    {
                                        if (PromoModule.debug)
                                        {
                                            Debug.Log("PromoModule: " + input_set[i].app_bundle + " PromoWeight is Zero!");
                                        }

                                        continue;
                                    }
                            
                                    AndroidJavaObject launch_intent = null;
                                    bool is_installed = false;
                                    try
                                    {
                                          launch_intent = jo_packManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", input_set[i].app_bundle);
                                          // A null or empty Java reference means there is no
                                          // launch intent, which counts as not installed.
                                          is_installed = launch_intent != null && launch_intent.GetRawObject() != System.IntPtr.Zero; 
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // If the call throws, is_installed stays false and the
                                        // item is kept.
                                        ex.LogException("PromoModule filter");
                                    }
                                    finally
                                    {
                                        // Disposed in finally so the Java reference is released
                                        // whether or not the call threw.
                                        if(launch_intent != null)
                                        {
                                            launch_intent.Dispose();
                                        }
                                    }
                                    if (!is_installed)
                                    {
                                        filtered_set.Add(input_set[i]);
                                    }
                                    if (PromoModule.debug)
                                    {
                                        Debug.Log("PromoModule: " + input_set[i].app_bundle + " installed = " + is_installed);
                                    }
                                }
                            }
                        }
                    }
                    break;

                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.IPhonePlayer:
                    filtered_set.AddRange(input_set);
                    break;
            }

            return filtered_set;
        }

        /// <summary>
        /// A value of -1 means no override; any value of 0 or more replaces the detected platform.
        /// </summary>
        private static int platform_override = -1;
        public static void OverridePlatform(int target = -1)
        {
            platform_override = target;
        }

        /// <summary>
        /// The Windows editor, the macOS editor and any platform not listed report Android, and
        /// iPhone reports iOS. Example: after OverridePlatform(2), the result is 2 on every
        /// platform.
        /// </summary>
        public static int GetPlatform()
        {
            int ret = ANDROID_PLATFORM;

            switch(Application.platform)
            {
                case RuntimePlatform.Android:
                case RuntimePlatform.WindowsEditor:
                    ret = ANDROID_PLATFORM;
                    break;
                case RuntimePlatform.IPhonePlayer:
                    ret = IOS_PLATFORM;
                    break;
                default:
                    ret = ANDROID_PLATFORM;
                    break;
            }

            if (platform_override >= 0)
                return platform_override;

            return ret;
        }

        /// <summary>
        /// A negative p uses GetPlatform instead. Codes without a name, such as 3, give an empty
        /// string.
        /// </summary>
        public static string GetPlatformName(int p = -1)
        {
            string platform_name = "";

            switch(p < 0 ? GetPlatform() : p)
            {
                case ANDROID_PLATFORM: platform_name = "Android"; break;
                case IOS_PLATFORM: platform_name = "IOS"; break;
                case PLATFORM.WIN: platform_name = "WP"; break;
            }

            return platform_name;
        }

        public static string GetAppBundle()
        {
            return ConstSettings.GetApplicationAlias();
        }


        /// <summary>
        /// Returns null for a null texture; otherwise the sprite covers the whole texture, with its
        /// pivot at the centre.
        /// </summary>
        public static Sprite TextureToSprite(this Texture2D texture)
        {
            if(texture != null)
            {
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            return null;
        }
    }
}
