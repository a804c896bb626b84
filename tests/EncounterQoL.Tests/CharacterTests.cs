using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>Character jobs: skills screen, hauling, dual wield, character selection stats and eye colour.</summary>
    [Collection("Plugin")]
    public sealed class CharacterTests : IDisposable
    {
        /// <summary>
        /// Lower-case skill names whose "skill_" translations the constructor adds and Dispose
        /// removes. The constructor upper-cases only the first letter, so "run" shows as "Run".
        /// </summary>
        private static readonly string[] VanillaSkills = { "swords", "axes", "run" };
        /// <summary>
        /// Everything a test builds, destroyed in Dispose. Objects the code under test creates
        /// itself, such as the preview player, are added here by hand.
        /// </summary>
        private readonly List<Object> _made = new List<Object>();
        /// <summary>
        /// Captured at construction so Dispose can restore these two statics whatever instance a
        /// test leaves in them.
        /// </summary>
        private readonly ZDOMan _zdoMan = ZDOMan.instance;
        private readonly ZRoutedRpc _routedRpc = ZRoutedRpc.instance;
        /// <summary>
        /// Set only by the skills-screen tests. Dispose uses it to click SortLevel.
        /// </summary>
        private SkillsDialog _dialog;

        public CharacterTests()
        {
            foreach (string skill in VanillaSkills)
            {
                // Without these entries the rows and EncounterQoLSkill would see untranslated
                // tokens. For example, "swords" becomes "S" + "words" = "Swords".
                Localization.instance.m_translations["skill_" + skill] = char.ToUpper(skill[0]) + skill.Substring(1);
            }
        }

        public void Dispose()
        {
            if (_dialog != null)
            {
                // Leaves the screen in level order, the order the first skills test expects
                // straight after Setup. This runs before the destroy loop, while the buttons still
                // exist.
                Click(_dialog, "SortLevel");
            }
            // Clears input left by a test, such as the scroll of 5 that the zoom test sets.
            Input.ResetInputAxes();
            Input.mouseScrollDelta = Vector2.zero;
            foreach (Object made in _made)
            {
                // Unity's overloaded == reports destroyed objects as null, so anything already
                // gone, such as a child destroyed with its parent, is skipped.
                if (made != null)
                {
                    Object.DestroyImmediate(made);
                }
            }
            foreach (string skill in VanillaSkills)
            {
                Localization.instance.m_translations.Remove("skill_" + skill);
            }
            // Every test makes its player the local one. Clearing it keeps a destroyed player from
            // reaching the next test.
            Player.m_localPlayer = null;
            ZDOMan.instance = _zdoMan;
            ZRoutedRpc.instance = _routedRpc;
        }

        /// <summary>
        /// Every GameObject made here is registered for Dispose. The listed components are added at
        /// creation, for example a RectTransform for UI roots.
        /// </summary>
        private GameObject Make(string name, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            _made.Add(go);
            return go;
        }

        private T Make<T>(string name) where T : Component
        {
            return Make(name).AddComponent<T>();
        }

        /// <summary>
        /// Makes a Player and registers it as Player.m_localPlayer. Belt unlocking and weapon
        /// pairing act only for this player, as the theories with another player show.
        /// </summary>
        private Player LocalPlayer()
        {
            Player player = Make<Player>("Player");
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>
        /// Picks the first Button, inactive ones included, whose GameObject has the given name and
        /// clicks it with null event data. First throws InvalidOperationException if no button has
        /// that name. The stub Button still refuses a click when the button is inactive or not
        /// interactable.
        /// </summary>
        private static void Click(Component root, string name)
        {
            root.GetComponentsInChildren<Button>(true).First(b => b.gameObject.name == name).OnPointerClick(null);
        }

        /// <summary>
        /// A one-handed weapon whose lone attack uses "swing" and costs 10 stamina, so a single
        /// sword leaves 50 - 10 = 40. The two chain levels let a paired follow-up attack run at
        /// chain level 1.
        /// </summary>
        private static ItemDrop.ItemData Weapon(string name, Skills.SkillType skill)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack.m_attackAnimation = "swing";
            item.m_shared.m_attack.m_attackStamina = 10f;
            item.m_shared.m_attack.m_attackChainLevels = 2;
            return item;
        }

        /// <summary>
        /// Reads, in display order, the text of the child named part ("name" or "level") in every
        /// row under m_listRoot. A row without that child makes Find return null, and the read then
        /// throws.
        /// </summary>
        private static string[] Rows(SkillsDialog dialog, string part)
        {
            return Enumerable.Range(0, dialog.m_listRoot.childCount)
                .Select(i => dialog.m_listRoot.GetChild(i).Find(part).GetComponent<TMP_Text>().text).ToArray();
        }

        /// <summary>The type of a registered skill, found by the name the skills screen shows for it.</summary>
        private static Skills.SkillType EncounterQoLSkill(string name, Player player)
        {
            // Localizes "$skill_" plus each known skill type's lower-cased name and compares the
            // result with the shown name. For example, Swords gives "$skill_swords", which the
            // constructor's entry turns into "Swords". First throws when nothing matches.
            return player.m_skills.m_skills.Select(d => d.m_skill)
                .First(t => Localization.instance.Localize("$skill_" + t.ToString().ToLower()) == name);
        }

        /// <summary>
        /// Swords at 20 and Run at 5 lead by level, and the zero-level rows follow in name order.
        /// The name sort then orders all eight alphabetically. The five EncounterQoL skills are
        /// listed although the test adds only three vanilla ones.
        /// </summary>
        [Fact]
        public void SkillsScreen_ListsEverySkillSortedByLevelOrName()
        {
            Player player = LocalPlayer();
            foreach (Skills.SkillType type in new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Run })
            {
                player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
            }
            player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 20f;
            player.m_skills.GetSkill(Skills.SkillType.Run).m_level = 5f;
            _dialog = Make("SkillsDialog", typeof(RectTransform)).AddComponent<SkillsDialog>();

            _dialog.Setup(player);
            string[] byLevel = Rows(_dialog, "name");
            string[] levels = Rows(_dialog, "level");
            Click(_dialog, "SortName");
            string[] byName = Rows(_dialog, "name");
            // The Hauling row is located after SortName, so its index matches the rows as they now
            // stand.
            Transform hauling = _dialog.m_listRoot.GetChild(Array.IndexOf(byName, "Hauling"));

            Assert.Equal(new[] { "Swords", "Run", "Axes", "Dual Axes", "Dual Clubs", "Dual Knives", "Dual Swords", "Hauling" }, byLevel);
            Assert.Equal(new[] { "20", "5", "0", "0", "0", "0", "0", "0" }, levels);
            Assert.Equal(new[] { "Axes", "Dual Axes", "Dual Clubs", "Dual Knives", "Dual Swords", "Hauling", "Run", "Swords" }, byName);
            // While locked, Hauling's description carries the unlock hint and its row is dimmed to
            // alpha 0.45 through a CanvasGroup.
            Assert.Equal("Locked - Equip Megingjord once to permanently unlock Hauling.",
                player.m_skills.GetSkillDef(EncounterQoLSkill("Hauling", player)).m_description);
            Assert.Equal(0.45f, hauling.GetComponent<CanvasGroup>().alpha);
        }

        /// <summary>
        /// The EncounterQoL_HaulingUnlocked unique key alone unlocks Hauling. Showing the rows must
        /// leave m_skillData empty, so merely listing a skill never adds it there.
        /// </summary>
        [Fact]
        public void SkillsScreen_UnlockedHaulingIsNotDimmedAndShownRowsAreNotLearned()
        {
            Player player = LocalPlayer();
            player.AddUniqueKey("EncounterQoL_HaulingUnlocked");
            _dialog = Make("SkillsDialog", typeof(RectTransform)).AddComponent<SkillsDialog>();

            _dialog.Setup(player);

            Transform hauling = _dialog.m_listRoot.GetChild(Array.IndexOf(Rows(_dialog, "name"), "Hauling"));
            Assert.Null(hauling.GetComponent<CanvasGroup>());
            Assert.StartsWith("Increases maximum carry weight by 25 per level.",
                player.m_skills.GetSkillDef(EncounterQoLSkill("Hauling", player)).m_description);
            Assert.Empty(player.m_skills.m_skillData);
        }

        /// <summary>
        /// The belt's own 420 weight is the load, which counts as near the locked 450 limit. Six
        /// 5-unit steps, one per frame, train Hauling to level 1, and each level adds 25: 450 + 25
        /// = 475.
        /// </summary>
        [Fact]
        public void Hauling_BeltUnlocksSkillAndWalkingNearTheLimitTrainsIt()
        {
            MessageHud hud = Make<MessageHud>("Hud");
            Player player = LocalPlayer();
            Skills.SkillType hauling = EncounterQoLSkill("Hauling", player);
            float lockedMax = player.GetMaxCarryWeight();
            ItemDrop.ItemData belt = new ItemDrop.ItemData();
            belt.m_shared.m_name = "Megingjord";
            belt.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            belt.m_shared.m_weight = 420f;
            // The item counts as the belt by its drop prefab's name, BeltStrength. The theory
            // below shows that BeltOther does not unlock Hauling.
            belt.m_dropPrefab = Make("BeltStrength");
            player.GetInventory().AddItem(belt);

            player.EquipItem(belt);
            // The first frame runs before any movement, so each of the following six frames sees
            // exactly one step.
            EngineHost.RunFrames(1);
            for (int step = 0; step < 6; step++)
            {
                player.transform.position += new Vector3(5f, 0f, 0f);
                EngineHost.RunFrames(1);
            }

            Assert.Equal(450f, lockedMax);
            Assert.Contains("Hauling unlocked", hud.m_messages);
            Assert.Equal(1f, player.GetSkillLevel(hauling));
            Assert.Equal(475f, player.GetMaxCarryWeight());
        }

        /// <summary>A character that unlocked Hauling earlier, carrying a load of the given weight.</summary>
        private Player LoadedHauler(float load)
        {
            Player player = LocalPlayer();
            player.AddUniqueKey("EncounterQoL_HaulingUnlocked");
            ItemDrop.ItemData stone = new ItemDrop.ItemData();
            stone.m_shared.m_name = "Stone";
            stone.m_shared.m_weight = load;
            player.GetInventory().AddItem(stone);
            return player;
        }

        /// <summary>
        /// Each case misses one condition, and Hauling stays at 0 in all three. A load of 380 is
        /// too far below the 450 limit, 460 is over it, and 420 is near it but is moved in 15-unit
        /// jumps.
        /// </summary>
        [Theory]
        [InlineData(380f, 5f)]
        [InlineData(460f, 5f)]
        [InlineData(420f, 15f)]
        public void Hauling_NoTrainingAwayFromTheLimitOrOverLongJumps(float load, float step)
        {
            Player player = LoadedHauler(load);

            EngineHost.RunFrames(1);
            for (int i = 0; i < 6; i++)
            {
                player.transform.position += new Vector3(step, 0f, 0f);
                EngineHost.RunFrames(1);
            }

            Assert.Equal(0f, player.GetSkillLevel(EncounterQoLSkill("Hauling", player)));
        }

        /// <summary>
        /// Neither another prefab name on the local player nor the real belt on another player
        /// unlocks Hauling. The preset level 2 then leaves the limit at 450, where an unlocked
        /// skill would give 450 + 2 × 25 = 500.
        /// </summary>
        [Theory]
        [InlineData("BeltOther", true)]
        [InlineData("BeltStrength", false)]
        public void Hauling_OnlyTheLocalPlayerEquippingTheBeltUnlocks(string prefab, bool local)
        {
            Player player = LocalPlayer();
            Player wearer = local ? player : Make<Player>("Other");
            wearer.m_skills.GetSkill(EncounterQoLSkill("Hauling", wearer)).m_level = 2f;
            ItemDrop.ItemData belt = new ItemDrop.ItemData();
            belt.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            belt.m_dropPrefab = Make(prefab);
            wearer.GetInventory().AddItem(belt);

            wearer.EquipItem(belt);

            Assert.Same(belt, wearer.m_utilityItem);
            Assert.False(wearer.HaveUniqueKey("EncounterQoL_HaulingUnlocked"));
            Assert.Equal(450f, wearer.GetMaxCarryWeight());
        }

        /// <summary>
        /// Two swords equipped by the local player pair up, giving the DualAxes animation state.
        /// The opening attack swings the first sword with "dualaxes", and the next one swings the
        /// second sword at chain level 1. Each attack costs 11 rather than 10 stamina (50 - 22 = 28
        /// left) and trains Dual Swords instead of Swords.
        /// </summary>
        [Fact]
        public void DualWield_SecondSwordGoesLeftAttacksChainAsPairAndTrainDualSkill()
        {
            Player player = LocalPlayer();
            player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords });
            Skills.SkillType dualSwords = EncounterQoLSkill("Dual Swords", player);
            ItemDrop.ItemData first = Weapon("sword 1", Skills.SkillType.Swords);
            ItemDrop.ItemData second = Weapon("sword 2", Skills.SkillType.Swords);
            player.GetInventory().AddItem(first);
            player.GetInventory().AddItem(second);
            player.EquipItem(first);

            player.EquipItem(second);
            ItemDrop.ItemData.AnimationState state = player.m_animationState;
            player.StartAttack(null, false);
            Attack opening = player.m_previousAttack;
            player.StartAttack(null, false);
            Attack follow = player.m_previousAttack;
            // Unequipping the first of the pair leaves the second in the right hand and the left
            // hand empty.
            player.UnequipItem(first);

            Assert.Equal(ItemDrop.ItemData.AnimationState.DualAxes, state);
            Assert.Equal("dualaxes", opening.m_attackAnimation);
            Assert.Same(first, opening.m_weapon);
            Assert.Same(second, follow.m_weapon);
            Assert.Equal(1, follow.m_currentAttackCainLevel);
            Assert.Equal(50f - 11f - 11f, player.m_stamina, 3);
            Assert.Equal(2f, player.GetSkills().GetSkillLevel(dualSwords));
            Assert.Equal(0f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            Assert.Same(second, player.m_rightItem);
            Assert.Null(player.m_leftItem);
        }

        /// <summary>
        /// Pairing needs the same skill and the local player. An axe after a sword, or a second
        /// sword equipped by another player, just replaces the right-hand weapon.
        /// </summary>
        [Theory]
        [InlineData(Skills.SkillType.Axes, true)]
        [InlineData(Skills.SkillType.Swords, false)]
        public void DualWield_OtherKindOrOtherPlayerReplacesTheRightHand(Skills.SkillType secondKind, bool local)
        {
            Player player = LocalPlayer();
            Player wielder = local ? player : Make<Player>("Other");
            ItemDrop.ItemData first = Weapon("sword", Skills.SkillType.Swords);
            ItemDrop.ItemData second = Weapon("second", secondKind);
            wielder.GetInventory().AddItem(first);
            wielder.GetInventory().AddItem(second);
            wielder.EquipItem(first);

            wielder.EquipItem(second);

            Assert.Same(second, wielder.m_rightItem);
            Assert.Null(wielder.m_leftItem);
        }

        /// <summary>
        /// Control case: one sword keeps "swing" and its 10 stamina cost (50 - 10 = 40) and trains
        /// Swords, not Dual Swords.
        /// </summary>
        [Fact]
        public void DualWield_SingleSwordAttackKeepsItsAnimationCostAndSkill()
        {
            Player player = LocalPlayer();
            player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords });
            ItemDrop.ItemData sword = Weapon("sword", Skills.SkillType.Swords);
            player.GetInventory().AddItem(sword);
            player.EquipItem(sword);

            player.StartAttack(null, false);

            Assert.Equal("swing", player.m_previousAttack.m_attackAnimation);
            Assert.Equal(40f, player.m_stamina, 3);
            Assert.Equal(1f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(0f, player.GetSkills().GetSkillLevel(EncounterQoLSkill("Dual Swords", player)));
        }

        /// <summary>
        /// A start menu with a character selection screen and a name label, holding the given
        /// profiles. With none given, no profile exists to show.
        /// </summary>
        private FejdStartup StartScreen(params PlayerProfile[] profiles)
        {
            FejdStartup startup = Make("Menu", typeof(RectTransform)).AddComponent<FejdStartup>();
            startup.m_characterSelectScreen = new GameObject("CharacterSelection", typeof(RectTransform));
            startup.m_characterSelectScreen.transform.SetParent(startup.transform, false);
            startup.m_csName = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            startup.m_csName.transform.SetParent(startup.m_characterSelectScreen.transform, false);
            startup.m_csName.font = new TMP_FontAsset();
            startup.m_profiles.AddRange(profiles);
            return startup;
        }

        /// <summary>
        /// After one frame, the profile's stats sit one per line in EncounterQoL_CharacterStats,
        /// with a blank line before Jumps. The label is anchored at the top right (anchorMin 1,1).
        /// </summary>
        [Fact]
        public void CharacterSelectionStats_SelectedProfileStatsShowTopRight()
        {
            PlayerProfile profile = new PlayerProfile();
            profile.IncrementStat(PlayerStatType.EnemyKills, 3f);
            profile.IncrementStat(PlayerStatType.Jumps, 5f);
            FejdStartup startup = StartScreen(profile);

            EngineHost.RunFrames(1);

            TMP_Text stats = startup.m_characterSelectScreen.transform.Find("EncounterQoL_CharacterStats").GetComponent<TMP_Text>();
            Assert.True(stats.gameObject.activeSelf);
            Assert.Equal(string.Join(Environment.NewLine, "Kills: 3", "Deaths: 0", "Crafts: 0", "Builds: 0", "", "Jumps: 5"), stats.text);
            Assert.Equal(new Vector2(1f, 1f), stats.rectTransform.anchorMin);
        }

        /// <summary>
        /// The stats object exists even without a profile, so Find succeeds, but the object is left
        /// inactive.
        /// </summary>
        [Fact]
        public void CharacterSelectionStats_HiddenWithoutAProfile()
        {
            FejdStartup startup = StartScreen();

            EngineHost.RunFrames(1);

            Assert.False(startup.m_characterSelectScreen.transform.Find("EncounterQoL_CharacterStats").gameObject.activeSelf);
        }

        /// <summary>A player prefab (kept inactive, as an asset) whose body has a 1024² texture with blue eyes and a right-eye quad.</summary>
        private GameObject PlayerPrefab()
        {
            // The inactive parent keeps the prefab asleep while it serves as an asset. Instantiate
            // gives an unparented copy that is active.
            GameObject assets = Make("Assets");
            assets.SetActive(false);
            GameObject prefab = new GameObject("PlayerPrefab");
            prefab.transform.SetParent(assets.transform, false);
            prefab.AddComponent<ZNetView>();
            VisEquipment vis = prefab.AddComponent<VisEquipment>();
            prefab.AddComponent<Player>();
            Texture2D texture = new Texture2D(1024, 1024, TextureFormat.RGBA32, false);
            // Skin colour everywhere except a 45 × 25 blue block, x 468 to 512 and y 923 to 947,
            // which contains the pixel EyePixel reads.
            Color32[] pixels = Enumerable.Repeat(new Color32(200, 150, 120, 255), 1024 * 1024).ToArray();
            for (int y = 923; y <= 947; y++)
            {
                for (int x = 468; x <= 512; x++)
                {
                    pixels[y * 1024 + x] = new Color32(100, 140, 200, 255);
                }
            }
            texture.SetPixels32(pixels);
            Mesh mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(0.1f, 1.6f, 0f), new Vector3(0.2f, 1.6f, 0f), new Vector3(0.1f, 1.7f, 0f), new Vector3(0.2f, 1.7f, 0f) };
            mesh.uv = new[] { new Vector2(0.46f, 0.08f), new Vector2(0.49f, 0.08f), new Vector2(0.46f, 0.09f), new Vector2(0.49f, 0.09f) };
            // One default BoneWeight per vertex, matching the quad's four vertices.
            mesh.boneWeights = new BoneWeight[4];
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3 }, 0);
            SkinnedMeshRenderer body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(prefab.transform, false);
            body.sharedMesh = mesh;
            body.sharedMaterial = new Material(Shader.Find("Standard"));
            body.sharedMaterial.SetTexture("_MainTex", texture);
            vis.m_bodyModel = body;
            return prefab;
        }

        private static Color EyePixel(Renderer renderer)
        {
            // Pixel (490, 935) lies inside the blue block, so it changes only when the eye area of
            // the renderer's current main texture is repainted. The cast throws if that texture is
            // not a Texture2D.
            return ((Texture2D)renderer.sharedMaterial.GetTexture("_MainTex")).GetPixel(490, 935);
        }

        /// <summary>The character creation screen after its first frame: the preview player and the customization panel.</summary>
        private Player CreationScreen(out Transform panel)
        {
            FejdStartup startup = StartScreen(new PlayerProfile());
            startup.m_playerPrefab = PlayerPrefab();
            startup.m_characterPreviewPoint = startup.transform;
            GameObject customization = new GameObject("Customization", typeof(RectTransform));
            customization.transform.SetParent(startup.m_characterSelectScreen.transform, false);
            // The panel is found by its child name as spelled here; it exists right after
            // AddComponent.
            panel = customization.AddComponent<PlayerCustomizaton>().transform.Find("CusomizationPanel");
            EngineHost.RunFrames(1);
            // The startup creates the preview player, not Make, so it is registered here for
            // Dispose.
            _made.Add(startup.GetPreviewPlayer().gameObject);
            return startup.GetPreviewPlayer();
        }

        /// <summary>
        /// One Right click moves the eye colour from its default to Red, and ten frames later the
        /// eye pixel is red. The choice is stored in m_customData and in the ZDO. Turning
        /// heterochromia on relabels the first panel Left Eye. A Right click on the right-eye panel
        /// then gives Green, stored under its own ZDO key and painted on the EncounterQoL_RightEye
        /// renderer.
        /// </summary>
        [Fact]
        public void EyeColor_ChosenColoursAreStoredSharedAndPaintedOnTheEyes()
        {
            Make<ZNet>("ZNet");
            Player player = CreationScreen(out Transform panel);

            panel.Find("EyeColorPanel/Right").GetComponent<Button>().OnPointerClick(null);
            // Ten frames give the repaint time to reach the texture before EyePixel reads it.
            EngineHost.RunFrames(10);
            string chosen = panel.Find("EyeColorPanel/Selected").GetComponent<TMP_Text>().text;
            Color eye = EyePixel(player.m_visEquipment.m_bodyModel);
            panel.Find("HeterochromiaToggle").GetComponent<Toggle>().OnPointerClick(null);
            panel.Find("RightEyeColorPanel/Right").GetComponent<Button>().OnPointerClick(null);
            EngineHost.RunFrames(10);

            Assert.Equal("Red", chosen);
            Assert.True(eye.r > 0.9f && eye.b < 0.4f, "eye pixel " + eye);
            Assert.Equal("Red", player.m_customData["EncounterQoL.EyeColor"]);
            Assert.Equal("Red", player.m_nview.GetZDO().GetString("EncounterQoL_EyeColor", ""));
            Assert.Equal("Left Eye", panel.Find("EyeColorPanel/Topic").GetComponent<TMP_Text>().text);
            Assert.Equal("Green", panel.Find("RightEyeColorPanel/Selected").GetComponent<TMP_Text>().text);
            Assert.Equal("Green", player.m_nview.GetZDO().GetString("EncounterQoL_RightEyeColor", ""));
            Color rightEye = EyePixel(player.m_visEquipment.m_bodyModel.transform.Find("EncounterQoL_RightEye").GetComponent<SkinnedMeshRenderer>());
            Assert.True(rightEye.g > 0.9f && rightEye.r < 0.5f, "right eye pixel " + rightEye);
        }

        /// <summary>
        /// Left from the default wraps to the last colour, White. Without heterochromia the
        /// right-eye panel is inactive, so the stub Button's active check refuses the Right click
        /// and no right-eye colour is stored.
        /// </summary>
        [Fact]
        public void EyeColor_LeftCycleWrapsAndRightEyeButtonsNeedHeterochromia()
        {
            Player player = CreationScreen(out Transform panel);

            panel.Find("EyeColorPanel/Left").GetComponent<Button>().OnPointerClick(null);
            panel.Find("RightEyeColorPanel/Right").GetComponent<Button>().OnPointerClick(null);

            Assert.Equal("White", panel.Find("EyeColorPanel/Selected").GetComponent<TMP_Text>().text);
            Assert.False(panel.Find("RightEyeColorPanel").gameObject.activeSelf);
            Assert.False(player.m_customData.ContainsKey("EncounterQoL.RightEyeColor"));
        }

        /// <summary>
        /// The remote player's m_customData says Green, but its ZDO, owned by session ID + 1, says
        /// Purple. A purple pixel (high blue and red, low green) shows the ZDO value is what paints
        /// a player this peer does not own.
        /// </summary>
        [Fact]
        public void EyeColor_AnotherPlayersEyesFollowItsZdo()
        {
            Make<ZNet>("ZNet");
            Player remote = Object.Instantiate(PlayerPrefab()).GetComponent<Player>();
            _made.Add(remote.gameObject);
            remote.m_customData["EncounterQoL.EyeColor"] = "Green";
            remote.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            remote.m_nview.GetZDO().Set("EncounterQoL_EyeColor", "Purple");

            EngineHost.RunFrames(10);

            Color eye = EyePixel(remote.m_visEquipment.m_bodyModel);
            Assert.True(eye.b > 0.9f && eye.r > 0.6f && eye.g < 0.5f, "eye pixel " + eye);
        }

        /// <summary>
        /// With the marker at z 4, a scroll of 5 held for 60 frames brings the camera to z 2.4 to
        /// 2.6, while the marker itself does not move.
        /// </summary>
        [Fact]
        public void EyeColor_MouseWheelZoomsTheSelectionPreview()
        {
            FejdStartup startup = StartScreen(new PlayerProfile());
            startup.m_playerPrefab = PlayerPrefab();
            startup.m_characterPreviewPoint = startup.transform;
            startup.m_cameraMarkerCharacter = Make("Marker").transform;
            startup.m_cameraMarkerCharacter.position = new Vector3(0f, 1.76f, 4f);
            startup.m_mainCamera = Make("Camera").transform;
            startup.m_mainCamera.position = startup.m_cameraMarkerCharacter.position;
            EngineHost.RunFrames(1);
            _made.Add(startup.GetPreviewPlayer().gameObject);

            Input.mouseScrollDelta = new Vector2(0f, 5f);
            EngineHost.RunFrames(60);

            Assert.Equal(new Vector3(0f, 1.76f, 4f), startup.m_cameraMarkerCharacter.position);
            Assert.InRange(startup.m_mainCamera.position.z, 2.4f, 2.6f);
        }
    }
}
