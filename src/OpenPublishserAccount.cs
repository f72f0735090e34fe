/*
 * Opens the publisher's store page and records it in analytics. Action asks PromoModule for the
 * publisher alias, turns it into a store URL with GetURL, opens that URL, then logs a MoreGames
 * event carrying the alias and the current platform.
 */
namespace PromoPlugin
{
    using OBTAVEL;
    using UnityEngine;
    using System.Collections.Generic;
	using OBTAVEL.ADS;

    //============================================================================
    public class OpenPublishserAccount : MonoBehaviour
    {
        /// <summary>
        /// Each prefix is joined directly to the alias, so "pub:" plus alias forms the full store
        /// query.
        /// </summary>
        protected const string android_market_url = "market://search?q=pub:";
        protected const string ios_market_url     = "itms-apps://itunes.apple.com/developer/";
        protected const string wp_market_url      = "ms-windows-store:search?publisher=";

        //--------------------------------------------------------------------
        public void Action()
        {
            var acc_alias = PromoModule.GetPublisher();
            Application.OpenURL(GetURL(acc_alias));

            var evt = AnalyticsEvents.MoreGames.ToString();
            var categories = new Dictionary<string, object>();
            categories.Add("MoreGames",acc_alias);
            categories.Add("Platform",Application.platform.ToString());
            AnalyticsManager.Log(evt,categories);
        }

        //--------------------------------------------------------------------
        protected string GetURL(string acc_alias)
        {
            // Only iPhone builds get the App Store link; any other platform falls back to the
            // Android market scheme.
            if(Application.platform == RuntimePlatform.IPhonePlayer)
                return   ios_market_url + acc_alias;

            return android_market_url + acc_alias;
        }
    }
}
