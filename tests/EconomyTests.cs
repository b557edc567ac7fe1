/*
 * Checks that prices and payouts in the economy follow the loop: shop items, the Sell Creep's
 * payout, the fees of a few named NPCs, and the lock on the rat key shop item. Each test loads
 * floor 1, sets a loop with TestGame.SetLoop, builds rooms and objects on that floor with the
 * helpers below, and sets the loop back to 0 at its end. Place creates a GameObject at a room's
 * centre and adds one component. Npc turns such an object into an NPC with a "Dungeon FSM". Pay
 * enters the NPC's room, gives the player 100 coins and charges through that FSM. In the data, a
 * scaled price is the loop-0 value times 1.2 at loop 1 and, for shop items, times 1.4 at loop 2.
 */
using Alexandria.NPCAPI;
using Dungeonator;
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

namespace LoopTheGungeon.Tests
{
    /// <summary>Shop prices, the Sell Creep, special NPC prices and the rat key shop item (J23-J26).</summary>
    public class EconomyTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so TestGame.Start runs before each one. The
        /// player and the loop are reached through TestGame's static members, so each test sets its
        /// loop back itself.
        /// </summary>
        public EconomyTests() { TestGame.Start(); }

        static PlayerController Player => TestGame.Player;

        static RoomHandler NewRoom(string name) => GameManager.Instance.Dungeon.AddRoom(name, PrototypeDungeonRoom.RoomCategory.SPECIAL);

        static Vector3 Inside(RoomHandler room) => room.area.Center.ToVector3ZUp();

        /// <summary>
        /// The player is moved into the room before OnEntered is called, so the player's position
        /// agrees with the room it is told it entered.
        /// </summary>
        static void Enter(RoomHandler room)
        {
            Player.transform.position = Inside(room);
            room.OnEntered(Player);
        }

