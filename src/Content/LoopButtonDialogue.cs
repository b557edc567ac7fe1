/*
 * Lets a player hand over a master round (or a key) to activate a loop, and builds the dialogue
 * text for that exchange. ForgeLoopPayment maps round numbers 1 to 5 to pickup ids. It checks
 * whether any player holds a round and whether the payer can afford to give it up, then removes
 * the round or a key. LoopButtonDialogue writes the prompt, answer options and failure lines for
 * the current payment mode, with master round sprites picked by round number. Exceptions thrown by
 * game calls are swallowed, so a failure reads as false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoopTheGungeon.Content
{
    internal static class ForgeLoopPayment
    {
        /// <summary>
        /// Pickup ids indexed by round number minus one, so GetMasterRoundId(1) reads the first
        /// entry and GetMasterRoundId(5) the last.
        /// </summary>
        private static readonly int[] MasterRoundIds = new int[] { 469, 471, 468, 470, 467 };

        /// <summary>
        /// True when a pickup with this round's id lies inside the given room. A null room, or a
        /// round outside 1 to 5, gives false before any search. Every PickupObject in the scene is
        /// scanned, so the cost grows with the number of pickups in the level.
        /// </summary>
        public static bool IsMasterRoundDroppedInRoom(int roundNumber, Dungeonator.RoomHandler room)
        {
            if (room == null) { return false; }

            int masterRoundId = GetMasterRoundId(roundNumber);
            if (masterRoundId <= 0) { return false; }

            try
            {
                PickupObject[] allPickups = UnityEngine.Object.FindObjectsOfType<PickupObject>();
                if (allPickups == null) { return false; }

                for (int i = 0; i < allPickups.Length; i++)
                {
                    PickupObject pickup = allPickups[i];
                    if (!pickup) { continue; }

                    // A pickup lying in another room of the level does not count.
                    if (GameManager.Instance?.Dungeon != null)
                    {
                        // The room filter only applies when a dungeon exists; without one, a
                        // matching pickup anywhere counts.
                        if (GameManager.Instance.Dungeon.GetRoomFromPosition(pickup.transform.position.IntXY(VectorConversions.Round)) != room) { continue; }
                    }

                    if (pickup.PickupObjectId == masterRoundId) { return true; }
                }
            }
            catch {}
            // Also reached when any call during the scan throws.
            return false;
        }

        /// <summary>
        /// Picks, uniformly at random, one of the rounds 1 to 5 that any player holds, because
        /// HasMasterRound looks at all players. Returns -1 when none is held or the player is null.
        /// Example: if rounds 2 and 4 are held, the result is 2 or 4 with equal odds.
        /// </summary>
        public static int DetermineRequestedMasterRound(PlayerController player)
        {
            if (player == null) { return -1; }

            List<int> heldRounds = new List<int>();
            for (int round = 1; round <= 5; round++)
            {
                if (HasMasterRound(player, round))
                {
                    heldRounds.Add(round);
                }
            }

            if (heldRounds.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, heldRounds.Count);
                return heldRounds[index];
            }

            return -1;
        }

        public static int GetMasterRoundId(int roundNumber)
        {
            // Out-of-range rounds give -1, and every caller rejects that through its <= 0 check.
            if (roundNumber < 1 || roundNumber > MasterRoundIds.Length) { return -1; }
            return MasterRoundIds[roundNumber - 1];
        }

        /// <summary>
        /// The player argument is not used. The result is true if any entry in AllPlayers holds the
        /// id, so in co-op the partner's round counts too.
        /// </summary>
        public static bool HasMasterRound(PlayerController player, int roundNumber)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.AllPlayers == null) { return false; }

            int masterRoundId = GetMasterRoundId(roundNumber);
            if (masterRoundId <= 0) { return false; }

            try
            {
                for (int i = 0; i < gm.AllPlayers.Length; i++)
                {
                    PlayerController p = gm.AllPlayers[i];
                    if (p != null && p.HasPickupID(masterRoundId))
                    {
                        return true;
                    }
                }
            }
            catch {}
            return false;
        }

        /// <summary>
        /// The payer must be alive and a round must be held by someone. A Robot needs floored armor
        /// above 1, that is at least 2: 1.5 armor floors to 1 and fails. Any other character needs
        /// max health strictly above 1, so 1.5 passes and 1 fails.
        /// </summary>
        public static bool CanOfferMasterRound(PlayerController player, int roundNumber)
        {
            if (!player || player.healthHaver == null || !player.healthHaver.IsAlive) { return false; }
            if (!HasMasterRound(player, roundNumber)) { return false; }
            if (player.characterIdentity == PlayableCharacters.Robot)
            {
                try { return Mathf.FloorToInt(Mathf.Max(0f, player.healthHaver.Armor)) > 1; }
                catch { return false; }
            }
            try { return Mathf.Max(0f, player.healthHaver.GetMaxHealth()) > 1f; }
            catch { return false; }
        }

        public static bool HasKey(PlayerController player)
        {
            return player != null && player.carriedConsumables.KeyBullets > 0;
        }

        /// <summary>
        /// Spends one key; when none is carried, it returns false and changes nothing.
        /// </summary>
        public static bool TryPayKey(PlayerController player)
        {
            if (player != null && player.carriedConsumables.KeyBullets > 0)
            {
                player.carriedConsumables.KeyBullets--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rechecks CanOfferMasterRound and the id itself, so callers may skip their own checks.
        /// Any exception during removal is reported as a failed payment.
        /// </summary>
        public static bool TryPayForLoop(PlayerController player, int roundNumber)
        {
            if (player == null) { return false; }
            if (!CanOfferMasterRound(player, roundNumber)) { return false; }

            int masterRoundId = GetMasterRoundId(roundNumber);
            if (masterRoundId <= 0) { return false; }

            try
            {
                // The round leaves whoever holds it (the payer first, else the co-op partner). Robot
                // loses one armor with it but never drops below 1. 3 becomes 2, and 2 becomes 1.
                PlayerController holder = player.HasPickupID(masterRoundId) ? player : System.Array.Find(GameManager.Instance.AllPlayers, p => p && p.HasPickupID(masterRoundId));
                holder.RemovePassiveItem(masterRoundId);
                if (player.characterIdentity == PlayableCharacters.Robot)
                {
                    float currentArmor = player.healthHaver.Armor;
                    float newArmor = Mathf.Max(1f, currentArmor - 1f);
                    player.healthHaver.Armor = newArmor;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class LoopButtonDialogue
    {
        /// <summary>
        /// Read through ArmedConfirm, which draws a new random entry on every access.
        /// </summary>
        public static readonly string[] ArmedConfirms = new string[] { "Godspeed!", "Good luck!", "Go get 'em!" };

        public const string NO_OPTION        = "Maybe later.";
        public const string TOO_FRAIL_OPTION = "I'm too weak right now.";
        public const string NO_CURRENCY_OPTION = "I'll come back.";
        public const string YES_CONFIRM      = "Awesome! The {wj}loophole{w} is now active! Jump in when you're ready!";
        public const string NO_CONFIRM       = "Aww, what? Come back if you change your mind!";
        public const string TOO_FRAIL_CONFIRM = "I see. Come back when you're stronger!";
        public const string NO_CURRENCY_CONFIRM = "I'll be here!";
        public const string ARMED_BUTTON     = "Hop in there, buddy! You'll be fine!";
        public const string ARMED_PLAYER     = "Aye!";

        /// <summary>
        /// Opening line. Only the payment sentence changes with the mode. In master round mode, -1
        /// (no round chosen) lists all five round sprites; otherwise it names the single requested
        /// round.
        /// </summary>
        public static string UnarmedButton(int roundNumber, GunfigManager.PaymentMode mode)
        {
            string donation = "";
            if (mode == GunfigManager.PaymentMode.Key)
            {
                donation = "I'll just need a shiny [sprite \"ui_key\"]!";
            }
            else if (mode == GunfigManager.PaymentMode.Free)
            {
                donation = "Just press me to go!";
            }
            else
            {
                // Every mode other than Key and Free lands here.
                donation = roundNumber == -1 ? 
                    "I just need any of these " + MasterRoundSprite(1) + " " + MasterRoundSprite(2) + " " + MasterRoundSprite(3) + " " + MasterRoundSprite(4) + " " + MasterRoundSprite(5) + "!" : 
                    "I'll just need that shiny " + MasterRoundSprite(roundNumber) + "!";
            }

            return "{wq}Hey you!{w} Wanna activate this {wj}loophole{w} and {wj}reload{w} time? " + donation;
        }

        public static string YesOption(int roundNumber, GunfigManager.PaymentMode mode)
        {
            if (mode == GunfigManager.PaymentMode.Key)
            {
                return "Sure! <Give 1 [sprite \"ui_key\"]>";
            }
            else if (mode == GunfigManager.PaymentMode.Free)
            {
                return "Sure! <Press Button>";
            }
            // Every mode other than Key and Free shows a round sprite; -1 is clamped to round 1 by
            // MasterRoundSprite.
            return "Sure! <Give " + MasterRoundSprite(roundNumber) + ">";
        }

        public static string PaymentFailed(int roundNumber, GunfigManager.PaymentMode mode)
        {
            if (mode == GunfigManager.PaymentMode.Key)
            {
                return "Wait, where did your [sprite \"ui_key\"] go?";
            }
            // Every mode except Key gets the master round wording.
            return "Oops! Where did your " + MasterRoundSprite(roundNumber) + " go?";
        }

        private static string Pick(string[] options)
        {
            // The int overload of Range excludes its upper bound, so any index from 0 to Length-1
            // can come out.
            return options[UnityEngine.Random.Range(0, options.Length)];
        }

        public static string ArmedConfirm => Pick(ArmedConfirms);

        public static string MasterRoundSprite(int roundNumber)
        {
            // Clamped to 1 to 5, so the name ends in 001 to 005: 7 gives master_token_icon_005 and
            // -1 gives master_token_icon_001.
            roundNumber = Mathf.Clamp(roundNumber, 1, 5);
            return string.Format("[sprite \"master_token_icon_00{0}\"]", roundNumber);
        }
    }
}
