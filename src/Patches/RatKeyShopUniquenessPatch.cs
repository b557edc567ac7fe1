/*
 * Keeps a Resourceful Rat key shop item locked while the Gnawed Key (id 316) is held by a living
 * player or lies in the shop's room. The lock is set when a shop item finishes InitializeInternal,
 * which also remembers that room. It is recomputed for the affected rooms after a Gnawed Key is
 * picked up or a passive Gnawed Key is dropped. Rooms are resolved from world positions, and
 * exceptions are swallowed throughout.
 */
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace LoopTheGungeon.Patches
{
    [HarmonyPatch]
    public static class RatKeyShopUniquenessPatch
    {
        // Vanilla mouse-rat key pickup ID
        private const int GNAWED_KEY_ID = 316;

        // Cache the last seen ratkey shop room so we can reliably re-evaluate it
        private static RoomHandler _cachedRatKeyShopRoom;

        // -------------------------
        // Core "shared consequence" rule
        // -------------------------
        private static bool AnyLivingPlayerHasGnawedKey()
        {
            // A dead player's key does not count, and a player whose health check throws is
            // skipped; a throw outside the per-player checks makes the result false.
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.AllPlayers == null) return false;

                for (int i = 0; i < gm.AllPlayers.Length; i++)
                {
                    PlayerController p = gm.AllPlayers[i];
                    if (!p) continue;

                    // Living players only
                    try
                    {
                        if (p.healthHaver == null || !p.healthHaver.IsAlive)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        if (p.HasPassiveItem(GNAWED_KEY_ID))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        private static RoomHandler GetRoomOf(Transform t)
        {
            if (!t) return null;
            // The room is found from the transform's world position, so an object belongs to
            // whichever room its position falls in.
            try { return t.position.XY().GetAbsoluteRoom(); }
            catch { return null; }
        }

        private static bool GnawedKeyExistsInRoom(RoomHandler room)
        {
            if (room == null) return false;

            try
            {
                // Scans every SpecialKeyItem in the scene and matches by id and by room, so an
                // untaken key on the shop floor is enough to lock the shop.
                SpecialKeyItem[] keys = UnityEngine.Object.FindObjectsOfType(typeof(SpecialKeyItem)) as SpecialKeyItem[];
                if (keys == null) return false;

                for (int i = 0; i < keys.Length; i++)
                {
                    SpecialKeyItem k = keys[i];
                    if (!k) continue;

                    int pid = -1;
                    try { pid = k.PickupObjectId; }
                    catch { }
                    if (pid != GNAWED_KEY_ID) continue;

                    RoomHandler r = null;
                    try { r = GetRoomOf(k.transform); }
                    catch { }

                    // Rooms are compared by reference.
                    if (r == room) return true;
                }
            }
            catch { }

            return false;
        }

        private static bool ShouldLockRatKeyInThisRoom(RoomHandler shopRoom)
        {
            // "Somebody has my key" OR "my key is sitting in this room" (not yet picked up)
            if (AnyLivingPlayerHasGnawedKey()) return true;
            if (GnawedKeyExistsInRoom(shopRoom)) return true;
            return false;
        }

        private static void ReevaluateRoom(RoomHandler room)
        {
            if (room == null) return;

            try
            {
                ShopItemController[] shops = Object.FindObjectsOfType(typeof(ShopItemController)) as ShopItemController[];
                if (shops == null) return;

                // Computed once per call, so every rat key item in the room gets the same Locked
                // value.
                bool shouldLock = ShouldLockRatKeyInThisRoom(room);

                for (int i = 0; i < shops.Length; i++)
                {
                    ShopItemController sic = shops[i];
                    if (!sic) continue;

                    try
                    {
                        // Only rat key shop items standing in the given room are touched; other
                        // shop items keep their Locked state.
                        if (!sic.IsResourcefulRatKey) continue;

                        RoomHandler r = GetRoomOf(sic.transform);
                        if (r != room) continue;

                        // Toggle the instance Locked field
                        sic.Locked = shouldLock;
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ============================================================
        // Prevent cursed/locked ratkey spawn when you already OR coop partner has it
        // ============================================================
        [HarmonyLib.HarmonyPatch(typeof(ShopItemController), "InitializeInternal")]
        private static class ShopItemController_InitializeInternal_RatKeyLock
        {
            private static void Postfix(ShopItemController __instance)
            {
                try
                {
                    if (!__instance) return;
                    if (!__instance.IsResourcefulRatKey) return;

                    GameManager gm = GameManager.Instance;
                    // In the foyer the item is left exactly as initialized.
                    if (gm == null || gm.IsFoyer) return;

                    RoomHandler room = GetRoomOf(__instance.transform);
                    if (room == null) return;

                    // Remembered so that a later drop in another room can still re-evaluate this
                    // shop.
                    _cachedRatKeyShopRoom = room;

                    // Set from the shared rule at initialization; afterwards only the pickup and
                    // drop re-evaluations change it.
                    __instance.Locked = ShouldLockRatKeyInThisRoom(room);
                }
                catch { }
            }
        }

        // ============================================================
        // If ANY player picks up the key (or it drops), re-evaluate the shop
        //    This ensures "pick up broke the shop before you even get to claim it" is fixed,
        //    and "PlayerOther dropped it -> unlock shop again" works.
        // ============================================================
        [HarmonyLib.HarmonyPatch(typeof(SpecialKeyItem), "Pickup")]
        private static class SpecialKeyItem_Pickup_ReevaluateShop
        {
            private static void Postfix(SpecialKeyItem __instance, PlayerController player)
            {
                try
                {
                    if (!__instance) return;

                    int pid = -1;
                    try { pid = __instance.PickupObjectId; }
                    catch { }
                    if (pid != GNAWED_KEY_ID) return;

                    // Re-evaluates the room the key's transform is in when the postfix runs, then
                    // the picking player's room if it is a different one.
                    RoomHandler keyRoom = GetRoomOf(__instance.transform);
                    if (keyRoom != null)
                        ReevaluateRoom(keyRoom);

                    // Also re-evaluate the player's room in case the key room differs
                    try
                    {
                        RoomHandler pr = player != null ? player.CurrentRoom : null;
                        if (pr != null && pr != keyRoom)
                            ReevaluateRoom(pr);
                    }
                    catch { }
                }
                catch { }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PassiveItem), "Drop")]
        private static class PassiveItem_Drop_ReevaluateShop
        {
            private static void Postfix(PassiveItem __instance, PlayerController player)
            {
                try
                {
                    if (!__instance) return;

                    int pid = -1;
                    try { pid = __instance.PickupObjectId; }
                    catch { }
                    if (pid != GNAWED_KEY_ID) return;

                    // Re-evaluates the drop position's room and the cached shop room if it
                    // differs, so a key dropped outside the shop unlocks it once no living player
                    // holds a key and none lies in the shop.
                    RoomHandler dropRoom = GetRoomOf(__instance.transform);
                    if (dropRoom != null)
                        ReevaluateRoom(dropRoom);

                    // Also refresh the last-known ratkey shop room
                    if (_cachedRatKeyShopRoom != null && _cachedRatKeyShopRoom != dropRoom)
                        ReevaluateRoom(_cachedRatKeyShopRoom);
                }
                catch { }
            }
        }
    }
}
