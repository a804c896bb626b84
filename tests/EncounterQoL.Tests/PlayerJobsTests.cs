/*
 * Checks each player and combat job by building bare game objects, calling the game's own methods
 * on them and asserting on the state that results. PlayerJobsScene supplies the fixture. It
 * records every GameObject present when a test instance is built, offers factories for players,
 * hits, items and drops, and on Dispose destroys whatever the test added. Most tests pair a local
 * player, who gets the job's effect, with a non-local player or another hit or item type that must
 * keep the game's normal behaviour. Tests that depend on chance first seed the engine's random
 * generator through NextRandom, so the next roll lands on the wanted side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>Builds a scene for the player jobs and removes everything it added afterwards.</summary>
    public abstract class PlayerJobsScene : Scene
    {
        /// <summary>
        /// Field initializers run before the base constructor, so the snapshot is taken before
        /// Scene's setup or the test body can create anything; Dispose treats only objects outside
        /// this set as the test's own.
        /// </summary>
        private readonly HashSet<GameObject> _before = new HashSet<GameObject>(Object.FindObjectsOfType<GameObject>());

        protected PlayerJobsScene()
            : base(false)
        {
        }

        /// <summary>
        /// Destroys the test's objects before calling base.Dispose, so the scene teardown runs with
        /// the world back to what was recorded.
        /// </summary>
        public override void Dispose()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            {
                if (!_before.Contains(go))
                {
                    // DestroyImmediate removes the object at once instead of at the end of a
                    // frame, so nothing from this test is still present when the next test runs a
                    // frame.
                    Object.DestroyImmediate(go);
                }
            }
            base.Dispose();
        }

        /// <summary>
        /// Writing through BoxedValue lets one helper serve settings of any type, such as the bool
        /// written in the SkipIntro test.
        /// </summary>
        protected void Set(string section, string key, object value)
        {
            Setting(section, key).BoxedValue = value;
        }

        /// <summary>
        /// Each call makes a fresh GameObject at position, which is the origin when omitted, and
        /// returns the added component; Dispose later destroys it as a new object.
        /// </summary>
        protected static T Make<T>(string name, Vector3 position = default(Vector3)) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// This is the only factory that marks a player local; players from Make&lt;Player&gt; stay
        /// non-local and serve as the comparison cases.
        /// </summary>
        protected static Player LocalPlayer()
        {
            Player player = Make<Player>("Player");
            player.SetPlayerID(1L, "Player");
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>
        /// Only the hit type and the base damage are set. For example Hit(EnemyHit, 40f) takes a
        /// 100-health player to 60, while the same amount as a Fall hit on the local player takes
        /// off only 20.
        /// </summary>
        protected static HitData Hit(HitData.HitType type, float damage)
        {
            HitData hit = new HitData();
            hit.m_hitType = type;
            hit.m_damage.m_damage = damage;
            return hit;
        }

        /// <summary>
        /// Returns an item with only its name and type set in the shared data; tests set any other
        /// shared fields, such as equip duration or stack size, themselves.
        /// </summary>
        protected static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, string name)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            return item;
        }

        /// <summary>A dropped item with a small collider, as auto-pickup finds it.</summary>
        protected static ItemDrop Drop(string name, Vector3 position)
        {
            ItemDrop drop = Make<ItemDrop>(name, position);
            drop.m_itemData.m_shared.m_name = name;
            // The collider lets physics queries find the drop; the 0.2-unit box keeps it small
            // around the given position.
            drop.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            return drop;
        }

        /// <summary>Seeds the engine's random numbers so that the next Random.value is below the bound, or not.</summary>
        protected static void NextRandom(float bound, bool below)
        {
            // Seeds are tried as 0, 1, 2 and so on in order, so the same seed is chosen on every
            // run.
            for (int seed = 0; ; seed++)
            {
                UnityEngine.Random.InitState(seed);
                // This reads as (Random.value < bound) == below, because < binds tighter than ==.
                // With bound 0.25 and below true, the first seed whose first value is under 0.25
                // is chosen.
                if (UnityEngine.Random.value < bound == below)
                {
                    // Reading Random.value advanced the generator, so the same seed is set again;
                    // the caller's next read then returns the value just checked.
                    UnityEngine.Random.InitState(seed);
                    return;
                }
            }
        }
    }

    /// <summary>Player and combat jobs: fall damage, parry, food, armour, loot, swimming, sitting, arrows, achievements, intro.</summary>
    [Collection("Plugin")]
    public sealed class PlayerJobsTests : PlayerJobsScene
    {
        /// <summary>
        /// Worked example: the 40-point fall hit is halved to 20, so health goes from 100 to 80.
        /// </summary>
        [Fact]
        public void HalfFallDamage_FallHitOnLocalPlayerDoesHalfDamage()
        {
            Player player = LocalPlayer();
            player.SetMaxHealth(100f);
            player.SetHealth(100f);

            player.Damage(Hit(HitData.HitType.Fall, 40f));

            Assert.Equal(80f, player.GetHealth());
        }

        /// <summary>
        /// Both rows must take the full 40 points and end at 60: an enemy hit on the local player,
        /// and a fall hit on a player that is not local.
        /// </summary>
        [Theory]
        [InlineData(HitData.HitType.EnemyHit, true)]
        [InlineData(HitData.HitType.Fall, false)]
        public void HalfFallDamage_OtherHitsAndOtherCharactersTakeFullDamage(HitData.HitType type, bool local)
        {
            Player player = LocalPlayer();
            // LocalPlayer is still called in the non-local row, so a local player exists and
            // "Other" is distinct from it.
            Player target = local ? player : Make<Player>("Other");
            target.SetMaxHealth(100f);
            target.SetHealth(100f);

            target.Damage(Hit(type, 40f));

            Assert.Equal(60f, target.GetHealth());
        }

        /// <summary>
        /// Builds a player who is about to perfect-parry: Blocking skill at the given level and a
        /// shield equipped. Stamina starts at 0, so whatever stamina is present after the hit is
        /// what the parry gave back.
        /// </summary>
        private static Player Parrying(Player player, float blockingSkill)
        {
            player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Blocking });
            player.m_skills.GetSkill(Skills.SkillType.Blocking).m_level = blockingSkill;
            // With a maximum of 150, the expected results read as shares: 15 at skill 10 is a
            // tenth, 45 at skill 55 is 30 percent, and 90 at skill 100 is 60 percent.
            player.m_maxStamina = 150f;
            player.m_stamina = 0f;
            ItemDrop.ItemData shield = Item(ItemDrop.ItemData.ItemType.Shield, "shield");
            shield.m_shared.m_perfectBlockStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
            player.GetInventory().AddItem(shield);
            player.EquipItem(shield);
            // Raising the shield starts the block timer: a hit now is a perfect parry.
            player.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false, false, false);
            return player;
        }

        [Fact]
        public void PerfectParryStamina_PerfectParryRestoresShareOfMaxStamina()
        {
            Player player = Parrying(LocalPlayer(), 55f);

            player.Damage(Hit(HitData.HitType.EnemyHit, 30f));

            // 45 of the 150 maximum at Blocking 55; the 3 is the number of decimal places
            // compared.
            Assert.Equal(45f, player.m_stamina, 3);
        }

        /// <summary>
        /// Skill 9.9 gives nothing and skill 10 gives 15, so the first tier starts exactly at 10. A
        /// non-local player at skill 100 gets nothing, where the local player gets 90.
        /// </summary>
        [Theory]
        [InlineData(9.9f, true, 0f)]
        [InlineData(10f, true, 15f)]
        [InlineData(100f, true, 90f)]
        [InlineData(100f, false, 0f)]
        public void PerfectParryStamina_TiersStartAtSkillTenAndOnlyForTheLocalPlayer(float skill, bool local, float restored)
        {
            Player player = Parrying(local ? LocalPlayer() : Make<Player>("Other"), skill);

            player.Damage(Hit(HitData.HitType.EnemyHit, 30f));

            Assert.Equal(restored, player.m_stamina, 3);
        }

        [Fact]
        public void PreserveFoodOnDeath_FoodsSurviveDeath()
        {
            Player player = LocalPlayer();
            player.m_foods.Add(new Player.Food { m_name = "bread", m_time = 600f, m_health = 20f });

            player.Damage(Hit(HitData.HitType.EnemyHit, 1000f));

            Assert.True(player.IsDead());
            // The player is dead after the 1000-point hit, yet the one bread entry added
            // beforehand must still be the only food entry.
            Assert.Single(player.m_foods);
        }

        [Fact]
        public void InstantArmor_HelmetEquipsAndUnequipsAtOnceAndKeepsItsDuration()
        {
            Player player = LocalPlayer();
            ItemDrop.ItemData helmet = Item(ItemDrop.ItemData.ItemType.Helmet, "helmet");
            helmet.m_shared.m_equipDuration = 1f;
            player.GetInventory().AddItem(helmet);

            player.UseItem(null, helmet, true);
            Assert.Same(helmet, player.m_helmetItem);
            // The second UseItem takes the equipped helmet off again. The checks then require
            // nothing left in the equip queue and the shared duration still at 1, so the instant
            // equip must not come from changing the item's data.
            player.UseItem(null, helmet, true);

            Assert.Null(player.m_helmetItem);
            Assert.Empty(player.m_equipQueue);
            Assert.Equal(1f, helmet.m_shared.m_equipDuration);
        }

        [Theory]
        [InlineData(ItemDrop.ItemData.ItemType.OneHandedWeapon, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Chest, false)]
        public void InstantArmor_WeaponsAndOtherPlayersKeepTheEquipTime(ItemDrop.ItemData.ItemType type, bool local)
        {
            // A local player exists in both rows; in the weapon row it is the player used.
            LocalPlayer();
            Player player = local ? Player.m_localPlayer : Make<Player>("Other");
            ItemDrop.ItemData item = Item(type, "gear");
            player.GetInventory().AddItem(item);

            player.UseItem(null, item, true);

            // Not yet equipped and exactly one queued entry shows that the normal timed equip path
            // was taken.
            Assert.False(player.IsItemEquiped(item));
            Assert.Single(player.m_equipQueue);
        }

        [Fact]
        public void InstantMonsterLoot_RagdollDropsLootAtOnce()
        {
            Make<ZNet>("ZNet");
            ZNetScene scene = Make<ZNetScene>("ZNetScene");
            GameObject coins = Make<ItemDrop>("Coins").gameObject;
            // The coins prefab is stored in m_namedPrefabs under the hash GetPrefabHash gives it,
            // so the drop table's prefab can be looked up when the monster dies.
            scene.m_namedPrefabs[scene.GetPrefabHash(coins)] = coins;
            // The monster's m_ragdoll points at this object; the kill spawns a copy of it, which
            // is why the test looks for the "(Clone)" name.
            GameObject ragdoll = new GameObject("Greyling_ragdoll");
            ragdoll.AddComponent<ZNetView>();
            ragdoll.AddComponent<Ragdoll>();
            GameObject monster = new GameObject("Greyling");
            monster.AddComponent<ZNetView>();
            Character character = monster.AddComponent<Character>();
            character.m_ragdoll = ragdoll;
            monster.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = coins });

            character.Damage(Hit(HitData.HitType.PlayerHit, 1000f));

            Ragdoll corpse = Object.FindObjectsOfType<Ragdoll>().Single(r => r.name == "Greyling_ragdoll(Clone)");
            // GetInt returns the -1 default only when no drop count was written, so the expected 0
            // means a count of zero was stored. With nothing left for the corpse to spawn later,
            // the coins must already exist as an ItemDrop.
            Assert.Equal(0, corpse.m_nview.GetZDO().GetInt(ZDOVars.s_drops, -1));
            Assert.Single(ItemDrop.s_instances, d => d.name == "Coins(Clone)");
        }

        [Fact]
        public void WaterEquipment_LocalPlayerKeepsAndEquipsWeaponsWhileSwimming()
        {
            Player player = LocalPlayer();
            ItemDrop.ItemData sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, "sword");
            ItemDrop.ItemData axe = Item(ItemDrop.ItemData.ItemType.Tool, "axe");
            player.GetInventory().AddItem(sword);
            player.GetInventory().AddItem(axe);
            player.EquipItem(sword);
            // Swimming and not on the ground is the state under test; the single frame lets the
            // per-frame update react to it.
            player.m_swimming = true;
            player.m_onGround = false;

            EngineHost.RunFrames(1);
            Assert.Same(sword, player.m_rightItem);
            // EquipItem returns true only when equipping succeeds; the axe replacing the sword in
            // the right hand shows that weapons can still be swapped while swimming.
            Assert.True(player.EquipItem(axe));

            Assert.Same(axe, player.m_rightItem);
        }

        [Fact]
        public void WaterEquipment_OtherCharactersPutWeaponsAwayWhileSwimming()
        {
            LocalPlayer();
            Player other = Make<Player>("Other");
            ItemDrop.ItemData sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, "sword");
            other.GetInventory().AddItem(sword);
            other.EquipItem(sword);
            other.m_swimming = true;
            other.m_onGround = false;

            EngineHost.RunFrames(1);

            // A non-local swimmer keeps the normal handling: the sword moves to the hidden slot
            // and equipping it again is refused.
            Assert.Null(other.m_rightItem);
            Assert.Same(sword, other.m_hiddenRightItem);
            Assert.False(other.EquipItem(sword));
        }

        /// <summary>
        /// Leaves the player at 10 health and marked both attached and sitting, so the frames that
        /// follow count as time spent seated.
        /// </summary>
        private static void SitDown(Player player)
        {
            // A frame on foot first, as a player walks up to a chair.
            EngineHost.RunFrames(1);
            player.SetHealth(10f);
            player.m_attached = true;
            player.m_sitting = true;
        }

        [Fact]
        public void SittingHealthRegen_SittingPlayerHealsOncePerSecond()
        {
            Player player = LocalPlayer();
            SitDown(player);

            // After 45 frames no part of a point has been paid; 10 frames later about one whole
            // point has, so the regen arrives as one step rather than a trickle.
            EngineHost.RunFrames(45);
            Assert.Equal(10f, player.GetHealth());
            EngineHost.RunFrames(10);

            Assert.InRange(player.GetHealth(), 10.99f, 11.05f);
        }

        /// <summary>
        /// Each row adds one status effect by name and expects a smaller step after 55 frames: 0.7
        /// for Cold, and 0.4 for Wet or Freezing, against the full point with neither.
        /// </summary>
        [Theory]
        [InlineData("Cold", 0.7f)]
        [InlineData("Wet", 0.4f)]
        [InlineData("Freezing", 0.4f)]
        public void SittingHealthRegen_ColdAndWetSlowTheRegen(string effect, float perSecond)
        {
            Player player = LocalPlayer();
            SitDown(player);
            StatusEffect status = ScriptableObject.CreateInstance<StatusEffect>();
            status.name = effect;
            player.GetSEMan().AddStatusEffect(status);

            EngineHost.RunFrames(55);

            // The range runs from 1 percent below to 5 percent above the expected step, which
            // allows for frame timing.
            Assert.InRange(player.GetHealth() - 10f, perSecond * 0.99f, perSecond * 1.05f);
        }

        /// <summary>
        /// The player sits for 40 frames, stands for one, then sits for 40 more. That is 80 seated
        /// frames in all, well past the 55 that pay a point, yet health stays at 10 because
        /// standing discarded the first 40.
        /// </summary>
        [Fact]
        public void SittingHealthRegen_StandingUpDropsTheUnpaidPart()
        {
            Player player = LocalPlayer();
            SitDown(player);
            EngineHost.RunFrames(40);
            player.m_sitting = false;
            EngineHost.RunFrames(1);
            player.m_sitting = true;

            EngineHost.RunFrames(40);

            Assert.Equal(10f, player.GetHealth());
        }

        /// <summary>
        /// Equips a bow and a stack of 10 arrows, then removes one arrow as the shot would. It
        /// spawns a projectile one unit above the player heading forward, so the inventory holds 9
        /// arrows before any recovery.
        /// </summary>
        private static Projectile Shoot(Player player)
        {
            ItemDrop.ItemData bow = Item(ItemDrop.ItemData.ItemType.Bow, "bow");
            ItemDrop.ItemData arrows = Item(ItemDrop.ItemData.ItemType.Ammo, "arrow");
            arrows.m_shared.m_maxStackSize = 100;
            arrows.m_stack = 10;
            arrows.m_dropPrefab = Make<ItemDrop>("ArrowWood").gameObject;
            player.GetInventory().AddItem(bow);
            player.GetInventory().AddItem(arrows);
            player.EquipItem(bow);
            player.EquipItem(arrows);
            // The bow's attack spends one arrow and launches its projectile.
            player.GetInventory().RemoveItem(arrows, 1);
            Projectile projectile = Make<Projectile>("arrow_projectile", player.transform.position + Vector3.up);
            projectile.Setup(player, Vector3.forward * 50f, 0f, new HitData(), bow, arrows);
            return projectile;
        }

        [Fact]
        public void ArrowRecovery_ArrowThatHitsComesBackWithTheRolledChance()
        {
            Player player = LocalPlayer();
            Projectile projectile = Shoot(player);
            // The target sits at height 1 and 10 units ahead, on the projectile's path from a
            // player at the origin.
            BoxCollider target = Make<BoxCollider>("Target", new Vector3(0f, 1f, 10f));

            NextRandom(0.25f, true);
            projectile.OnHit(target, target.transform.position, false, Vector3.zero);

            // The roll below 0.25 recovers the spent arrow, bringing the stack from 9 back to 10.
            Assert.Equal(10, player.GetInventory().CountItems("arrow"));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ArrowRecovery_WaterHitsAndSecondHitsRecoverNothing(bool water, bool hitTwice)
        {
            Player player = LocalPlayer();
            Projectile projectile = Shoot(player);
            BoxCollider target = Make<BoxCollider>("Target", new Vector3(0f, 1f, 10f));
            if (hitTwice)
            {
                // The first hit rolls above 0.25 and recovers nothing. The favourable roll on the
                // second hit must then also recover nothing, so each projectile gets a single
                // recovery chance.
                NextRandom(0.25f, false);
                projectile.OnHit(target, target.transform.position, false, Vector3.zero);
            }

            NextRandom(0.25f, true);
            // The third OnHit argument is the water flag; in the water row even a favourable roll
            // returns nothing.
            projectile.OnHit(target, target.transform.position, water, Vector3.zero);

            // Both rows end with the 9 arrows left after the shot.
            Assert.Equal(9, player.GetInventory().CountItems("arrow"));
        }

        [Fact]
        public void AchievementFreedom_CheatedFlagIsClearedAndCheatChecksAreBypassed()
        {
            Player player = LocalPlayer();
            ItemDrop.ItemData added = Item(ItemDrop.ItemData.ItemType.Material, "wood");
            ItemDrop.ItemData saved = Item(ItemDrop.ItemData.ItemType.Material, "stone");
            ItemDrop.ItemData dropped = Item(ItemDrop.ItemData.ItemType.Material, "flint");
            // Each cheated item goes through a different path: added to the inventory, saved to a
            // package, or dropped into the world. All three must come out unflagged.
            added.m_cheated = saved.m_cheated = dropped.m_cheated = true;
            dropped.m_dropPrefab = Make<ItemDrop>("Flint").gameObject;

            player.GetInventory().AddItem(added);
            saved.Save(new ZPackage());
            ItemDrop drop = ItemDrop.DropItem(dropped, 1, Vector3.zero, Quaternion.identity);

            Assert.False(added.m_cheated);
            Assert.False(saved.m_cheated);
            Assert.False(drop.m_itemData.m_cheated);
            // The job also sets the profile's static bypass flag.
            Assert.True(PlayerProfile.s_bypassCheatChecks);
        }

        /// <summary>The game's own "first start of the menu since launch" flag.</summary>
        private static readonly System.Reflection.FieldInfo FirstStartup =
            typeof(FejdStartup).GetField("s_firstStartup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SkipIntro_LogosMenuAnimationAndIntroAreSkippedWhenOn(bool on)
        {
            Set("Interface & General QoL", "Skip Intro", on);
            GameObject loaderObject = new GameObject("Loader");
            // The loader object stays inactive until its logos are assigned and the menu and game
            // objects exist; activating it below runs its start-up code once, with everything in
            // place.
            loaderObject.SetActive(false);
            SceneLoader loader = loaderObject.AddComponent<SceneLoader>();
            loader.gameLogo = new GameObject("GameLogo");
            loader.coffeeStainLogo = new GameObject("CoffeeStainLogo");
            loader.ironGateLogo = new GameObject("IronGateLogo");
            FejdStartup menu = Make<FejdStartup>("Menu");
            menu.m_menuAnimator = menu.gameObject.AddComponent<Animator>();
            Game game = Make<Game>("Game");
            game.m_queuedIntro = true;
            // The static flag is saved so the finally block can restore it even if the frame
            // throws, leaving the first-start-up state unchanged for other tests.
            object firstStartup = FirstStartup.GetValue(null);
            FirstStartup.SetValue(null, true);

            try
            {
                loaderObject.SetActive(true);
                EngineHost.RunFrames(1);
            }
            finally
            {
                FirstStartup.SetValue(null, firstStartup);
            }

            // With the job on, the logo is hidden, the loader is marked loaded, the animator's
            // FirstStartup flag stays false and the queued intro is dropped; with it off, each is
            // the reverse.
            Assert.Equal(!on, loader.gameLogo.activeSelf);
            Assert.Equal(on, loader.m_loaded);
            Assert.Equal(!on, menu.m_menuAnimator.GetBool("FirstStartup"));
            Assert.Equal(!on, game.m_queuedIntro);
        }
    }
}
