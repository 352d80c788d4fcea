using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnboundLib;

namespace Calvario.RoundsRpgMod
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("com.calvario.roundsrpg", "Skill tree rpg", "0.6.12")]
    [BepInProcess("Rounds.exe")]
    public sealed class MainPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.calvario.roundsrpg";
        public const string ModName = "Skill tree rpg";
        public const string Version = "0.6.12";

        internal static MainPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource PluginLogger { get; private set; }
        internal static ConfigEntry<int> PointsPerCardChoice { get; private set; }
        internal static ConfigEntry<string> InterfaceLanguage { get; private set; }

        private void Awake()
        {
            Instance = this;
            PluginLogger = Logger;
            PointsPerCardChoice = Config.Bind(
                "Progression", "PointsPerCardChoice", 3,
                "Очки прокачки за магазин. В сетевой игре используется значение хоста.");
            InterfaceLanguage = Config.Bind(
                "Interface", "Language", "en",
                "Choose the mod interface language from the available list.");
            Unbound.RegisterMenu(ModName, delegate { }, delegate (GameObject menu) {
                ModSettingsUI.Build(menu);
            });
            Logger.LogInfo("Настройки Skill tree rpg зарегистрированы в меню Mods.");
            InstallGamePatches();
            Logger.LogInfo("Skill tree rpg загружен. Выбор карт заменён классами и двумя деревьями прокачки.");
        }

        private void InstallGamePatches()
        {
            Harmony harmony = new Harmony(PluginGuid);
            Type[] primary = { typeof(CardChoiceStartPickPatch), typeof(CardChoiceDoPlayerSelectPatch), typeof(CardChoiceAwakePatch) };
            foreach (Type type in primary) harmony.CreateClassProcessor(type).Patch();
            Harmony shopHarmony = new Harmony("com.calvario.roundsrpg.parallel-shop");
            try
            {
                shopHarmony.CreateClassProcessor(typeof(ParallelShopGameModePatch)).Patch();
                Logger.LogInfo("Обработчики параллельного магазина установлены.");
            }
            catch (Exception error)
            {
                Logger.LogWarning("Параллельный магазин недоступен. Используется прокачка по очереди. " + error);
                try { shopHarmony.UnpatchSelf(); } catch (Exception unpatchError) { Logger.LogError(unpatchError); }
            }
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false) || Array.IndexOf(primary, type) >= 0 || type == typeof(ParallelShopGameModePatch)) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception error) { Logger.LogError("Не установлен обработчик " + type.Name + ": " + error); }
            }
        }

        private void Update()
        {
            NetworkBridge.EnsureHostShopPoints();
        }

        private void OnGUI()
        {
            ClassSelectionWindow.Draw();
            SkillTreeWindow.Draw();
        }
    }

    internal static class ModSettingsUI
    {
        private sealed class LanguageRow
        {
            internal Localization.LanguageOption Option;
            internal TMPro.TextMeshProUGUI Label;
        }

        internal static void Build(GameObject parent)
        {
            if (!parent) return;
            TMPro.TextMeshProUGUI title = null;
            TMPro.TextMeshProUGUI languageMenuLabel = null;
            TMPro.TextMeshProUGUI pointsLabel = null;
            TMPro.TextMeshProUGUI networkNoteLabel = null;
            var languageRows = new System.Collections.Generic.List<LanguageRow>();
            UnboundLib.Utils.UI.MenuHandler.CreateText("SKILL TREE RPG OPTIONS", parent, out title);
            GameObject languageMenu = UnboundLib.Utils.UI.MenuHandler.CreateMenu(LanguageButtonLabel, () =>
            {
            }, parent, out GameObject languageMenuBody);
            if (languageMenuBody) languageMenuLabel = languageMenuBody.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            foreach (var language in Localization.Languages)
            {
                Localization.LanguageOption selectedLanguage = language;
                GameObject option = UnboundLib.Utils.UI.MenuHandler.CreateButton(LanguageOptionLabel(selectedLanguage), languageMenu, () =>
                {
                    Localization.SetLanguage(selectedLanguage.Code);
                    if (title) title.text = "SKILL TREE RPG OPTIONS";
                    if (languageMenuLabel) languageMenuLabel.text = LanguageButtonLabel;
                    if (pointsLabel) pointsLabel.text = PointsLabel(NetworkBridge.EffectivePointsPerShop);
                    if (networkNoteLabel) networkNoteLabel.text = NetworkNoteLabel;
                    foreach (LanguageRow row in languageRows) if (row.Label) row.Label.text = LanguageOptionLabel(row.Option);
                });
                languageRows.Add(new LanguageRow { Option = selectedLanguage, Label = option ? option.GetComponentInChildren<TMPro.TextMeshProUGUI>() : null });
            }
            int point = NetworkBridge.EffectivePointsPerShop;
            bool hostLocked = NetworkBridge.IsShopPointSettingHostLocked;
            bool initializingSlider = true;
            GameObject slider = UnboundLib.Utils.UI.MenuHandler.CreateSlider(PointsLabel(point), parent, 42, 0f, 20f, point, value =>
            {
                if (initializingSlider || NetworkBridge.IsShopPointSettingHostLocked) return;
                int selectedPoint = Mathf.Clamp(Mathf.RoundToInt(value), 0, 20);
                MainPlugin.PointsPerCardChoice.Value = selectedPoint;
                MainPlugin.Instance.Config.Save();
                NetworkBridge.PublishHostShopPoints(selectedPoint);
                if (pointsLabel) pointsLabel.text = PointsLabel(selectedPoint);
            }, out UnityEngine.UI.Slider settingSlider);
            initializingSlider = false;
            if (slider) pointsLabel = slider.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (settingSlider) settingSlider.interactable = !hostLocked;
            UnboundLib.Utils.UI.MenuHandler.CreateText(NetworkNoteLabel, parent, out networkNoteLabel);
        }

        private static string LanguageButtonLabel => "LANGUAGE: " + Localization.SelectedLanguage.DisplayName;
        private static string LanguageOptionLabel(Localization.LanguageOption option) => (string.Equals(option.Code, Localization.LanguageCode, StringComparison.OrdinalIgnoreCase) ? "[X] " : "[ ] ") + option.DisplayName;
        private static string PointsLabel(int points) => "POINTS PER SHOP: " + points;
        private static string NetworkNoteLabel => "THE LOBBY HOST SETS SHOP POINTS";
    }
}
