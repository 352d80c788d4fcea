/*
 * Keeps each player's RPG progression for the match (points, chosen class, warrior sword style,
 * mage element and upgrade levels) and turns it into changes on the game's gun, block, stat and
 * health components. A shop round starts with OpenShop, or BeginPick for a single player, which
 * records the pending pickers and hands out reward points. Purchases and choices then arrive
 * through the Receive methods, which check them against PlayerProgress and the upgrade catalog and
 * apply the result to the live player. CompletePick and RemoveAbsentPickers drain the pending list
 * and clear the picking flags once it is empty. Reapply rebuilds a player's effects by replaying
 * the class base and every purchased level, and ResetMatch discards all progress.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal static class SkillTreeRuntime
    {
        /// <summary>
        /// Seconds of shield action added per level of defense_block_duration in
        /// GetShieldActionExtension; three levels give 0.3.
        /// </summary>
        internal const float ShieldDurationPerLevel = 0.1f;

        /// <summary>
        /// Progress per playerID for the whole match. Entries are created on first lookup by
        /// GetProgress and are dropped only all at once, by ResetMatch.
        /// </summary>
        private static readonly Dictionary<int, PlayerProgress> ProgressByPlayer = new Dictionary<int, PlayerProgress>();
        /// <summary>
        /// Player ids that still have to finish the current shop. Order matters to GetLocalPicker,
        /// which looks only at the first local id.
        /// </summary>
        private static readonly List<int> PendingPickers = new List<int>();
        /// <summary>
        /// Card choice whose IsPicking flag is cleared when the last pending picker finishes or the
        /// match resets.
        /// </summary>
        private static CardChoice _activeCardChoice;
        internal static IReadOnlyList<int> PlayersStillPicking => PendingPickers;
        /// <summary>
        /// The local picker who already has a class; null when there is none.
        /// </summary>
        internal static int? ActiveShopPlayerId => GetLocalPicker(needsClass: false);
        /// <summary>
        /// The local picker still at PlayerClass.None; null when there is none.
        /// </summary>
        internal static int? ActiveClassPickerPlayerId => GetLocalPicker(needsClass: true);
        internal static bool IsPickActive => PendingPickers.Count > 0;
        /// <summary>
        /// Only the first pending id that is local decides the answer. If its class state doesn't
        /// match needsClass, the method returns null without looking at later local ids. Offline
        /// every id counts as local, so with pickers [3, 5] where 3 has a class, ActiveShopPlayerId
        /// is 3 and ActiveClassPickerPlayerId is null, even if 5 has no class.
        /// </summary>
        private static int? GetLocalPicker(bool needsClass)
        {
            foreach (int playerId in PendingPickers)
            {
                if (!IsLocalPicker(playerId))
                    continue;
                if ((GetProgress(playerId).SelectedClass == PlayerClass.None) != needsClass)
                    return null;
                return playerId;
            }
            return null;
        }
        internal static bool IsPlayerPicking(int playerId)
        {
            return PendingPickers.Contains(playerId);
        }
        /// <summary>
        /// Never returns null: an unknown id gets a fresh PlayerProgress that is stored, so even
        /// read-only queries such as GetEvasionChance add an entry.
        /// </summary>
        internal static PlayerProgress GetProgress(int playerId)
        {
            if (!ProgressByPlayer.TryGetValue(playerId, out PlayerProgress progress))
            {
                progress = new PlayerProgress();
                ProgressByPlayer.Add(playerId, progress);
            }
            return progress;
        }
        /// <summary>
        /// Offline every id is treated as local. Online the player must exist and its PhotonView
        /// must be owned here.
        /// </summary>
        internal static bool IsLocalPicker(int playerId)
        {
            if (PhotonNetwork.OfflineMode) return true;
            return IsLocallyOwned(FindPlayer(playerId));
        }
        internal static bool IsLocallyOwned(Player player)
        {
            // A player missing its data or view counts as local only in offline mode.
            if (player == null || player.data == null || player.data.view == null)
                return PhotonNetwork.OfflineMode;
            return PhotonNetwork.OfflineMode || player.data.view.IsMine;
        }
        /// <summary>
        /// Sets the game's picker id and pick count on the card choice, then opens the shop for
        /// just that player with no reward points. A null card choice does nothing.
        /// </summary>
        internal static void BeginPick(CardChoice cardChoice, int playerId, int picks)
        {
            if (cardChoice == null) return;
            cardChoice.pickrID = playerId;
            cardChoice.picks = picks;
            OpenShop(cardChoice, new[] { playerId }, Array.Empty<int>(), 0);
        }
        /// <summary>
        /// Replaces any shop in progress: the pending list is cleared before the new ids are added,
        /// so pickers from an earlier call are dropped without going through CompletePick. Each id
        /// in rewardIds gets reward points, and a zero or negative reward gives none. IsPicking
        /// becomes true only if playerIds is non-empty. Duplicate ids stay in the list, and
        /// CompletePick removes one copy per call.
        /// </summary>
        internal static void OpenShop(
            CardChoice cardChoice,
            int[] playerIds,
            int[] rewardIds,
            int reward)
        {
            _activeCardChoice = cardChoice;
            PendingPickers.Clear();
            if (CardChoiceVisuals.instance)
                CardChoiceVisuals.instance.Hide();
            PendingPickers.AddRange(playerIds);
            foreach (int rewardPlayerId in rewardIds)
                AddPoints(rewardPlayerId, reward);
            cardChoice.IsPicking = IsPickActive;
        }
        /// <summary>
        /// Online only: completes the pick for pending players whose Player no longer exists, or
        /// whose view's owner actor has left the Photon room. The loop runs backwards because
        /// CompletePick removes entries from the list. Views with an owner actor number of 0 or
        /// less are kept.
        /// </summary>
        internal static void RemoveAbsentPickers()
        {
            if (!PhotonNetwork.InRoom || PlayerManager.instance == null)
                return;
            for (int index = PendingPickers.Count - 1; index >= 0; --index)
            {
                int playerId = PendingPickers[index];
                Player player = FindPlayer(playerId);
                PhotonView view = player && player.data ? player.data.view : null;
                if (!player || (view != null && view.OwnerActorNr > 0 &&
                    !PhotonNetwork.CurrentRoom.Players.ContainsKey(view.OwnerActorNr)))
                    CompletePick(playerId);
            }
        }
        /// <summary>
        /// Zero or negative amounts are ignored. Spending goes straight to PlayerProgress.AddPoints
        /// in ReceivePurchase instead.
        /// </summary>
        internal static void AddPoints(int playerId, int amount)
        {
            if (amount > 0) GetProgress(playerId).AddPoints(amount);
        }
        /// <summary>
        /// Returns false when PlayerProgress rejects the class. Otherwise it applies the class base
        /// to the live player if one is found, and still returns true when none is.
        /// </summary>
        internal static bool ReceiveClassChoice(int playerId, PlayerClass playerClass)
        {
            PlayerProgress progress = GetProgress(playerId);
            if (!progress.ChooseClass(playerClass)) return false;
            Player player = FindPlayer(playerId);
            if (player) ApplyClassBase(player, progress);
            return true;
        }
        /// <summary>
        /// Switches a warrior's sword style on the live player without a full rebuild. While no
        /// subclass is chosen, ApplyClassBase multiplies by the neutral style's factors, so
        /// multiplying by current/neutral swaps them for the new style's. With a neutral damage
        /// factor of 1 and a style factor of 1.3, damage rises 1.3 times. Nothing happens when
        /// PlayerProgress rejects the style, and a missing player, gun or stat component skips only
        /// that part.
        /// </summary>
        internal static void ReceiveSwordStyle(int playerId, WarriorSwordStyle style)
        {
            if (!GetProgress(playerId).ChooseSwordStyle(style)) return;
            Player player = FindPlayer(playerId);
            SwordStyleInfo previous = WarriorStyles.Neutral;
            SwordStyleInfo current = WarriorStyles.Get(style);
            Gun gun = FindGun(player);
            if (gun)
            {
                gun.damage *= current.Damage / previous.Damage;
                gun.attackSpeed *= current.AttackCooldown / previous.AttackCooldown;
            }
            CharacterStatModifiers stats = player ?
                player.GetComponent<CharacterStatModifiers>() : null;
            if (stats)
            {
                stats.movementSpeed *= current.Movement / previous.Movement;
                stats.WasUpdated();
            }
            CombatRuntime.ConfigureSword(player, style);
        }
        internal static void ReceiveMageElement(int playerId, MageElement element)
        {
            if (!GetProgress(playerId).ChooseElement(element)) return;
            MageRuntime.SetProjectileColor(FindPlayer(playerId), element);
        }
        /// <summary>
        /// Multiplier for mage effect duration. Without an extension node the fallback compounds
        /// 1.2 per level: level 2 gives 1.44 and level 0 gives 1.
        /// </summary>
        internal static float GetMageDurationMultiplier(int playerId)
        {
            return GetUpgradeMultiplier(
                GetProgress(playerId),
                UpgradeTree.Class,
                "mage_duration",
                level => Mathf.Pow(1.2f, level));
        }
        /// <summary>
        /// Same 1.2-per-level scaling, read from the mage_control node and used as an area
        /// multiplier.
        /// </summary>
        internal static float GetMageAreaMultiplier(int playerId)
        {
            return GetUpgradeMultiplier(
                GetProgress(playerId),
                UpgradeTree.Class,
                "mage_control",
                level => Mathf.Pow(1.2f, level));
        }
        /// <summary>
        /// Adds the three defense reductions and caps the total at 65%, so the result is never
        /// below 0.35. With armor 3, resistance 2 and evade-resistance 1 on the fallbacks, the
        /// reduction is 0.12 + 0.16 + 0.04 = 0.32 and the result is 0.68. An extension node with
        /// ApplyLevel but no RuntimeMultiplier yields 1, which adds no reduction.
        /// </summary>
        internal static float GetDamageTakenMultiplier(int playerId)
        {
            PlayerProgress progress = GetProgress(playerId);
            float armor = GetUpgradeMultiplier(
                progress,
                UpgradeTree.General,
                "defense_armor",
                level => 1f - level * 0.04f);
            float resistance = GetUpgradeMultiplier(
                progress,
                UpgradeTree.General,
                "defense_resistance",
                level => 1f - level * 0.08f);
            float evasion = GetUpgradeMultiplier(
                progress,
                UpgradeTree.General,
                "defense_evade_resistance",
                level => 1f - level * 0.04f);
            // Each multiplier is turned back into a reduction before summing, so the three add
            // rather than multiply. A negative sum clamps to 0.
            float reduction = (1f - armor) + (1f - resistance) + (1f - evasion);
            return 1f - Mathf.Clamp(reduction, 0f, 0.65f);
        }
        /// <summary>
        /// 2% per defense_evade level plus 1% per defense_evade_resistance level, capped at 50%.
        /// For example, levels 5 and 3 give 0.13.
        /// </summary>
        internal static float GetEvasionChance(int playerId)
        {
            PlayerProgress progress = GetProgress(playerId);
            return Mathf.Clamp(
                progress.GetLevel(UpgradeTree.General, "defense_evade") * 0.02f +
                progress.GetLevel(UpgradeTree.General, "defense_evade_resistance") * 0.01f,
                0f,
                0.5f);
        }
        /// <summary>
        /// Extra shield action time: 0.1 per block-duration level, plus a flat 0.5 once any bulwark
        /// level is owned. Three levels with bulwark give 0.8.
        /// </summary>
        internal static float GetShieldActionExtension(int playerId)
        {
            PlayerProgress progress = GetProgress(playerId);
            return progress.GetLevel(UpgradeTree.General, "defense_block_duration") *
                       ShieldDurationPerLevel +
                   (progress.GetLevel(UpgradeTree.General, "defense_bulwark") > 0 ?
                       0.5f : 0f);
        }
        /// <summary>
        /// Chooses where a node's multiplier comes from. A catalog node with its own ApplyLevel
        /// callback supplies RuntimeMultiplier, or 1 when it has none. Built-in nodes without
        /// ApplyLevel, and ids the catalog doesn't return for this tree and class, use the fallback
        /// formula on the stored level.
        /// </summary>
        private static float GetUpgradeMultiplier(
            PlayerProgress progress,
            UpgradeTree tree,
            string nodeId,
            Func<int, float> fallback)
        {
            int level = progress.GetLevel(tree, nodeId);
            UpgradeNode node = UpgradeCatalog.Find(
                tree,
                progress.SelectedClass,
                nodeId);
            if (node != null && node.ApplyLevel != null)
            {
                return node.RuntimeMultiplier == null ?
                    1f : node.RuntimeMultiplier(level);
            }
            return fallback(level);
        }
        /// <summary>
        /// Purchase rule used by ReceivePurchase. The node must belong to the given tree, class
        /// nodes need a chosen class, the level must be below MaxLevel and points must be at least
        /// Cost (equal is enough). Each of up to three prerequisites is checked only when its id is
        /// set, and needs at least its stated level. Branch-tied warrior nodes close once a
        /// subclass with a different sword style is chosen. Subclass-granting nodes close once any
        /// subclass is chosen.
        /// </summary>
        internal static bool CanPurchase(int playerId, UpgradeTree tree, UpgradeNode node)
        {
            if (node == null || node.Tree != tree) return false;
            PlayerProgress progress = GetProgress(playerId);
            if (tree == UpgradeTree.Class && progress.SelectedClass == PlayerClass.None)
                return false;
            if (progress.GetLevel(tree, node.Id) >= node.MaxLevel ||
                progress.Points < node.Cost)
                return false;
            bool primaryPrerequisitePurchased =
                node.PrerequisiteId == null ||
                progress.GetLevel(tree, node.PrerequisiteId) >= node.PrerequisiteLevel;
            bool secondaryPrerequisitePurchased =
                node.SecondaryPrerequisiteId == null ||
                progress.GetLevel(tree, node.SecondaryPrerequisiteId) >=
                    node.SecondaryPrerequisiteLevel;
            bool tertiaryPrerequisitePurchased =
                node.ThirdPrerequisiteId == null ||
                progress.GetLevel(tree, node.ThirdPrerequisiteId) >= node.ThirdPrerequisiteLevel;
            if (tree == UpgradeTree.Class && node.WarriorBranch.HasValue &&
                progress.WarriorSubclassChosen &&
                progress.SwordStyle != node.WarriorBranch.Value)
                return false;
            if (tree == UpgradeTree.Class &&
                node.Effect == UpgradeEffect.WarriorSubclass &&
                progress.WarriorSubclassChosen)
                return false;
            return primaryPrerequisitePurchased &&
                   secondaryPrerequisitePurchased &&
                   tertiaryPrerequisitePurchased;
        }
        /// <summary>
        /// The node is looked up under the player's current class, and CanPurchase rejects a null
        /// node, so an id the catalog doesn't return is ignored. On success the steps run in order:
        /// pay, raise the level, apply any subclass style, then apply the new level to the live
        /// player. Because the level is raised first, ApplyNodeLevel gets the new 1-based level,
        /// the same number ApplyLevels passes when replaying.
        /// </summary>
        internal static void ReceivePurchase(
            int playerId,
            UpgradeTree tree,
            string nodeId)
        {
            PlayerProgress progress = GetProgress(playerId);
            UpgradeNode node = UpgradeCatalog.Find(
                tree,
                progress.SelectedClass,
                nodeId);
            if (!CanPurchase(playerId, tree, node)) return;
            progress.AddPoints(-node.Cost);
            progress.SetLevel(tree, node.Id, progress.GetLevel(tree, node.Id) + 1);
            // A subclass node with a branch also sets the sword style, which rescales gun and
            // movement through ReceiveSwordStyle.
            if (tree == UpgradeTree.Class && node.Effect == UpgradeEffect.WarriorSubclass &&
                node.WarriorBranch.HasValue)
                ReceiveSwordStyle(playerId, node.WarriorBranch.Value);
            Player player = FindPlayer(playerId);
            if (player)
            {
                // Only the newly bought level is applied, on top of what earlier levels already
                // did.
                ApplyNodeLevel(player, node, progress.GetLevel(tree, node.Id));
                // RefreshExtraJumps recomputes the jump bonus from the summed levels, rather than
                // adding to the old bonus.
                if (node.Effect == UpgradeEffect.MobilityDoubleJump ||
                    node.Effect == UpgradeEffect.MobilityDash)
                    RefreshExtraJumps(player, progress);
            }
        }
        /// <summary>
        /// Ids that were not pending are ignored. Only when the last pending picker is removed are
        /// the picking flags cleared, on both the stored card choice and the game's CardChoice
        /// instance.
        /// </summary>
        internal static void CompletePick(int playerId)
        {
            if (!PendingPickers.Remove(playerId) || IsPickActive) return;
            if (_activeCardChoice) _activeCardChoice.IsPicking = false;
            if (CardChoice.instance) CardChoice.instance.IsPicking = false;
            _activeCardChoice = null;
        }
        /// <summary>
        /// Drops everything tied to the match: picking flags, the card visuals, all progress, every
        /// player's extra-jump bonus, the pending list and the ParallelShop state. Stat changes
        /// already made to components are not reversed here.
        /// </summary>
        internal static void ResetMatch()
        {
            if (_activeCardChoice) _activeCardChoice.IsPicking = false;
            if (CardChoice.instance) CardChoice.instance.IsPicking = false;
            if (CardChoiceVisuals.instance) CardChoiceVisuals.instance.Hide();
            ProgressByPlayer.Clear();
            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                foreach (Player player in PlayerManager.instance.players)
                    ExtraJumpRuntime.SetBonus(player, 0);
            _activeCardChoice = null;
            PendingPickers.Clear();
            ParallelShop.Reset();
        }
        /// <summary>
        /// Rebuilds a player's effects from stored progress. The class base goes first, or the
        /// default sword when there is no class. Then every General node and every Class node is
        /// replayed level by level, followed by regeneration and extra jumps. Effects are
        /// multiplied or added onto the current component values, so calling this again on the same
        /// components applies them a second time.
        /// </summary>
        internal static void Reapply(Player player)
        {
            if (player == null) return;
            PlayerProgress progress = GetProgress(player.playerID);
            if (progress.SelectedClass != PlayerClass.None)
                ApplyClassBase(player, progress);
            else CombatRuntime.ConfigureSword(player);
            foreach (UpgradeNode node in UpgradeCatalog.ForTree(
                UpgradeTree.General,
                progress.SelectedClass))
                ApplyLevels(player, progress, node);
            foreach (UpgradeNode node in UpgradeCatalog.ForTree(
                UpgradeTree.Class,
                progress.SelectedClass))
                ApplyLevels(player, progress, node);
            HealthRuntime.ConfigureRegeneration(player);
            RefreshExtraJumps(player, progress);
        }
        /// <summary>
        /// Extra jumps equal the summed levels of built-in General double-jump and dash nodes, so 2
        /// double-jump levels plus 1 dash give 3. Extension nodes with ApplyLevel are left out, and
        /// the total goes to SetBonus in one call.
        /// </summary>
        private static void RefreshExtraJumps(Player player, PlayerProgress progress)
        {
            int jumps = 0;
            foreach (UpgradeNode node in UpgradeCatalog.General)
                if (node.ApplyLevel == null &&
                    (node.Effect == UpgradeEffect.MobilityDoubleJump ||
                     node.Effect == UpgradeEffect.MobilityDash))
                    jumps += progress.GetLevel(UpgradeTree.General, node.Id);
            ExtraJumpRuntime.SetBonus(player, jumps);
        }
        /// <summary>
        /// Applies the one-time class effects. Warriors get the chosen style's factors (neutral
        /// before a subclass is chosen) on damage, attack speed and movement, and lose gun recoil.
        /// Shooters and mages get the default sword setup, and mages also get their element colour.
        /// Any other class is looked up in PlayerClasses and its ApplyBase runs through
        /// InvokeExtension. An unknown class, or one without ApplyBase, does nothing.
        /// </summary>
        private static void ApplyClassBase(Player player, PlayerProgress progress)
        {
            Gun gun = FindGun(player);
            switch (progress.SelectedClass)
            {
                case PlayerClass.Warrior:
                    SwordStyleInfo style = progress.WarriorSubclassChosen ?
                        WarriorStyles.Get(progress.SwordStyle) : WarriorStyles.Neutral;
                    if (gun)
                    {
                        gun.damage *= style.Damage;
                        gun.attackSpeed *= style.AttackCooldown;
                        gun.recoil = 0f;
                        gun.bodyRecoil = 0f;
                    }
                    CharacterStatModifiers stats = player.GetComponent<CharacterStatModifiers>();
                    if (stats)
                    {
                        stats.movementSpeed *= style.Movement;
                        stats.WasUpdated();
                    }
                    CombatRuntime.ConfigureSword(player, progress.SwordStyle);
                    break;
                case PlayerClass.Shooter:
                    CombatRuntime.ConfigureSword(player);
                    break;
                case PlayerClass.Mage:
                    CombatRuntime.ConfigureSword(player);
                    MageRuntime.SetProjectileColor(player, progress.SelectedElement);
                    break;
                default:
                    // The log label uses the class's numeric value.
                    PlayerClassInfo extensionClass = PlayerClasses.Find(
                        progress.SelectedClass);
                    InvokeExtension(
                        () => extensionClass?.ApplyBase?.Invoke(player),
                        "base class " + ((int)progress.SelectedClass));
                    break;
            }
        }
        /// <summary>
        /// Replays a node from level 1 up to the stored level, so a level-3 node calls
        /// ApplyNodeLevel with 1, 2 and 3. Level 0 applies nothing.
        /// </summary>
        private static void ApplyLevels(
            Player player,
            PlayerProgress progress,
            UpgradeNode node)
        {
            int level = progress.GetLevel(node.Tree, node.Id);
            for (int purchase = 0; purchase < level; ++purchase)
                ApplyNodeLevel(player, node, purchase + 1);
        }
        /// <summary>
        /// Built-in nodes ignore the level number and apply one fixed increment. Extension nodes
        /// get the level passed through, inside InvokeExtension.
        /// </summary>
        private static void ApplyNodeLevel(Player player, UpgradeNode node, int level)
        {
            if (node.ApplyLevel == null)
            {
                ApplyOneLevel(player, node.Effect);
                return;
            }
            InvokeExtension(
                () => node.ApplyLevel(player, level),
                "upgrade " + node.Id);
        }
        /// <summary>
        /// Any exception from an extension callback is caught and logged with the label, so one
        /// failing extension doesn't stop the rest of a purchase or replay. A null callback is
        /// skipped.
        /// </summary>
        private static void InvokeExtension(Action callback, string label)
        {
            try { callback?.Invoke(); }
            catch (Exception exception)
            {
                MainPlugin.PluginLogger?.LogError(
                    "Ошибка расширения GPT RPG (" + label + "): " + exception);
            }
        }
        /// <summary>
        /// Applies one level of a built-in effect. Multipliers compound per level: two Damage
        /// levels give 1.08 × 1.08 ≈ 1.166 times the damage. Effects without a case here, such as
        /// MobilityDoubleJump and WarriorSubclass, do nothing in this method; double jump counts
        /// only through RefreshExtraJumps.
        /// </summary>
        private static void ApplyOneLevel(Player player, UpgradeEffect effect)
        {
            if (!player) return;
            // Fetched once for the cases that change the gun directly; it may be null.
            Gun gun = FindGun(player);
            switch (effect)
            {
                case UpgradeEffect.Foundation:
                    MultiplyGunDamage(player, 1.05f);
                    MultiplyMaxHealth(player, 1.08f);
                    break;
                case UpgradeEffect.Damage:
                    MultiplyGunDamage(player, 1.08f);
                    break;
                case UpgradeEffect.Vitality:
                    MultiplyMaxHealth(player, 1.10f);
                    break;
                case UpgradeEffect.Mobility:
                    CharacterStatModifiers modifiers = player.GetComponent<CharacterStatModifiers>();
                    if (modifiers) { modifiers.movementSpeed *= 1.07f; modifiers.WasUpdated(); }
                    break;
                case UpgradeEffect.Guard:
                    Block guardBlock = player.GetComponent<Block>();
                    if (guardBlock) guardBlock.cdMultiplier *= 0.92f;
                    break;
                case UpgradeEffect.HealthGrowth:
                    MultiplyMaxHealth(player, 1.10f);
                    break;
                case UpgradeEffect.HealthReserve:
                    MultiplyMaxHealth(player, 1.20f);
                    break;
                case UpgradeEffect.HealthRecovery:
                    HealthRuntime.ConfigureRegeneration(player);
                    break;
                case UpgradeEffect.HealthRegeneration:
                    CharacterStatModifiers regeneration = player.GetComponent<CharacterStatModifiers>();
                    if (regeneration) regeneration.regen += 0.18f;
                    break;
                case UpgradeEffect.HealthSecondWind:
                    CharacterStatModifiers repeatedLives = player.GetComponent<CharacterStatModifiers>();
                    if (repeatedLives)
                    {
                        repeatedLives.respawns += 1;
                        repeatedLives.remainingRespawns += 1;
                    }
                    break;
                case UpgradeEffect.HealthLifeSteal:
                    CharacterStatModifiers lifeSteal = player.GetComponent<CharacterStatModifiers>();
                    if (lifeSteal) lifeSteal.lifeSteal += 0.15f;
                    break;
                case UpgradeEffect.HealthDamageLifeSteal:
                    MultiplyGunDamage(player, 1.025f);
                    CharacterStatModifiers damageLifeSteal = player.GetComponent<CharacterStatModifiers>();
                    if (damageLifeSteal) damageLifeSteal.lifeSteal += 0.075f;
                    break;
                case UpgradeEffect.HealthReserveLifeSteal:
                    MultiplyMaxHealth(player, 1.05f);
                    CharacterStatModifiers reserveLifeSteal = player.GetComponent<CharacterStatModifiers>();
                    if (reserveLifeSteal) reserveLifeSteal.lifeSteal += 0.075f;
                    break;
                case UpgradeEffect.HealthRegenReserve:
                    MultiplyMaxHealth(player, 1.05f);
                    HealthRuntime.ConfigureRegeneration(player);
                    break;
                case UpgradeEffect.HealthParasite:
                    MultiplyMaxHealth(player, 1.20f);
                    MultiplyGunDamage(player, 1.10f);
                    CharacterStatModifiers parasite = player.GetComponent<CharacterStatModifiers>();
                    if (parasite) parasite.lifeSteal += 0.5f;
                    break;
                case UpgradeEffect.HealthStandingRegen:
                    MultiplyMaxHealth(player, 1.30f);
                    HealthRuntime.ConfigureRegeneration(player);
                    break;
                case UpgradeEffect.AttackPower:
                    MultiplyGunDamage(player, 1.05f);
                    break;
                case UpgradeEffect.AttackSpeed:
                    if (gun) gun.attackSpeed *= 0.90f;
                    break;
                case UpgradeEffect.AttackRapidFire:
                    // Each rapid-fire level cuts the attack speed value to a tenth, halves damage
                    // and grows the magazine by 12.
                    if (gun) { gun.attackSpeed *= 0.10f; gun.damage *= 0.5f; }
                    IncreaseMagazine(player, 12);
                    break;
                case UpgradeEffect.AttackDamageSize:
                    MultiplyGunDamage(player, 1.05f);
                    break;
                case UpgradeEffect.AttackCooldownSize:
                    if (gun) gun.attackSpeed *= 0.95f;
                    break;
                case UpgradeEffect.AttackHoming:
                    MultiplyGunDamage(player, 1.15f);
                    break;
                case UpgradeEffect.AttackBounceMastery:
                    MultiplyGunDamage(player, 1.10f);
                    break;
                case UpgradeEffect.DefenseBlock:
                    Block block = player.GetComponent<Block>();
                    if (block) block.cdMultiplier *= 0.95f;
                    break;
                case UpgradeEffect.DefenseBlockHealth:
                    MultiplyMaxHealth(player, 1.05f);
                    Block blockHealth = player.GetComponent<Block>();
                    if (blockHealth) blockHealth.cdMultiplier *= 0.975f;
                    break;
                case UpgradeEffect.DefenseBulwark:
                    Block bulwark = player.GetComponent<Block>();
                    if (bulwark)
                    {
                        // Block healing rises by 2.5% of max health at the moment this level is
                        // applied, for example 2.5 at 100 max health.
                        if (player.data) bulwark.healing += player.data.maxHealth * 0.025f;
                        bulwark.cdMultiplier *= 0.90f;
                    }
                    break;
                case UpgradeEffect.DefenseDamageOverTime:
                    CharacterStatModifiers stats = player.GetComponent<CharacterStatModifiers>();
                    // An assignment, not a stack: every level sets the same 4 seconds.
                    if (stats) stats.secondsToTakeDamageOver = 4f;
                    break;
                case UpgradeEffect.DefenseAegis:
                    // Attach runs once per level, and again on every Reapply.
                    ExtraShieldChargeHook.Attach(player);
                    break;
                case UpgradeEffect.MobilitySpeed:
                case UpgradeEffect.MobilityAgility:
                    CharacterStatModifiers mobility = player.GetComponent<CharacterStatModifiers>();
                    if (mobility)
                    {
                        mobility.movementSpeed *= effect == UpgradeEffect.MobilitySpeed ?
                            1.05f : 1.08f;
                        mobility.WasUpdated();
                    }
                    break;
                case UpgradeEffect.MobilityJump:
                    CharacterStatModifiers jump = player.GetComponent<CharacterStatModifiers>();
                    if (jump) { jump.jump *= 1.08f; jump.WasUpdated(); }
                    break;
                case UpgradeEffect.MobilityDash:
                    CharacterStatModifiers dash = player.GetComponent<CharacterStatModifiers>();
                    if (dash) { dash.movementSpeed *= 1.25f; dash.jump *= 1.25f; dash.WasUpdated(); }
                    break;
                case UpgradeEffect.WarriorEdge:
                    MultiplyGunDamage(player, 1.05f);
                    break;
                case UpgradeEffect.WarriorDamage:
                    MultiplyGunDamage(player, 1.10f);
                    break;
                case UpgradeEffect.WarriorDamageLarge:
                    MultiplyGunDamage(player, 1.20f);
                    break;
                case UpgradeEffect.WarriorTempo:
                    if (gun) gun.attackSpeed *= 0.90f;
                    break;
                case UpgradeEffect.WarriorTempoSmall:
                    if (gun) gun.attackSpeed *= 0.95f;
                    break;
                case UpgradeEffect.WarriorStride:
                    CharacterStatModifiers stride = player.GetComponent<CharacterStatModifiers>();
                    if (stride) { stride.movementSpeed *= 1.10f; stride.WasUpdated(); }
                    break;
                case UpgradeEffect.WarriorMovement:
                    CharacterStatModifiers warriorMovement = player.GetComponent<CharacterStatModifiers>();
                    if (warriorMovement) { warriorMovement.movementSpeed *= 1.05f; warriorMovement.WasUpdated(); }
                    break;
                case UpgradeEffect.WarriorSwordSize:
                    // Rebuilds the sword for the stored style; this node's level is not passed
                    // along.
                    CombatRuntime.ConfigureSword(player, GetProgress(player.playerID).SwordStyle);
                    break;
                case UpgradeEffect.ShooterRate:
                    if (gun) gun.attackSpeed *= 0.88f;
                    break;
                case UpgradeEffect.ShooterMagazine:
                    IncreaseMagazine(player, 2);
                    break;
                case UpgradeEffect.ShooterBurst:
                    // One extra projectile per level, capped at 5 in total.
                    if (gun) gun.numberOfProjectiles = Mathf.Min(5, gun.numberOfProjectiles + 1);
                    break;
                case UpgradeEffect.ShooterReload:
                    GunAmmo ammo = FindGunAmmo(player);
                    if (ammo) ammo.reloadTimeMultiplier *= 0.85f;
                    break;
            }
        }
        /// <summary>
        /// Raises the magazine cap, then calls ReloadAmmo(false). If no ammo component is found,
        /// nothing changes.
        /// </summary>
        private static void IncreaseMagazine(Player player, int amount)
        {
            GunAmmo ammo = FindGunAmmo(player);
            if (!ammo) return;
            ammo.maxAmmo += amount;
            ammo.ReloadAmmo(false);
        }
        private static void MultiplyGunDamage(Player player, float multiplier)
        {
            Gun gun = FindGun(player);
            if (gun) gun.damage *= multiplier;
        }
        /// <summary>
        /// Prefers the gun on the held item and falls back to the first Gun among the player's
        /// children. Returns null for a missing player or when neither exists.
        /// </summary>
        private static Gun FindGun(Player player)
        {
            if (!player) return null;
            Holding holding = player.GetComponent<Holding>();
            Gun carried = holding && holding.holdable ?
                holding.holdable.GetComponent<Gun>() : null;
            return carried ? carried : player.GetComponentInChildren<Gun>();
        }
        /// <summary>
        /// Searches for ammo in widening order: the gun itself, its parents, its children (inactive
        /// included), the held item and its children, then anything under the player. The first hit
        /// wins, and null means none was found.
        /// </summary>
        private static GunAmmo FindGunAmmo(Player player)
        {
            if (!player) return null;
            Gun gun = FindGun(player);
            GunAmmo ammo = gun ? gun.GetComponent<GunAmmo>() : null;
            if (!ammo && gun) ammo = gun.GetComponentInParent<GunAmmo>();
            if (!ammo && gun) ammo = gun.GetComponentInChildren<GunAmmo>(true);
            Holding holding = player.GetComponent<Holding>();
            if (!ammo && holding && holding.holdable)
            {
                ammo = holding.holdable.GetComponent<GunAmmo>();
                if (!ammo) ammo = holding.holdable.GetComponentInChildren<GunAmmo>(true);
            }
            if (!ammo) ammo = player.GetComponentInChildren<GunAmmo>(true);
            return ammo;
        }
        /// <summary>
        /// Linear scan of the game's player list by playerID. Returns null when the manager, the
        /// list or the player is missing.
        /// </summary>
        internal static Player FindPlayer(int playerId)
        {
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
                return null;
            foreach (Player player in PlayerManager.instance.players)
                if (player && player.playerID == playerId) return player;
            return null;
        }
        /// <summary>
        /// Scales max health, then heals by exactly the added amount. Without a health handler,
        /// current health is raised directly and capped at the new max: 80 of 100 with ×1.1 becomes
        /// 90 of 110. Without character data nothing changes, bulwark healing included.
        /// </summary>
        private static void MultiplyMaxHealth(Player player, float multiplier)
        {
            CharacterData data = player.data;
            if (!data) return;
            float before = data.maxHealth;
            data.maxHealth *= multiplier;
            float added = data.maxHealth - before;
            Block bulwark = player.GetComponent<Block>();
            // Bulwark adds block healing of 2.5% of every later max-health gain, matching the 2.5%
            // of max health it takes at purchase. With max health going from 100 to 110, healing
            // rises by 0.25. Gains replayed by Reapply before the bulwark's own level are already in
            // its 2.5%, so they add nothing while its healing is not yet granted.
            if (bulwark && bulwark.healing > 0f && GetProgress(player.playerID).GetLevel(
                    UpgradeTree.General, "defense_bulwark") > 0)
                bulwark.healing += added * 0.025f;
            if (data.healthHandler) data.healthHandler.Heal(added);
            else data.health = Mathf.Min(data.health + added, data.maxHealth);
        }
    }
}
