/*
 * Sets up a BepInEx plugin for Rounds. On load it binds two config values, adds a settings page to
 * the Unbound Mods menu and installs Harmony patches. Every frame it calls the host shop-point
 * sync, and on each GUI pass it draws two windows. The three card-choice patch classes are applied
 * first. The parallel-shop patch is applied under its own Harmony id so a failure can be rolled
 * back alone. Every other class marked with HarmonyPatch is then patched one at a time.
 * ModSettingsUI builds the menu page: a language submenu, a points-per-shop slider and a note,
 * with closures that relabel the page when the language changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Utils.UI;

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

        /// <summary>
        /// Set in Awake, before the menu is registered. The slider callback goes through it to save
        /// the config file.
        /// </summary>
        internal static MainPlugin Instance { get; private set; }
        internal static ManualLogSource PluginLogger { get; private set; }
        internal static ConfigEntry<int> PointsPerCardChoice { get; private set; }
        internal static ConfigEntry<string> InterfaceLanguage { get; private set; }

        private void Awake()
        {
            Instance = this;
            PluginLogger = Logger;
            // Defaults to 3. The Russian description says this is points per shop and that the
            // host's value is used in network games.
            PointsPerCardChoice = Config.Bind(
                "Progression", "PointsPerCardChoice", 3,
                "Очки прокачки за магазин. В сетевой игре используется значение хоста.");
            InterfaceLanguage = Config.Bind(
                "Interface", "Language", "en",
                "Choose the mod interface language from the available list.");
            // The first delegate is an empty click handler. The second fills the menu object it
            // receives with the settings controls.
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
            // These are patched outside any try, so an exception here leaves Awake before the shop
            // and remaining patches are installed.
            Type[] primary = { typeof(CardChoiceStartPickPatch), typeof(CardChoiceDoPlayerSelectPatch), typeof(CardChoiceAwakePatch) };
            foreach (Type type in primary) harmony.CreateClassProcessor(type).Patch();
            // A separate id means UnpatchSelf below removes only the shop patches and leaves the
            // primary ones in place.
            Harmony shopHarmony = new Harmony("com.calvario.roundsrpg.parallel-shop");
            try
            {
                shopHarmony.CreateClassProcessor(typeof(ParallelShopGameModePatch)).Patch();
                Logger.LogInfo("Обработчики параллельного магазина установлены.");
            }
            catch (Exception error)
            {
                Logger.LogWarning("Параллельный магазин недоступен. Используется прокачка по очереди. " + error);
                // Undoes any shop patch applied before the failure. An error while unpatching is
                // only logged.
                try { shopHarmony.UnpatchSelf(); } catch (Exception unpatchError) { Logger.LogError(unpatchError); }
            }
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // The classes already handled above are skipped. With inherit set to false, only
                // classes that carry the attribute themselves count. Each class is patched in its
                // own try, so one failure is logged and the loop continues.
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
        /// <summary>
        /// Pairs a language with the label of its button, so every option can be re-rendered after
        /// a switch.
        /// </summary>
        private sealed class LanguageRow
        {
            internal Localization.LanguageOption Option;
            internal TextMeshProUGUI Label;
        }

        internal static void Build(GameObject parent)
        {
            if (!parent) return;
            // These locals are declared before any control exists so the callbacks capture the
            // variables. pointsLabel and networkNoteLabel are assigned later, and the callbacks
            // see those values once set.
            TextMeshProUGUI title = null;
            TextMeshProUGUI languageMenuLabel = null;
            TextMeshProUGUI pointsLabel = null;
            TextMeshProUGUI networkNoteLabel = null;
            var languageRows = new List<LanguageRow>();
            MenuHandler.CreateText("SKILL TREE RPG OPTIONS", parent, out title);
            GameObject languageMenu = MenuHandler.CreateMenu(LanguageButtonLabel, () =>
            {
            }, parent, out GameObject languageMenuBody);
            if (languageMenuBody) languageMenuLabel = languageMenuBody.GetComponentInChildren<TextMeshProUGUI>();
            foreach (var language in Localization.Languages)
            {
                // Each iteration's language is captured by its own click handler.
                GameObject option = MenuHandler.CreateButton(LanguageOptionLabel(language), languageMenu, () =>
                {
                    Localization.SetLanguage(language.Code);
                    if (title) title.text = "SKILL TREE RPG OPTIONS";
                    if (languageMenuLabel) languageMenuLabel.text = LanguageButtonLabel;
                    if (pointsLabel) pointsLabel.text = PointsLabel(NetworkBridge.EffectivePointsPerShop);
                    if (networkNoteLabel) networkNoteLabel.text = NetworkNoteLabel;
                    // Re-renders every option, so the "[X]" mark moves to the newly chosen
                    // language.
                    foreach (LanguageRow row in languageRows) if (row.Label) row.Label.text = LanguageOptionLabel(row.Option);
                });
                languageRows.Add(new LanguageRow { Option = language, Label = option ? option.GetComponentInChildren<TextMeshProUGUI>() : null });
            }
            int points = NetworkBridge.EffectivePointsPerShop;
            bool hostLocked = NetworkBridge.IsShopPointSettingHostLocked;
            // Makes the callback ignore calls made while CreateSlider is still running. The flag
            // is cleared straight after creation.
            bool initializingSlider = true;
            GameObject slider = MenuHandler.CreateSlider(PointsLabel(points), parent, 42, 0f, 20f, points, value =>
            {
                // When the host holds the setting, a value change is ignored, so a client never
                // overwrites its own config.
                if (initializingSlider || NetworkBridge.IsShopPointSettingHostLocked) return;
                // For example, 7.6 rounds to 8 and -1 clamps to 0, matching the slider's 0–20
                // range.
                int selectedPoints = Mathf.Clamp(Mathf.RoundToInt(value), 0, 20);
                MainPlugin.PointsPerCardChoice.Value = selectedPoints;
                MainPlugin.Instance.Config.Save();
                NetworkBridge.PublishHostShopPoints(selectedPoints);
                if (pointsLabel) pointsLabel.text = PointsLabel(selectedPoints);
            }, out Slider settingSlider);
            initializingSlider = false;
            if (slider) pointsLabel = slider.GetComponentInChildren<TextMeshProUGUI>();
            // This lock is read only when the page is built. If it changes later, the check in the
            // callback still rejects edits.
            if (settingSlider) settingSlider.interactable = !hostLocked;
            MenuHandler.CreateText(NetworkNoteLabel, parent, out networkNoteLabel);
        }

        private static string LanguageButtonLabel => "LANGUAGE: " + Localization.SelectedLanguage.DisplayName;
        /// <summary>
        /// Compares language codes case-insensitively. The selected language gets "[X] " and all
        /// others get "[ ] ".
        /// </summary>
        private static string LanguageOptionLabel(Localization.LanguageOption option) => (string.Equals(option.Code, Localization.LanguageCode, StringComparison.OrdinalIgnoreCase) ? "[X] " : "[ ] ") + option.DisplayName;
        private static string PointsLabel(int points) => "POINTS PER SHOP: " + points;
        private static string NetworkNoteLabel => "THE LOBBY HOST SETS SHOP POINTS";
    }
}
