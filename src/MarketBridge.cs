/*
 * Builds an app-store deep link by appending the given alias to the URL prefix for the platform
 * that ServiceUtils.GetPlatform reports.
 */
using UnityEngine;

namespace PromoPlugin
{
    public static class MarketBridge
    {
        private const string android_market_app_url = "market://details?id=";
        private const string ios_market_app_url = "itms-apps://itunes.apple.com/app/";
        private const string wp_market_app_url = "ms-windows-store:navigate?appid=";

        public static string GetAppMarketURL(string app_alias)
        {
            // Stays empty, and is returned as is, for any platform other than the three handled
            // below.
            string app_url = "";

            switch (ServiceUtils.GetPlatform())
            {
                case ServiceUtils.PLATFORM.ANDROID:
                    app_url = android_market_app_url + app_alias;
                    break;

                case ServiceUtils.PLATFORM.IOS:
                    app_url = ios_market_app_url + app_alias;
                    break;

                case ServiceUtils.PLATFORM.WIN:
                    app_url = wp_market_app_url + app_alias;
                    break;
            }

            return app_url;
        }
    }
}
