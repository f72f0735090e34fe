/*
 * A plain holder that pairs an app's bundle name with the address of its icon; the constructor
 * copies both strings exactly as they are given.
 */
namespace PromoPlugin
{
    //============================================================================
    // An icon download queued by PromoModule.
    public class PackageInfo
    {
        public string app_bundle;
        public string icon_url;

        //--------------------------------------------------------------------
        public PackageInfo(string app_bundle, string icon_url)
        {
            this.app_bundle = app_bundle;
            this.icon_url   = icon_url;
        }
    }
}
