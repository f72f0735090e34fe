using System;

namespace PromoPlugin
{
    /// <summary>
    /// One app of the promo set. Field names must match the JSON keys read by JsonUtility, both in
    /// server replies and in the cached file.
    /// </summary>
    [Serializable]
    public class PromoItem
    {
        public string app_bundle;
        public string app_alias;
        public string app_name;
        public string icon_url;
        public float  weight;

        //--------------------------------------------------------------------
        public float GetPromoWeight()
        {
            return weight;
        }
    }
}
