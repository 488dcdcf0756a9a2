/*
 * Checks the HUD aiming aids: crosshair alpha and color, the "DynamicReticleRing" that shrinks
 * over bow draws, reloads and attack wind-ups, the stealth indicator, and damage numbers. Tests
 * set SolneDexPlugin option values directly and equip items built by Weapon. They then start
 * attacks or set hold flags on the player, advance Game.Step and read the HUD images. RingScale
 * and AssertRing tie the ring's scale, blue channel and alpha to one eased progress value, so most
 * expected numbers follow from 1 − 0.85 × progress.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Easing = SolneDex.DynamicReticleSystem.EasingMode;
using ItemType = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

namespace SolneDex.Tests
{
    // J16 crosshair, J17 projectile reticle, J18 stealth indicator, J19 damage numbers.
    [Collection("Game")]
    public class ReticleTests
    {
        /// <summary>
        /// Runs before every test because xUnit makes a new instance for each.
        /// </summary>
        public ReticleTests() => Game.NewWorld();

        /// <summary>
        /// A hovered object with both hover text and an interaction, used as the ordinary target
        /// that shows the crosshair.
        /// </summary>
        class Sign : MonoBehaviour, Hoverable, Interactable
        {
            public string GetHoverText() => "Sign";
            public bool Interact(Humanoid user, bool hold, bool alt) => true;
        }

        /// <summary>
        /// Interactable but not Hoverable, so it checks that the crosshair also shows for objects
        /// with no hover text.
        /// </summary>
        class Lever : MonoBehaviour, Interactable
        {
            public bool Interact(Humanoid user, bool hold, bool alt) => true;
        }

        static Player P => Game.Player;
        static Image Crosshair => Game.Hud.m_crosshair;
        /// <summary>
        /// Reads 0 while the crosshair is inactive anywhere up its hierarchy, so hidden and fully
        /// faded compare the same.
        /// </summary>
        static float CrosshairAlpha => Crosshair.gameObject.activeInHierarchy ? Crosshair.color.a : 0f;
        /// <summary>
        /// Found by name under the same parent as the bow crosshair.
        /// </summary>
        static Image Ring => Game.Hud.m_crosshairBow.transform.parent.Find("DynamicReticleRing").GetComponent<Image>();
        // The ring's scale as shown, 0 while it is hidden.
        static float RingScale() => Ring.gameObject.activeInHierarchy ? Ring.transform.localScale.x : 0f;

        /// <summary>
        /// Starts from default item data and sets only name, skill, item type and primary attack
        /// type. Left unset, it is a two-handed projectile weapon.
        /// </summary>
        static ItemDrop.ItemData Weapon(string name, Skill skill, Attack.AttackType attack = Attack.AttackType.Projectile,
            ItemType type = ItemType.TwoHandedWeapon)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_itemType = type;
            item.m_shared.m_attack.m_attackType = attack;
            return item;
        }

        /// <summary>
        /// Unequips both hands first so the item is the only thing held. Returning it lets a test
        /// equip the item and keep a reference in one line.
        /// </summary>
        static ItemDrop.ItemData Hold(ItemDrop.ItemData item)
        {
            P.UnequipItem(P.RightItem);
            P.UnequipItem(P.LeftItem);
            P.EquipItem(item);
            return item;
        }

        /// <summary>
        /// One frame after equipping is allowed for the crosshair to react; any alpha above zero
        /// counts as shown.
        /// </summary>
        static bool CrosshairShown(ItemDrop.ItemData held)
        {
            Hold(held);
            Game.Step(Game.Frame);
            return CrosshairAlpha > 0f;
        }

        // Starts an attack with the weapon and gives the ring's scale 0.2 s into it, then lets it end.
        static float WindUp(ItemDrop.ItemData weapon, bool secondary = false)
        {
            // Skips Hold when the weapon is already current, so repeated wind-ups with one weapon
            // do not unequip and re-equip it.
            if (P.GetCurrentWeapon() != weapon) Hold(weapon);
            Assert.True(P.StartAttack(null, secondary));
            Game.Step(0.2f);
            float scale = RingScale();
            // The extra second lets the attack end before the next WindUp starts another one.
            Game.Step(1f);
            return scale;
        }

        /// <summary>
        /// For eased progress e, the scale falls from 1 to 0.15, and blue moves from white's 1
        /// toward yellow's blue. Alpha is passed in separately because the fade-in runs on its own
        /// clock. For example, e = 0.25 expects scale 0.7875.
        /// </summary>
        static void AssertRing(float eased, float alpha)
        {
            Assert.Equal(1f - 0.85f * eased, RingScale(), 0.001f);
            Assert.Equal(1f + (Color.yellow.b - 1f) * eased, Ring.color.b, 0.001f);
            Assert.Equal(alpha, Ring.color.a, 0.001f);
        }

        /// <summary>
        /// With a 0.5 s fade, hovering raises alpha linearly: 0.25 at 0.25 s and 0.5 at 0.5 s,
        /// still white. Turning on yellow hover turns the color yellow and raises alpha from 0.5 to
        /// 1 within one frame.
        /// </summary>
        [Fact]
        public void CrosshairAppearsOnHoverAndFades()
        {
            SolneDexPlugin.CrosshairFade.Value = 0.5f;
            Game.Step(0.5f);
            Assert.Equal(0f, CrosshairAlpha, 3);
            P.m_hovering = Game.Create<Sign>("Sign").gameObject;
            Game.Step(0.25f);
            Assert.Equal(0.25f, CrosshairAlpha, 3);
            Game.Step(0.25f);
            Assert.Equal(0.5f, CrosshairAlpha, 3);
            Assert.Equal(1f, Crosshair.color.b, 3);
            SolneDexPlugin.CrosshairYellowHover.Value = true;
            Game.Step(Game.Frame);
            Assert.Equal(Color.yellow.b, Crosshair.color.b, 3);
            Assert.Equal(1f, CrosshairAlpha, 3);
            // Without a hovered object, alpha fades back to 0 within the same 0.5 s.
            P.m_hovering = null;
            Game.Step(0.5f);
            Assert.Equal(0f, CrosshairAlpha, 3);
        }

        /// <summary>
        /// Checks which held items show the crosshair under each option, and the activator key.
        /// Also checks an interactable found through the hovered object's parent, and how attaching
        /// with or without a camera point changes the crosshair.
        /// </summary>
        [Fact]
        public void CrosshairFollowsHeldItemsTheActivatorAndAttachment()
        {
            var sword = Weapon("$item_sword_iron", Skill.Swords, Attack.AttackType.Horizontal, ItemType.OneHandedWeapon);
            var hammer = Weapon("$item_Hammer", Skill.Swords, Attack.AttackType.Horizontal, ItemType.OneHandedWeapon);
            var torch = Weapon("$item_torch", Skill.Clubs, Attack.AttackType.Horizontal, ItemType.Torch);
            var bow = Weapon("$item_bow", Skill.Bows, Attack.AttackType.Projectile, ItemType.Bow);
            var axe = Weapon("$item_axe_throwing", Skill.Axes, Attack.AttackType.Horizontal, ItemType.OneHandedWeapon);
            // Only the secondary attack is a projectile, yet the axe still counts as ranged and
            // shows the crosshair.
            axe.m_shared.m_secondaryAttack.m_attackType = Attack.AttackType.Projectile;
            var shieldStaff = Weapon("$item_staffshield", Skill.BloodMagic);

            // Defaults: tools (the hammer whatever its type) and ranged weapons show it, melee weapons
            // and utility staffs (not ranged) do not.
            Assert.False(CrosshairShown(sword));
            Assert.True(CrosshairShown(hammer));
            Assert.True(CrosshairShown(torch));
            Assert.True(CrosshairShown(bow));
            Assert.True(CrosshairShown(axe));
            Assert.False(CrosshairShown(shieldStaff));
            SolneDexPlugin.CrosshairWithTools.Value = false;
            SolneDexPlugin.CrosshairWithRanged.Value = false;
            SolneDexPlugin.CrosshairWithMelee.Value = true;
            Assert.True(CrosshairShown(sword));
            Assert.True(CrosshairShown(shieldStaff));
            Assert.False(CrosshairShown(hammer));
            Assert.False(CrosshairShown(torch));
            Assert.False(CrosshairShown(bow));
            P.UnequipItem(sword);

            // With the activator on and nothing held, holding the back quote key shows the
            // crosshair, and releasing it hides it again within 0.1 s.
            SolneDexPlugin.CrosshairActivator.Value = true;
            Input.SetKey(KeyCode.BackQuote, true);
            Game.Step(0.1f);
            Assert.True(CrosshairAlpha > 0f);
            Input.SetKey(KeyCode.BackQuote, false);
            Game.Step(0.1f);
            Assert.Equal(0f, CrosshairAlpha);

            // An interactable found on the hovered object's parent, with no hover text.
            Lever lever = Game.Create<Lever>("Lever");
            var handle = new GameObject("handle");
            handle.transform.SetParent(lever.transform);
            P.m_hovering = handle;
            Game.Step(Game.Frame);
            Assert.Equal(0.5f, CrosshairAlpha, 3);
            P.AttachStart(lever.transform, handle.transform);
            Game.Step(Game.Frame);
            // Attaching with the handle as camera point hides the crosshair within one frame.
            Assert.Equal(0f, CrosshairAlpha);
            // Attached without a camera point, it fades in again from nothing.
            SolneDexPlugin.CrosshairFade.Value = 0.5f;
            P.AttachStop();
            P.AttachStart(lever.transform, null);
            // 0.25 s into a 0.5 s fade gives alpha 0.25, which shows the fade restarted from 0
            // after the new attach.
            Game.Step(0.25f);
            Assert.Equal(0.25f, CrosshairAlpha, 3);
        }

        /// <summary>
        /// Each row gives the eased progress at 0.25 and 0.75 of a 1 s draw. Linear returns the
        /// progress itself. SineInOut is (1 − cos(πt)) / 2, giving 0.1464 and 0.8536. ExpoInOut is
        /// 2^(20t − 10) / 2 below one half and its mirror above, giving 1/64 and 1 − 1/64.
        /// </summary>
        [Theory]
        [InlineData("Linear", 0.25f, 0.75f)]
        [InlineData("SineInOut", 0.1464466f, 0.8535534f)]
        [InlineData("ExpoInOut", 0.015625f, 0.984375f)]
        public void BowDrawShrinksTheRingWithTheChosenEasing(string easing, float quarter, float threeQuarters)
        {
            SolneDexPlugin.ReticleEasing.Value = Enum.Parse<Easing>(easing);
            SolneDexPlugin.ReticleFadeIn.Value = 0.5f;
            var bow = Weapon("$item_bow", Skill.Bows, Attack.AttackType.Projectile, ItemType.Bow);
            bow.m_shared.m_attack.m_bowDraw = true;
            Hold(bow);
            P.m_attackHold = true;
            // In the first AssertRing, alpha is the eased progress times the share of the fade-in
            // done. For Linear that is 0.25 × (14/60) / 0.5 ≈ 0.117.
            Game.Step(0.25f);
            // Shown on the first frame of the 1 s draw: 14 frames of the 0.5 s fade-in have passed.
            AssertRing(quarter, quarter * (14f / 60f) / 0.5f);
            Game.Step(0.5f);
            // By 0.75 s the 0.5 s fade-in is complete, so alpha equals the eased progress itself.
            AssertRing(threeQuarters, threeQuarters);
            // The game's own bow crosshair stays inactive while the ring is showing.
            Assert.False(Game.Hud.m_crosshairBow.gameObject.activeSelf);
            P.m_attackHold = false;
            Game.Step(Game.Frame);
            // Releasing the hold hides the ring within one frame.
            Assert.Equal(0f, RingScale());
        }

        /// <summary>
        /// With linear easing, 0.575 one second after equipping is 1 − 0.85 × 0.5, half of the
        /// reload. After 2.1 s the ring is fully shrunk and yellow at full alpha, and starting the
        /// shot hides it.
        /// </summary>
        [Fact]
        public void CrossbowRingFollowsTheReloadAndStaysFullWhileLoaded()
        {
            SolneDexPlugin.ReticleEasing.Value = Easing.Linear;
            var crossbow = Weapon("$item_crossbow_arbalest", Skill.Crossbows);
            crossbow.m_shared.m_attack.m_requiresReload = true;
            Hold(crossbow);
            Game.Step(1f);
            Assert.Equal(0.575f, RingScale(), 3);
            Game.Step(1.1f);
            AssertRing(1f, 1f);
            Assert.True(P.StartAttack(null, false));
            Game.Step(0.2f);
            Assert.Equal(0f, RingScale());
        }

        /// <summary>
        /// Reload is set to 1 s, so the ring reads 0.575 at 0.5 s and 0.15, its full shrink, at 1.1
        /// s. The wind-up is then shown on its own.
        /// </summary>
        [Fact]
        public void DundrShowsItsReloadThenItsWindUpUntilRelease()
        {
            SolneDexPlugin.ReticleEasing.Value = Easing.Linear;
            var dundr = Weapon("$item_staff_lightning", Skill.ElementalMagic, Attack.AttackType.TriggerProjectile);
            Attack attack = dundr.m_shared.m_attack;
            attack.m_requiresReload = true;
            attack.m_reloadTime = 1f;
            attack.m_triggerTime = 0.39f;
            Hold(dundr);
            Game.Step(0.5f);
            Assert.Equal(0.575f, RingScale(), 3);
            Game.Step(0.6f);
            Assert.Equal(0.15f, RingScale(), 3);
            // The attack spends the load; its wind-up runs against the magic default of 0.42 s.
            Assert.True(P.StartAttack(null, false));
            Game.Step(0.2f);
            // 0.2 s into a 0.42 s wind-up is progress 0.476, giving a scale of about 0.595.
            Assert.Equal(1f - 0.85f * 0.2f / 0.42f, RingScale(), 3);
            Game.Step(0.2f);
            // By 0.4 s the trigger set at 0.39 s has fired, and the ring hides.
            Assert.Equal(0f, RingScale());
            // The attack ends at 0.8 s and reloads; the next wind-up uses the release learned at 0.4 s.
            Game.Step(1.5f);
            // With the learned release of 0.4 s, 0.2 s in is progress 0.5, giving scale 0.575.
            Assert.Equal(0.575f, WindUp(dundr), 3);
        }

        [Fact]
        public void AttackGroupSetsTheDefaultWindUp()
        {
            // With linear easing these scales are 1 − 0.85 × 0.2 / window: 0.691 for 0.55 s, 0.595
            // for 0.42 s and 0.575 for 0.4 s.
            SolneDexPlugin.ReticleEasing.Value = Easing.Linear;
            // 0.2 s in: spear 0.2 / 0.55, magic 0.2 / 0.42, other 0.2 / 0.4; no ring for the rest.
            Assert.Equal(0.691f, WindUp(Weapon("$item_spear_flint", Skill.Spears)), 3);
            Assert.Equal(0.595f, WindUp(Weapon("$item_staff_fireball", Skill.ElementalMagic)), 3);
            Assert.Equal(0.595f, WindUp(Weapon("$item_staff_bloodball", Skill.BloodMagic, Attack.AttackType.TriggerProjectile)), 3);
            // The throwing axe is a trigger projectile but falls in the 0.4 s group.
            Assert.Equal(0.575f, WindUp(Weapon("$item_axe_throwing", Skill.Axes, Attack.AttackType.TriggerProjectile)), 3);
            Assert.Equal(0f, WindUp(Weapon("$item_StaffSkeleton", Skill.BloodMagic)));
            Assert.Equal(0f, WindUp(Weapon("$item_sword_iron", Skill.Swords, Attack.AttackType.Horizontal)));
            Assert.Equal(0f, WindUp(Weapon("$item_bow", Skill.Bows)));
        }

        /// <summary>
        /// Each attack of a weapon keeps its own learned release time. Timing the primary throw
        /// changes only the primary's next wind-up, and a very early release leaves the learned
        /// value unchanged.
        /// </summary>
        [Fact]
        public void WindUpLearnsTheReleaseTimeOfEachAttack()
        {
            SolneDexPlugin.ReticleEasing.Value = Easing.Linear;
            var spear = Hold(Weapon("$item_spear_flint", Skill.Spears));
            spear.m_shared.m_attack.m_triggerTime = 0.39f;
            // The secondary attack is a copy that differs only in animation name, yet it keeps the
            // 0.55 s default after the primary learns 0.4 s.
            spear.m_shared.m_secondaryAttack = spear.m_shared.m_attack.Clone();
            spear.m_shared.m_secondaryAttack.m_attackAnimation = "throw_secondary";

            Assert.True(P.StartAttack(null, false));
            Game.Step(0.2f);
            // Nothing is learned yet, so the spear uses its 0.55 s default: 0.691.
            Assert.Equal(0.691f, RingScale(), 3);
            Game.Step(0.2f);
            // The 0.39 s trigger has fired by 0.4 s, and the ring is hidden.
            Assert.Equal(0f, RingScale());
            Game.Step(1f);
            // Released 0.4 s in: the next throw uses that, the other attack keeps the default.
            Assert.Equal(0.575f, WindUp(spear), 3);
            Assert.Equal(0.691f, WindUp(spear, true), 3);
            // A release within 0.03 s is not learned.
            spear.m_shared.m_attack.m_triggerTime = 0.01f;
            // With a 0.01 s trigger this wind-up releases almost at once; the scale it returns is
            // not checked.
            WindUp(spear);
            spear.m_shared.m_attack.m_triggerTime = 0.39f;
            Assert.Equal(0.575f, WindUp(spear), 3);
        }

        /// <summary>
        /// Three bursts 0.2 s apart follow a 0.39 s trigger. At 0.6 s the attack is still running
        /// and the ring holds at 0.15, its full shrink; by 0.85 s the ring is gone.
        /// </summary>
        [Fact]
        public void MultiBurstAttackKeepsTheRingUntilItStops()
        {
            var staff = Hold(Weapon("$item_staff_fireball", Skill.ElementalMagic));
            Attack attack = staff.m_shared.m_attack;
            attack.m_projectileBursts = 3;
            attack.m_burstInterval = 0.2f;
            attack.m_triggerTime = 0.39f;
            attack.m_duration = 0.5f;
            Assert.True(P.StartAttack(null, false));
            Game.Step(0.6f);
            Assert.Equal(0.15f, RingScale(), 3);
            Game.Step(0.25f);
            Assert.Equal(0f, RingScale());
            // The release is learned from the attack's one trigger, 0.4 s in, not from its last burst.
            Assert.Equal(0.575f, WindUp(staff), 3);
        }

        /// <summary>
        /// With DisableStealthIndicator as it stands when the test starts, a crouching, targeted
        /// player shows neither the targeted marker nor the stealth bar. Turning the option off
        /// shows both within one frame.
        /// </summary>
        [Fact]
        public void StealthIndicatorStaysHiddenWhileCrouching()
        {
            P.m_crouchToggled = true;
            P.OnTargeted(true, true);
            Game.Step(0.1f);
            Assert.False(Game.Hud.m_targeted.activeSelf);
            Assert.False(Game.Hud.m_stealthBar.gameObject.activeSelf);
            SolneDexPlugin.DisableStealthIndicator.Value = false;
            Game.Step(Game.Frame);
            Assert.True(Game.Hud.m_targeted.activeSelf);
            Assert.True(Game.Hud.m_stealthBar.gameObject.activeSelf);
        }

        /// <summary>
        /// Counting from the existing child count allows for texts already present. One call adds
        /// one child, and after HideDamageNumbers is set the same call adds none.
        /// </summary>
        [Fact]
        public void DamageNumbersAreHiddenByOption()
        {
            Transform texts = DamageText.instance.transform;
            int before = texts.childCount;
            DamageText.instance.AddInworldText(DamageText.TextType.Normal, Vector3.zero, 5f, 12f, false);
            Assert.Equal(before + 1, texts.childCount);
            SolneDexPlugin.HideDamageNumbers.Value = true;
            DamageText.instance.AddInworldText(DamageText.TextType.Normal, Vector3.zero, 5f, 12f, false);
            Assert.Equal(before + 1, texts.childCount);
        }
    }
}
