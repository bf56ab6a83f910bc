// Stand-in for the CommonAPI mod's phone apps: PhoneAPI keeps the registered apps and is the
// phone itself (it creates an app on first open and calls OnAppInit); PhoneScrollView holds the
// buttons, the selection and confirm; SimplePhoneButton carries a TextMeshProUGUI label.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonAPI.Phone;
using TMPro;
using UnityEngine;

namespace CommonAPI
{
    public static class PhoneAPI
    {
        private static readonly List<(string title, Type type, Sprite icon)> registered = new List<(string, Type, Sprite)>();
        private static readonly Dictionary<string, CustomApp> created = new Dictionary<string, CustomApp>();

        /// <summary>The app on screen, or null when the phone is closed.</summary>
        public static CustomApp CurrentApp { get; private set; }

        public static void RegisterApp<T>(string title, Sprite icon = null) where T : CustomApp
        {
            registered.RemoveAll(r => r.title == title);
            registered.Add((title, typeof(T), icon));
        }

        /// <summary>Opens the phone on an app; the first open of a phone's life creates it.</summary>
        public static CustomApp OpenApp(string title)
        {
            CloseApp();
            (string title, Type type, Sprite icon) app = registered.FirstOrDefault(r => r.title == title);
            if (app.type == null) return null;
            if (!created.TryGetValue(title, out CustomApp instance) || instance == null)
            {
                GameObject go = new GameObject(title);
                instance = (CustomApp)go.AddComponent(app.type);
                instance.Title = title;
                created[title] = instance;
                instance.OnAppInit();
            }
            instance.gameObject.SetActive(true);
            CurrentApp = instance;
            return instance;
        }

        public static void CloseApp()
        {
            if (CurrentApp != null) CurrentApp.gameObject.SetActive(false);
            CurrentApp = null;
        }
    }
}

namespace CommonAPI.Phone
{
    public abstract class CustomApp : MonoBehaviour
    {
        public string Title { get; internal set; }
        public string TitleBarText { get; private set; }
        public PhoneScrollView ScrollView;

        public virtual void OnAppInit()
        {
        }

        protected void CreateTitleBar(string title, Sprite icon, float height = 80f) => TitleBarText = title;

        protected void PlaySelectSFX()
        {
        }

        protected void PlayConfirmSFX()
        {
        }
    }

    public class PhoneButton : MonoBehaviour
    {
        public Action OnConfirm;
    }

    public class SimplePhoneButton : PhoneButton
    {
        public TextMeshProUGUI Label;
    }

    public static class PhoneUIUtility
    {
        public static SimplePhoneButton CreateSimpleButton(string label)
        {
            GameObject go = new GameObject("Button");
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(530f, 100f);
            SimplePhoneButton button = go.AddComponent<SimplePhoneButton>();
            GameObject text = new GameObject("Label");
            text.transform.SetParent(go.transform, false);
            text.AddComponent<RectTransform>();
            button.Label = text.AddComponent<TextMeshProUGUI>();
            button.Label.text = label;
            return button;
        }
    }

    public class PhoneScrollView
    {
        private readonly CustomApp app;

        public List<PhoneButton> Buttons { get; } = new List<PhoneButton>();
        public int SelectedIndex { get; set; }

        private PhoneScrollView(CustomApp app) => this.app = app;

        public static PhoneScrollView Create(CustomApp app, float topPadding, float height) => new PhoneScrollView(app);

        public void AddButton(PhoneButton button)
        {
            button.transform.SetParent(app.transform, false);
            Buttons.Add(button);
        }

        public void RemoveAllButtons()
        {
            foreach (PhoneButton button in Buttons) UnityEngine.Object.Destroy(button.gameObject);
            Buttons.Clear();
            SelectedIndex = 0;
        }

        public void UpdateButtons()
        {
        }

        /// <summary>The phone's up/down input: selects a row.</summary>
        public void Select(int index) => SelectedIndex = Mathf.Clamp(index, 0, Buttons.Count - 1);

        /// <summary>The phone's confirm input on the selected row.</summary>
        public void Confirm()
        {
            if (SelectedIndex >= 0 && SelectedIndex < Buttons.Count) Buttons[SelectedIndex].OnConfirm?.Invoke();
        }
    }
}
