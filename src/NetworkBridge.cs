/*
 * Carries the mod's shop and combat actions over Photon by attaching this component to the
 * CardChoice object and sending RPCs through that object's PhotonView. Each Request or Broadcast
 * method either sends an RPC or, when not networked, calls the same runtime handler directly, so
 * the offline branch and the receiving PunRPC method end in the same call. Shop actions carry
 * ParallelShop.ActiveId. CanActInShop accepts them only when that phase matches, the player is
 * still picking and the sender controls that player. The master client publishes the
 * points-per-shop setting as a room custom property, and the other clients read it back.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using UnityEngine;

namespace Calvario.RoundsRpgMod
{
    internal sealed class NetworkBridge : MonoBehaviour
    {
        /// <summary>
        /// Room custom property key under which the host stores the clamped points-per-shop value.
        /// </summary>
        private const string ShopPointsProperty = "com.calvario.roundsrpg.shopPoints";
        /// <summary>
        /// The room that was last published or confirmed, together with the unscaled time of the
        /// last attempt. EnsureHostShopPoints uses the pair to limit itself to one publish per
        /// second per room.
        /// </summary>
        private static string _publishedShopPointsRoom;
        private static float _lastShopPointsPublishAttempt;

        /// <summary>
        /// Set by Ensure; every RPC in this class goes through it.
        /// </summary>
        private PhotonView _view;

        private bool IsNetworked
        {
            // Offline mode counts as not networked, so the Request methods that check this fall
            // back to the local handlers.
            get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && _view; }
        }

        private static RpcTarget ShopRecipients
        {
            // While a parallel shop is active, shop RPCs are relayed via the server, so every
            // client, the sender included, receives them in server order. Otherwise the sender
            // runs its own copy immediately.
            get { return ParallelShop.ActiveId > 0 ? RpcTarget.AllViaServer : RpcTarget.All; }
        }

        internal static int EffectivePointsPerShop
        {
            get
            {
                // A non-host in a room uses the host's published value. The host, a client outside
                // a room, or a room without the property falls back to the local config.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && TryGetRoomShopPoints(out int roomValue)) return roomValue;
                return EffectiveLocalShopPoints;
            }
        }

        /// <summary>
        /// In a room only the master client's setting applies, matching the first branch of
        /// EffectivePointsPerShop.
        /// </summary>
        internal static bool IsShopPointSettingHostLocked => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

        internal static void EnsureHostShopPoints()
        {
            // Outside a room the remembered room is cleared, so joining or hosting again triggers
            // a new publish.
            if (!PhotonNetwork.InRoom)
            {
                _publishedShopPointsRoom = null;
                return;
            }
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            try
            {
                Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
                // If the property already exists, the room is recorded and nothing is written, so
                // an existing value is never overwritten here.
                if (properties != null && properties.ContainsKey(ShopPointsProperty))
                {
                    _publishedShopPointsRoom = PhotonNetwork.CurrentRoom.Name;
                    return;
                }
                string currentRoomName = PhotonNetwork.CurrentRoom.Name;
                // Example: after an attempt at time 10.0 in this room, calls before 11.0 return
                // early. Retries stop once the property appears and the check above returns first.
                if (_publishedShopPointsRoom == currentRoomName && Time.unscaledTime - _lastShopPointsPublishAttempt < 1f) return;
                _publishedShopPointsRoom = currentRoomName;
                _lastShopPointsPublishAttempt = Time.unscaledTime;
                PublishHostShopPoints(EffectiveLocalShopPoints);
            }
            catch (Exception error)
            {
                MainPlugin.PluginLogger?.LogWarning("Не удалось синхронизировать очки магазина: " + error.Message);
            }
        }

        internal static void PublishHostShopPoints(int value)
        {
            // Only the master client in a room writes the property.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                var properties = new Hashtable();
                // Clamped to 0..20, so 25 is stored as 20 and -1 as 0. Readers clamp again.
                properties.Add(ShopPointsProperty, Mathf.Clamp(value, 0, 20));
                room.SetCustomProperties(properties);
            }
            catch (Exception error)
            {
                MainPlugin.PluginLogger?.LogWarning("Не удалось отправить настройку очков магазина: " + error.Message);
            }
        }

        /// <summary>
        /// Uses the config value, or 3 when the config entry is not bound, clamped to 0..20.
        /// </summary>
        private static int EffectiveLocalShopPoints =>
            Mathf.Clamp(MainPlugin.PointsPerCardChoice != null ? MainPlugin.PointsPerCardChoice.Value : 3, 0, 20);

        private static bool TryGetRoomShopPoints(out int value)
        {
            value = 0;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
            try
            {
                Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
                if (properties == null || !properties.ContainsKey(ShopPointsProperty)) return false;
                // Convert.ToInt32 accepts any numeric type stored in the property. A value that
                // cannot be converted throws, and the catch reports false.
                value = Mathf.Clamp(Convert.ToInt32(properties[ShopPointsProperty]), 0, 20);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static NetworkBridge Ensure(CardChoice cardChoice)
        {
            // Returns null without a CardChoice, so callers must handle a missing bridge.
            if (!cardChoice) return null;
            NetworkBridge bridge = cardChoice.GetComponent<NetworkBridge>();
            // An existing component is reused, so repeated calls never add a second bridge.
            if (!bridge) bridge = cardChoice.gameObject.AddComponent<NetworkBridge>();
            bridge._view = cardChoice.GetComponent<PhotonView>();
            // The view is reassigned on every call, and its RPC method cache is refreshed so it
            // finds this component's PunRPC methods.
            if (bridge._view) bridge._view.RefreshRpcMonoBehaviourCache();
            return bridge;
        }

        internal void BroadcastBeginPick(int playerId, int picks)
        {
            // Sent to others only, so the sender does not receive its own copy.
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcBeginPick", RpcTarget.Others, playerId, picks);
        }

        internal void BroadcastPoints(int playerId, int amount)
        {
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcAwardPoints", RpcTarget.Others, playerId, amount);
        }

        internal void BroadcastParallelShop(int id, int[] playerIds, int[] rewardIds)
        {
            // Goes to everyone, host included, with the host's points value. Every client
            // therefore opens the same shop id with the same reward through RpcOpenParallelShop.
            _view.RPC("RpcOpenParallelShop", RpcTarget.AllViaServer, id, playerIds, rewardIds, EffectivePointsPerShop);
        }

        internal void RequestClass(int playerId, PlayerClass playerClass)
        {
            if (IsNetworked) _view.RPC("RpcSelectClass", ShopRecipients, playerId, (int)playerClass, ParallelShop.ActiveId);
            else SkillTreeRuntime.ReceiveClassChoice(playerId, playerClass);
        }

        internal void RequestSwordStyle(int playerId, WarriorSwordStyle style)
        {
            // Unlike class and element choices, sword style uses RpcTarget.All and carries no
            // phase id.
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcChooseSwordStyle", RpcTarget.All, playerId, (int)style);
            else SkillTreeRuntime.ReceiveSwordStyle(playerId, style);
        }

        internal void RequestMageElement(int playerId, MageElement element)
        {
            if (IsNetworked) _view.RPC("RpcChooseMageElement", ShopRecipients, playerId, (int)element, ParallelShop.ActiveId);
            else SkillTreeRuntime.ReceiveMageElement(playerId, element);
        }

        internal void BroadcastSwordSlash(int playerId, float angle, int styleId, bool overhead)
        {
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcSwordSlash", RpcTarget.All, playerId, angle, styleId, overhead);
            else CombatRuntime.ShowSwordSlash(playerId, angle, (WarriorSwordStyle)styleId, overhead);
        }

        internal void BroadcastSwordThrust(int playerId)
        {
            // Goes to others only and only when networked. There is no local fallback.
            if (IsNetworked) _view.RPC("RpcSwordThrust", RpcTarget.Others, playerId);
        }

        internal void BroadcastMageImpact(int casterId, int targetId, MageElement element, float damage,
            float power, float duration, float area, float x, float y)
        {
            // The position travels as two floats and is rebuilt into a Vector2 on receipt.
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcMageImpact", RpcTarget.All, casterId,
                targetId, (int)element, damage, power, duration, area, x, y);
            else MageRuntime.ReceiveImpact(casterId, targetId, element, damage, power, duration, area,
                new Vector2(x, y));
        }

        internal void BroadcastWarriorSlow(int targetId)
        {
            if (PhotonNetwork.InRoom && _view) _view.RPC("RpcWarriorSlow", RpcTarget.All, targetId);
            else WarriorSlowHook.Apply(SkillTreeRuntime.FindPlayer(targetId));
        }

        internal void RequestPurchase(int playerId, UpgradeTree tree, string nodeId)
        {
            if (IsNetworked) _view.RPC("RpcPurchase", ShopRecipients, playerId, (int)tree, nodeId, ParallelShop.ActiveId);
            else SkillTreeRuntime.ReceivePurchase(playerId, tree, nodeId);
        }

        internal void FinishPick(int playerId)
        {
            if (IsNetworked) _view.RPC("RpcFinishPick", ShopRecipients, playerId, ParallelShop.ActiveId);
            else SkillTreeRuntime.CompletePick(playerId);
        }

        [PunRPC]
        public void RpcOpenParallelShop(int id, int[] playerIds, int[] rewardIds, int reward, PhotonMessageInfo info)
        {
            // Only a master-client sender can open a shop, and the reward is clamped to 0..20
            // again.
            if (info.Sender != null && info.Sender.IsMasterClient) ParallelShop.Open(id, playerIds, rewardIds, Mathf.Clamp(reward, 0, 20));
        }

        [PunRPC]
        public void RpcBeginPick(int playerId, int picks)
        {
            CardChoice cardChoice = CardChoice.instance;
            // Ignored on a client that has no CardChoice instance.
            if (cardChoice) SkillTreeRuntime.BeginPick(cardChoice, playerId, picks);
        }

        [PunRPC]
        public void RpcAwardPoints(int playerId, int amount)
        {
            SkillTreeRuntime.AddPoints(playerId, amount);
        }

        [PunRPC]
        public void RpcSelectClass(int playerId, int classId, int phaseId, PhotonMessageInfo info)
        {
            if (CanActInShop(playerId, phaseId, info)) SkillTreeRuntime.ReceiveClassChoice(playerId, (PlayerClass)classId);
        }

        [PunRPC]
        public void RpcChooseSwordStyle(int playerId, int styleId)
        {
            SkillTreeRuntime.ReceiveSwordStyle(playerId, (WarriorSwordStyle)styleId);
        }

        [PunRPC]
        public void RpcChooseMageElement(int playerId, int elementId, int phaseId, PhotonMessageInfo info)
        {
            if (CanActInShop(playerId, phaseId, info)) SkillTreeRuntime.ReceiveMageElement(playerId, (MageElement)elementId);
        }

        [PunRPC]
        public void RpcSwordSlash(int playerId, float angle, int styleId, bool overhead)
        {
            CombatRuntime.ShowSwordSlash(playerId, angle, (WarriorSwordStyle)styleId, overhead);
        }

        [PunRPC]
        public void RpcSwordThrust(int playerId)
        {
            CombatRuntime.ShowRemoteSwordThrust(playerId);
        }

        [PunRPC]
        public void RpcMageImpact(int casterId, int targetId, int elementId, float damage, float power, float duration, float area, float x, float y)
        {
            MageRuntime.ReceiveImpact(casterId, targetId, (MageElement)elementId, damage, power, duration, area, new Vector2(x, y));
        }

        [PunRPC]
        public void RpcWarriorSlow(int targetId)
        {
            WarriorSlowHook.Apply(SkillTreeRuntime.FindPlayer(targetId));
        }

        [PunRPC]
        public void RpcPurchase(int playerId, int treeId, string nodeId, int phaseId, PhotonMessageInfo info)
        {
            if (CanActInShop(playerId, phaseId, info)) SkillTreeRuntime.ReceivePurchase(playerId, (UpgradeTree)treeId, nodeId);
        }

        [PunRPC]
        public void RpcFinishPick(int playerId, int phaseId, PhotonMessageInfo info)
        {
            if (CanActInShop(playerId, phaseId, info)) SkillTreeRuntime.CompletePick(playerId);
        }

        private static bool CanActInShop(int playerId, int phaseId, PhotonMessageInfo info)
        {
            // Rejects actions from a previous or different shop phase, and actions for a player
            // who is not currently picking.
            if (phaseId != ParallelShop.ActiveId || !SkillTreeRuntime.IsPlayerPicking(playerId)) return false;
            Player player = SkillTreeRuntime.FindPlayer(playerId);
            PhotonView view = player && player.data ? player.data.view : null;
            // The sender's actor number must equal the controller actor of that player's
            // PhotonView. A missing player, player data or view rejects the action.
            return view && info.Sender != null && info.Sender.ActorNumber == view.ControllerActorNr;
        }
    }
}
