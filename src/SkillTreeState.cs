/*
 * Holds class descriptors and per-player skill-tree state. PlayerClasses keeps a list of class
 * descriptors sorted by id: three built-in classes plus any registered with an id above 3.
 * PlayerProgress stores one player's points, chosen class, warrior sword style and mage element.
 * It also keeps node levels, separately for the general tree and the class tree. Its Choose
 * methods refuse choices that the class or an earlier choice does not allow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal sealed class PlayerClassInfo
    {
        /// <summary>
        /// ApplyBase and the English texts are optional and stay null when omitted. The built-in
        /// classes set none of them.
        /// </summary>
        internal PlayerClassInfo(PlayerClass id, string title, string weapon, string passive, Action<Player> applyBase = null, string englishTitle = null, string englishWeapon = null, string englishPassive = null)
        {
            Id = id; Title = title; Weapon = weapon; Passive = passive; ApplyBase = applyBase;
            EnglishTitle = englishTitle; EnglishWeapon = englishWeapon; EnglishPassive = englishPassive;
        }

        internal PlayerClass Id { get; }
        internal string Title { get; }
        internal string Weapon { get; }
        internal string Passive { get; }
        internal Action<Player> ApplyBase { get; }
        internal string EnglishTitle { get; }
        internal string EnglishWeapon { get; }
        internal string EnglishPassive { get; }
    }

    internal static class PlayerClasses
    {
        // Other content frameworks can add a class without editing this mod.
        // IDs 1..3 are reserved for the built-in Warrior/Shooter/Mage enum.
        internal static bool Register(int id, string title, string weapon, string passive, Action<Player> applyBase) =>
            Register(id, title, weapon, passive, applyBase, null, null, null);

        /// <summary>Registers a custom class and optional English display text.</summary>
        internal static bool Register(int id, string title, string weapon, string passive, Action<Player> applyBase,
            string englishTitle, string englishWeapon, string englishPassive)
        {
            // Ids of 3 or below, blank titles and ids already registered are all refused, so every
            // id in All is unique. Null weapon or passive text becomes an empty string.
            if (id <= 3 || string.IsNullOrWhiteSpace(title) || Find((PlayerClass)id) != null)
                return false;
            All.Add(new PlayerClassInfo((PlayerClass)id, title, weapon ?? string.Empty,
                passive ?? string.Empty, applyBase, englishTitle, englishWeapon, englishPassive));
            // The list is re-sorted after each add so All stays in id order. For example,
            // registering 7 and then 5 leaves ids 1, 2, 3, 5, 7.
            All.Sort((left, right) => ((int)left.Id).CompareTo((int)right.Id));
            return true;
        }

        internal static readonly List<PlayerClassInfo> All = new List<PlayerClassInfo>
        {
            // PlayerClass.Unselected deliberately has no descriptor and no tree.
            new PlayerClassInfo(PlayerClass.Warrior, "Воин", "Меч. В древе выбери короткий, стандартный или большой подкласс.",
                "После покупки одного подкласса две остальные ветви закрываются."),
            new PlayerClassInfo(PlayerClass.Shooter, "Стрелок", "Обычное оружие ROUNDS без начальных штрафов.",
                "Древо усиливает скорострельность, магазин, очередь и перезарядку."),
            new PlayerClassInfo(PlayerClass.Mage, "Маг", "Пули получают выбранное свойство стихии.",
                "Выбирай огонь, яд, лёд, взрыв, остановку или кислотное облако.")
        };

        /// <summary>
        /// A linear search. Null means the class has no descriptor, and ChooseClass relies on that
        /// to refuse it.
        /// </summary>
        internal static PlayerClassInfo Find(PlayerClass playerClass)
        {
            foreach (PlayerClassInfo info in All)
                if (info.Id == playerClass) return info;
            return null;
        }
    }

    internal sealed class PlayerProgress
    {
        /// <summary>
        /// Keyed by node id. GetLevel reads any node that was never set as level 0.
        /// </summary>
        private readonly Dictionary<string, int> _generalLevels = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _classLevels = new Dictionary<string, int>();

        internal int Points { get; private set; }
        internal PlayerClass SelectedClass { get; private set; }
        /// <summary>
        /// Balanced is the default before any subclass is picked. WarriorSubclassChosen is what
        /// tells a default from a real choice.
        /// </summary>
        internal WarriorSwordStyle SwordStyle { get; private set; } = WarriorSwordStyle.Balanced;
        internal bool WarriorSubclassChosen { get; private set; }
        internal MageElement SelectedElement { get; private set; }

        internal int GetLevel(UpgradeTree tree, string nodeId) =>
            (tree == UpgradeTree.General ? _generalLevels : _classLevels).TryGetValue(nodeId, out int level) ? level : 0;

        /// <summary>
        /// A negative amount spends points, and the total is clamped at 0. For example, 3 points
        /// minus 5 leaves 0, not -2.
        /// </summary>
        internal void AddPoints(int amount)
        {
            Points += amount;
            if (Points < 0) Points = 0;
        }

        internal void SetLevel(UpgradeTree tree, string nodeId, int level)
        {
            if (tree == UpgradeTree.General) _generalLevels[nodeId] = level;
            else _classLevels[nodeId] = level;
        }

        /// <summary>
        /// The class can be set only while SelectedClass is still Unselected, and only to a class
        /// with a descriptor. After that it is fixed.
        /// </summary>
        internal bool ChooseClass(PlayerClass playerClass)
        {
            if (SelectedClass != PlayerClass.Unselected || PlayerClasses.Find(playerClass) == null) return false;
            SelectedClass = playerClass;
            return true;
        }

        /// <summary>
        /// The style must be a valid index into WarriorStyles.All and can be chosen only once, by a
        /// Warrior.
        /// </summary>
        internal bool ChooseSwordStyle(WarriorSwordStyle style)
        {
            if (SelectedClass != PlayerClass.Warrior || WarriorSubclassChosen ||
                (int)style < 0 || (int)style >= WarriorStyles.All.Length)
                return false;
            SwordStyle = style;
            WarriorSubclassChosen = true;
            return true;
        }

        /// <summary>
        /// Unlike the sword style, the element can be changed any number of times while the class
        /// is Mage.
        /// </summary>
        internal bool ChooseElement(MageElement element)
        {
            if (SelectedClass != PlayerClass.Mage || (int)element < 0 || (int)element >= MageElements.All.Length)
                return false;
            SelectedElement = element;
            return true;
        }
    }
}
