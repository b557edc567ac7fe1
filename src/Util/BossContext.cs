using Dungeonator;

namespace LoopTheGungeon.Util
{
    /// <summary>
    /// Keeps no state. Every call re-reads the primary player's current room, and any lookup
    /// failure counts as not in a boss fight.
    /// </summary>
    public static class BossContext
    {
        /// <summary>
        /// True if we think the primary player is in a boss encounter.
        /// Uses RoomHandler.PrototypeRoomCategory via CellArea.PrototypeRoomCategory.
        /// We can also fall back to "is there an active boss enemy in the room" which catches
        /// edge cases where the boss spawns without a BOSS category room.
        /// No dependency on GameManager.IsBossIntro.
        /// </summary>
        public static bool IsBossContextActive()
        {
            var gm = GameManager.Instance;
            if (gm == null) return false;

            // Only the primary player's room is checked. A second player in a boss room does not
            // make this true.
            var p = gm.PrimaryPlayer;
            if (p == null) return false;

            var room = p.CurrentRoom;
            if (room == null) return false;

            // Room category approach
            try
            {
                var area = room.area;
                if (area != null && area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
                    return true;
            }
            catch { }

            // Secondary heuristic: active boss actor in the room (belt and braces)
            try
            {
                var enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies != null)
                {
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        var ai = enemies[i];
                        if (ai == null) continue;

                        var hh = ai.healthHaver;
                        // Needs a living boss, so a defeated boss still in the active list does
                        // not keep this true.
                        if (hh != null && hh.IsBoss && hh.IsAlive)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }
    }
}
