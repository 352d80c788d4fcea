// Stand-in for UnboundLib: the Mods menu registry, the menu builders (GameObjects holding a TextMeshProUGUI
// with their text, and for buttons and sliders the action to run) and NetworkingManager.RPC, which runs a
// static RPC method of the given type on this client.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace UnboundLib
{
    public static class Unbound
    {
        public sealed class MenuEntry
        {
            public string Name;
            public Action<GameObject> GuiAction;
        }

        public static readonly List<MenuEntry> Menus = new List<MenuEntry>();

        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parent = null, bool showInPauseMenu = false)
        {
            Menus.Add(new MenuEntry { Name = name, GuiAction = guiAction });
        }
    }

    public static class NetworkingManager
    {
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            MethodInfo method = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) throw new MissingMethodException(targetType.FullName, methodName);
            method.Invoke(null, data);
        }
    }
}

namespace UnboundLib.Cards
{
    /// <summary>Declared so that the plug-in's "using UnboundLib.Cards" resolves; nothing calls it.</summary>
    public abstract class CustomCard : MonoBehaviour { }
}

namespace UnboundLib.Utils.UI
{
    /// <summary>What a menu item runs: a button's click or a slider's change.</summary>
    public sealed class MenuAction : MonoBehaviour
    {
        public UnityAction Click;
    }

    public static class MenuHandler
    {
        private static GameObject Item(string text, GameObject parent, out TextMeshProUGUI label)
        {
            var item = new GameObject(text);
            item.transform.SetParent(parent.transform, false);
            label = item.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return item;
        }

        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUIText)
        {
            return Item(text, parent, out uGUIText);
        }

        /// <summary>
        /// A button in the parent and a new sub-menu under it: returns the sub-menu and gives the button out.
        /// The stand-in shows the sub-menu's items with the rest.
        /// </summary>
        public static GameObject CreateMenu(string text, UnityAction onClickAction, GameObject parent, out GameObject button)
        {
            button = Item(text, parent, out _);
            button.AddComponent<MenuAction>().Click = onClickAction;
            var menu = new GameObject(text + " menu");
            menu.transform.SetParent(button.transform, false);
            return menu;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClick)
        {
            GameObject button = Item(text, parent, out _);
            button.AddComponent<MenuAction>().Click = onClick;
            return button;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
            UnityAction<float> onValueChangedAction, out UnityEngine.UI.Slider slider, bool wholeNumbers = true)
        {
            GameObject item = Item(text, parent, out _);
            slider = item.AddComponent<UnityEngine.UI.Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            slider.value = defaultValue;
            slider.onValueChanged = onValueChangedAction;
            return item;
        }
    }
}
