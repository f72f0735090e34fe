/*
 * A Unity button that shows one promoted app's icon and name and opens that app's store link when
 * pressed. Init copies the bundle, alias and name from a PackageData, sets the sprite and label,
 * and records the item's position for GetIndex. Action later uses the stored alias to build a
 * UTM-tagged link, opens it and logs a MoreGames analytics event keyed by the bundle.
 */
namespace PromoPlugin
{
    using OBTAVEL;
    using UnityEngine.UI;
    using UnityEngine;
    using System.Collections.Generic;
    using OBTAVEL.ADS;

    //============================================================================
    [RequireComponent(typeof(Image))]
    public class PromoButton : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until Init runs, so GetIndex returns -1 for a button that was never filled.
        /// </summary>
        private int    item_index = -1;
        private string app_bundle = "";
        private string app_alias  = "";
        private string app_name   = "";

        private Text  label;
        private Image img;

        //--------------------------------------------------------------------
        public int GetIndex()
        {
            return item_index;
        }

        protected void Awake()
        {
            img   = GetComponent<Image>();
            label = GetComponentInChildren<Text>();
        }

        //--------------------------------------------------------------------
        public void Init(PackageData data,int item_index)
        {
            // Init can run before Unity has called Awake, so the component lookups are repeated
            // here when either reference is still missing.
            if(!img || !label)
            {
                Awake();
            }

            this.item_index = item_index;
            app_bundle      = data.app_bundle;
            app_alias       = data.app_alias;
            app_name        = data.app_name;

            if(img)
            {
                // With no icon the existing sprite is left in place and only a log line is
                // written.
                if(data.app_icon)
                {
                    img.sprite = data.app_icon.TextureToSprite();
                }
                else
                    Debug.Log("PromoModule: " + app_bundle + " has null icon");
            }
            else
                Debug.Log("PromoModule: " + name + " image is null");
			
            if(label)
            {				
                label.text = app_name;
            }
        }

        //--------------------------------------------------------------------
        //  Вызывается из обьекта кнопки
        //  Открывает ссылку на приложение с utm в маркете
        //--------------------------------------------------------------------
        public void Action()
        {
            // An empty alias means Init never ran or the package had no alias; nothing opens and
            // the error is logged only in debug mode.
            if(!string.IsNullOrEmpty(app_alias) )
            {
                var url = ConstSettings.GetUTMLink(app_alias, "PromoBox", "obtavel_referral",AdType.None, null, false);
                // If no link can be built, no URL opens and no analytics event is sent.
                if(!string.IsNullOrEmpty(url))
                {
                    if(PromoModule.debug)
                        Debug.Log("PromoModule: " + url);
                    Application.OpenURL(url);

                    var evt = AnalyticsEvents.MoreGames.ToString();
                    var categories = new Dictionary<string, object>();
                    // Uses the bundle under the "MainMenu" key. The publisher-page event instead
                    // puts the alias under "MoreGames".
                    categories.Add("MainMenu",app_bundle);
                    categories.Add("Platform",Application.platform.ToString());
                    AnalyticsManager.Log(evt,categories);
                }
            }
            else
            if(PromoModule.debug)
                Debug.LogError("PromoModule: Action error: package_name is empty");
        }

        //--------------------------------------------------------------------
        public string GetAppBundle()
        {
            return app_bundle;
        }
    }
}
