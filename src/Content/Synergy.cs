/*
 * Adds an item id to the optional item list of each synergy whose bonus types include the given
 * type.
 */
using System.Collections.Generic;

namespace LoopTheGungeon.Content
{
    public static class Synergy
    {
        public static void AddItemToSynergy(this PickupObject obj, CustomSynergyType type)
        {
            AddItemToSynergy(type, obj.PickupObjectId);
        }
        /// <summary>
        /// Ids with no entry in the pickup database are skipped; a missing list is created, and an
        /// id already present is not added again.
        /// </summary>
        public static void AddItemToSynergy(CustomSynergyType type, int id)
        {
            foreach (AdvancedSynergyEntry entry in GameManager.Instance.SynergyManager.synergies)
            {
                if (entry.bonusSynergies.Contains(type))
                {
                    if (PickupObjectDatabase.GetById(id) != null)
                    {
                        if (entry.OptionalItemIDs != null)
                        {
                            if (!entry.OptionalItemIDs.Contains(id)) entry.OptionalItemIDs.Add(id);
                        }
                        else
                        {
                            entry.OptionalItemIDs = new List<int> { id };
                        }
                    }
                }
            }
        }
    }
}
