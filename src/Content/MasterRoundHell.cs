using Alexandria.Misc;
using LoopTheGungeon.Core;
using UnityEngine;

namespace LoopTheGungeon.Content
{
    /// <summary>
    /// Mastery token item for the Hell chamber: a special-quality passive item that adds one to
    /// Health.
    /// </summary>
    class MasterRoundHell : BasicStatPickup
    {
        public static int MasterRoundHellID;
        public static void Init()
        {
            //The name of the gameobject. It is convention to put this the same as the item's displayName.
            string itemName = "Master Round";

            //Refers to an embedded png in the project. Make sure to embed your resources! Google "Embedded Resource" for how to do it.
            string resourceName = "LoopTheGungeon/Resources/HellRound/master_token_hell";

            //Create a new GameObject that will be your prefab object.
            GameObject obj = new GameObject(itemName);

            //Add the component the GameObject. 
            var item = obj.AddComponent<MasterRoundHell>();
            string shortDesc = "Sixth Chamber";
            string longDesc = "This impossible artifact indicates mastery of the final chamber." +
                "\n\nA forgotten shell. Merely looking upon it unleashes a madness upon one's soul." +
                "\n\nThe Gungeon is damned.";

            Alexandria.ItemAPI.ItemBuilder.AddSpriteToObject(itemName, resourceName, obj);

            Alexandria.ItemAPI.ItemBuilder.SetupItem(item, shortDesc, longDesc, "loop");

            //Adds the actual passive effect to the item.
            Alexandria.ItemAPI.ItemBuilder.AddPassiveStatModifier(item, PlayerStats.StatType.Health, 1f, StatModifier.ModifyMethod.ADDITIVE);

            //Set the rarity of the item
            item.quality = PickupObject.ItemQuality.SPECIAL;

            // Marks the item as a mastery token, keeps it out of shops and fixes its Ammonomicon
            // slot.
            item.IsMasteryToken = true;
            item.ShouldBeExcludedFromShops = true;
            item.ForcedPositionInAmmonomicon = 4;
            ChamberGunAPI.AddAsChamberGunMastery(item, "LoopTheGungeon", (int)GlobalDungeonData.ValidTilesets.HELLGEON);
            item.AddItemToSynergy(CustomSynergyType.BULLET_TIME);
            item.AddItemToSynergy(CustomSynergyType.MIDAS);
            // The id is read only after SetupItem has run and is shared with LoopManager and the
            // sell patch.
            MasterRoundHellID = item.PickupObjectId;
            LoopManager.SetHellMasterRoundId(MasterRoundHellID);
            EncounterDatabase.GetEntry(item.encounterTrackable.EncounterGuid).usesPurpleNotifications = true;
            // Removed from the loot tables, so random drops and chests never roll it.
            LootUtility.RemovePickupFromLootTables(item);
        }

        public override void Pickup(PlayerController player)
        {
            base.Pickup(player);
        }

        public override DebrisObject Drop(PlayerController player)
        {
            return base.Drop(player);
        }

    }
}
