/*
 * Defines a phone app whose setup adds a title bar reading "Opening...".
 */
using CommonAPI;
using CommonAPI.Phone;
using UnityEngine;

namespace BRCGambling
{
    public class AppCaseOpening : CustomApp
    {
        public override void OnAppInit()
        {
            base.OnAppInit();
            CreateTitleBar("Opening...", null, 80f);
        }
    }
}