        /// <summary>
        /// The position is set before the component is added, so the component is created already
        /// at the room's centre. Every object a test places in one room goes to the same point.
        /// </summary>
        static T Place<T>(string name, RoomHandler room) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = Inside(room);
            return go.AddComponent<T>();
        }

        /// <summary>An NPC as the floor places it: a TalkDoerLite and its "Dungeon FSM" holding npcNumber1.</summary>
        static PlayMakerFSM Npc(string name, RoomHandler room)
        {
            // The FSM gets a single int variable, npcNumber1, which is the name Pay and the tests
            // charge through.
            var fsm = Place<TalkDoerLite>(name, room).gameObject.AddComponent<PlayMakerFSM>();
            fsm.FsmName = "Dungeon FSM";
            fsm.Fsm.Variables.IntVariables = new[] { new FsmInt("npcNumber1") };
            return fsm;
        }

        /// <summary>The player walks into the NPC's room and pays its price; returns what was taken.</summary>
        static int Pay(PlayMakerFSM npc, int price)
        {
            // Entering the NPC's own room first matters: the end of the NPC test shows the same
            // charge is unscaled once the player stands in another room.
            Enter(npc.GetComponent<TalkDoerLite>().GetAbsoluteParentRoom());
            Player.carriedConsumables.Currency = 100;
            // Charge returns the amount taken, and the next assertion checks that exactly that
            // much left the 100 coins, so the returned price and the real deduction must agree.
            int charged = npc.Charge(Player, "npcNumber1", price);
            Assert.Equal(100 - charged, Player.carriedConsumables.Currency);
            return charged;
        }

        [Theory]
        [InlineData(2, 42)]
        [InlineData(1, 36)]
        [InlineData(0, 30)]
        public void ShopPrices_CoinsScaleWithTheLoop(int loop, int expected)
        {
            TestGame.LoadFloor(1);
            TestGame.SetLoop(loop);
            var room = NewRoom("Shop");
            var item = Place<ShopItemController>("ShopItem", room);
            // A coin-priced item of 30: 30 × 1.2 = 36 at loop 1 and 30 × 1.4 = 42 at loop 2, as in
            // the data.
            item.Initialize(Place<PassiveItem>("Item", room), 30);
            Player.carriedConsumables.Currency = 100;
            Assert.True(item.Buy(Player));
            Assert.Equal(100 - expected, Player.carriedConsumables.Currency);

            var keyPriced = Place<ShopItemController>("KeyItem", room);
            // The same 30 priced in keys is not scaled at any loop.
            keyPriced.CurrencyType = ShopItemController.ShopCurrencyType.KEYS;
            keyPriced.Initialize(Place<PassiveItem>("Item", room), 30);
            Assert.Equal(30, keyPriced.ModifiedPrice);

            var custom = Place<CustomShopItemController>("CustomItem", room);
            custom.CurrentPrice = 30;
            // A custom controller priced in coins scales like the shop item, while the CUSTOM
            // currency keeps the plain 30.
            Assert.Equal(expected, custom.ModifiedPrice);
            custom.CurrencyType = CustomShopItemController.ShopCurrencyType.CUSTOM;
            Assert.Equal(30, custom.ModifiedPrice);

            // Rounded up from the exact product: 25 coins times 1.2 is 30, not 31.
            var exact = Place<ShopItemController>("ExactItem", room);
            exact.Initialize(Place<PassiveItem>("Item", room), 25);
            // 25 × 1.4 = 35 at loop 2.
            Assert.Equal(loop == 0 ? 25 : loop == 1 ? 30 : 35, exact.ModifiedPrice);
            // Sets the loop back for the tests that follow, as every test here does at its end.
            TestGame.SetLoop(0);
        }

        [Theory]
        [InlineData(1, 300)]
        [InlineData(0, 250)]
        public void SellCreep_PayoutScalesWithoutTheCap(int loop, int expected)
        {
            TestGame.LoadFloor(1);
            TestGame.SetLoop(loop);
            var room = NewRoom("SellCreep");
            var cell = Place<SellCellController>("SellCell", room);
            var item = Place<PassiveItem>("Item", room);
            // With a purchase price of 500, the data expects 250 at loop 0 and 300 at loop 1,
            // which is 250 × 1.2.
            item.PurchasePrice = 500;
            Player.carriedConsumables.Currency = 0;
            cell.StartCoroutine(cell.HandleSoldItem(item));
            // HandleSoldItem runs as a coroutine on the cell; three simulated frames let it pay
            // and finish.
            TestGame.Frames(3);
            Assert.Equal(expected, Player.carriedConsumables.Currency);
            // This relies on Unity's Object-to-bool conversion, which is false once an object is
            // destroyed, so it checks that the sold item is gone.
            Assert.False(item);
            TestGame.SetLoop(0);
        }

        [Theory]
        [InlineData(1, 30, 24, 24, 48)]
        [InlineData(0, 25, 20, 20, 40)]
        public void SpecialNpcPrices_ScaleInTheirOwnRoom(int loop, int fee, int wager, int offer, int price)
        {
            TestGame.LoadFloor(1);
            TestGame.SetLoop(loop);
            var arcade = NewRoom("WinchesterArcade");
            arcade.IsWinchesterArcadeRoom = true;
            var winchester = Npc("NPC_Winchester(Clone)", arcade);
            var king = Npc("NPC_GunslingKing(Clone)", NewRoom("Gunsling"));
            var vampire = Npc("NPC_Vampire(Clone)", NewRoom("Vampire"));
            // Synergrace goes into the floor's existing room built from the "Shrine_Room"
            // prototype, not into a new room.
            var grace = Npc("NPC_Synergrace(Clone)", GameManager.Instance.Dungeon.data.rooms.Find(r => r.area.PrototypeRoomName == "Shrine_Room"));
            // This NPC shares the Gunsling King's room but has another name; the data shows its 20
            // stays 20 even there at loop 1.
            var other = Npc("NPC_Other(Clone)", king.GetComponent<TalkDoerLite>().GetAbsoluteParentRoom());
            // One frame lets the added components run Start before anything is charged.
            TestGame.Frames(1);

            // Loop-1 row: 25 × 1.2 = 30, 20 × 1.2 = 24 and 40 × 1.2 = 48. At loop 0 every price
            // comes back unchanged.
            Assert.Equal(fee, Pay(winchester, 25));
            Assert.Equal(wager, Pay(king, 20));
            Assert.Equal(20, Pay(other, 20));
            Assert.Equal(offer, Pay(vampire, 20));
            Assert.Equal(price, Pay(grace, 40));

            // Each variable scales only in its own NPC's room.
            Enter(GameManager.Instance.Dungeon.data.Entrance);
            Assert.Equal(20, king.Charge(Player, "npcNumber1", 20));
            Assert.Equal(20, vampire.Charge(Player, "npcNumber1", 20));
            Assert.Equal(40, grace.Charge(Player, "npcNumber1", 40));
            Assert.Equal(25, winchester.Charge(Player, "npcNumber1", 25));
            TestGame.SetLoop(0);
        }

        [Fact]
        public void RatKey_LockedWhileALivingPlayerHoldsItOrItLiesInTheRoom()
        {
            TestGame.LoadFloor(1);
            var entrance = GameManager.Instance.Dungeon.data.Entrance;
            var shopRoom = NewRoom("RatShop");
            ShopItemController RatKeyItem()
            {
                var sic = Place<ShopItemController>("RatKey", shopRoom);
                sic.IsResourcefulRatKey = true;
                sic.Initialize(Place<PassiveItem>("Item", shopRoom), 10);
                return sic;
            }
            var key = Place<SpecialKeyItem>("GnawedKey", entrance);
            key.PickupObjectId = 316;
            // The current health is saved so the finally block can restore it even if an assertion
            // fails.
            float health = Player.healthHaver.GetCurrentHealth();
            try
            {
                Enter(entrance);
                key.Pickup(Player);
                Player.healthHaver.ForceSetCurrentHealth(0f);
                // While the holder is at 0 health, a new rat key item is created unlocked.
                Assert.False(RatKeyItem().Locked);
                Player.healthHaver.ForceSetCurrentHealth(health);
                // Each RatKeyItem call creates a fresh controller. Its Locked value keeps
                // following the key afterwards, as the drops below show.
                var ratKey = RatKeyItem();
                Assert.True(ratKey.Locked);
                Player.carriedConsumables.Currency = 100;
                // A locked item is not bought, even with 100 coins.
                Assert.False(ratKey.Buy(Player));

                // Dropped in the shop's room it still locks the item.
                Enter(shopRoom);
                key.Drop(Player);
                Assert.True(ratKey.Locked);
                key.Pickup(Player);

                Enter(entrance);
                key.Drop(Player);
                Assert.False(ratKey.Locked);
                Assert.True(ratKey.Buy(Player));
            }
            finally
            {
                Player.healthHaver.ForceSetCurrentHealth(health);
                // Owner converts to false when nobody holds the key, so only a held key is dropped
                // before it is destroyed.
                if (key.Owner) key.Drop(Player);
                Object.Destroy(key.gameObject);
                Enter(entrance);
            }
        }
    }
}
