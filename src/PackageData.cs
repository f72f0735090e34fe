namespace PromoPlugin
{
    using UnityEngine;

    //============================================================================
    // An item of the promo set with its icon, as announced and shown by PromoButton.
    public class PackageData
    {
        public string    app_bundle;
        public string    app_alias;
        public string    app_name;
        public Texture2D app_icon;

        //--------------------------------------------------------------------
        public PackageData(PromoItem item, Texture2D icon)
        {
            app_bundle = item.app_bundle;
            app_alias  = item.app_alias;
            app_name   = item.app_name;
            app_icon   = icon;
        }
    }
}
