/*
 * Drives two HUD visuals every frame: the fade and tint of the normal crosshair, and a cloned copy
 * of the bow crosshair ring that shrinks and turns yellow as a projectile attack nears release or
 * a reload completes. Harmony postfixes add the component to each Hud on Awake and forward
 * UpdateCrosshair into UpdateHud. They also report attack Start, OnAttackTrigger and Stop, which
 * set and clear the _active* fields that UpdateHud reads to pick a render path. Release times seen
 * on trigger are stored per weapon, animation and attack type, and replace the fixed defaults on
 * later attacks. All patches except the Awake one do nothing until a component has set Instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    internal sealed class DynamicReticleSystem : MonoBehaviour
    {
        /// <summary>
        /// Curve applied by Ease to ring progress; any value other than Linear and ExpoInOut falls
        /// through to the sine curve.
        /// </summary>
        public enum EasingMode
        {
            Linear,
            SineInOut,
            ExpoInOut
        }

        /// <summary>
        /// Category from ClassifyAttack; None means the attack is not tracked, and Spear and Magic
        /// select different default release times.
        /// </summary>
        private enum AttackGroup
        {
            None,
            Spear,
            Magic,
            Other
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at that component, so
        /// destroying an older component does not clear a newer one.
        /// </summary>
        internal static DynamicReticleSystem Instance;

        /// <summary>
        /// Ring scale at zero eased progress; RenderProgress lerps from here to VanillaEndScale, so
        /// eased progress 0.5 gives 1 + (0.15 - 1) * 0.5 = 0.575.
        /// </summary>
        private const float VanillaStartScale = 1f;
        private const float VanillaEndScale = 0.15f;
        /// <summary>
        /// Alpha of the white crosshair at full visibility; the yellow hover tint uses the full
        /// visibility value as alpha instead.
        /// </summary>
        private const float VanillaCrosshairIdleAlpha = 0.5f;

        /// <summary>
        /// Reflected accessors for private fields: the player's minor action queue scanned by
        /// TryGetReloadProgress, and an Attack's character and elapsed time.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueueRef =
            AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacterRef =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// Used as seconds since the attack started and compared against the expected release time.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, float> AttackTimeRef =
            AccessTools.FieldRefAccess<Attack, float>("m_time");

        /// <summary>
        /// Clone of the Hud's bow crosshair; _customRingHud records which Hud it came from so a
        /// different Hud causes a fresh clone.
        /// </summary>
        private Image _customRing;
        /// <summary>
        /// Unscaled time when the ring last went from inactive to active, the start point of the
        /// fade-in.
        /// </summary>
        private float _ringShownAt;
        private Hud _customRingHud;
        /// <summary>
        /// Crosshair fade level from 0 to 1, moved toward the wanted value each frame.
        /// </summary>
        private float _crosshairVisibility;
        /// <summary>
        /// Armed on a bow trigger when a draw was showing; keeps the ring hidden until the reported
        /// draw falls more than 0.01 below _bowDrawAtRelease or reaches zero, so a draw value still
        /// reported after release does not redisplay it.
        /// </summary>
        private bool _bowReleaseWaitingForZero;
        private float _lastBowDraw;
        private float _bowDrawAtRelease;
        /// <summary>
        /// Cached hover target and whether it has an Interactable in its parents, so the component
        /// lookup only runs when the target changes.
        /// </summary>
        private GameObject _lastHoverObject;
        private bool _lastHoverInteractable;

        /// <summary>
        /// Attack tracked from Start until Stop; _activeReleased turns true once its projectile is
        /// triggered.
        /// </summary>
        private Attack _activeAttack;
        private ItemDrop.ItemData _activeWeapon;
        private AttackGroup _activeGroup = AttackGroup.None;
        private bool _activeReleased;
        /// <summary>
        /// Learned release seconds keyed by GetAttackKey, compared ordinally.
        /// </summary>
        private readonly Dictionary<string, float> _learnedReleaseTimes = new Dictionary<string, float>(StringComparer.Ordinal);

        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class HudAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix(Hud __instance)
            {
                // Skips a Hud that already has the component, so a repeated Awake does not add a
                // second one.
                if (__instance != null && __instance.GetComponent<DynamicReticleSystem>() == null)
                    __instance.gameObject.AddComponent<DynamicReticleSystem>();
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class HudUpdateCrosshairPatch
        {
            /// <summary>
            /// As a postfix it runs after the original crosshair update, so the color and ring
            /// state written here are what remain for the frame.
            /// </summary>
            private static void Postfix(Hud __instance, Player player, float bowDrawPercentage)
            {
                if (Instance != null)
                    Instance.UpdateHud(__instance, player, bowDrawPercentage);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateStealth")]
        private static class HudUpdateStealthPatch
        {
            private static void Postfix(Hud __instance)
            {
                // Runs after every stealth update, so the stealth widgets are hidden again each
                // time that method runs.
                DisableStealthHud(__instance);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class AttackStartPatch
        {
            /// <summary>
            /// __result carries whether the attack actually started; OnAttackStarted ignores failed
            /// starts.
            /// </summary>
            private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
            {
                if (Instance != null)
                    Instance.OnAttackStarted(__instance, character, weapon, __result);
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class AttackTriggerPatch
        {
            private static void Postfix(Attack __instance)
            {
                if (Instance != null)
                    Instance.OnAttackTriggered(__instance);
            }
        }

        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class AttackStopPatch
        {
            private static void Postfix(Attack __instance)
            {
                if (Instance != null)
                    Instance.OnAttackStopped(__instance);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Destroys the ring and resets tracking and hover state on the live instance while leaving
        /// the component and Instance in place; learned release times are kept, and the next
        /// UpdateHud that needs a ring clones a new one through EnsureCustomRing.
        /// </summary>
        internal static void Shutdown()
        {
            DynamicReticleSystem instance = Instance;
            if (instance == null)
                return;

            if (instance._customRing != null)
                UnityEngine.Object.Destroy(instance._customRing.gameObject);
            instance._customRing = null;
            instance._customRingHud = null;
            instance._activeAttack = null;
            instance._activeWeapon = null;
            instance._activeGroup = AttackGroup.None;
            instance._activeReleased = false;
            instance._bowReleaseWaitingForZero = false;
            instance._crosshairVisibility = 0f;
            instance._lastHoverObject = null;
            instance._lastHoverInteractable = false;
        }

        /// <summary>
        /// Per-frame entry point. The crosshair is handled on its own when its options are on; the
        /// ring then picks the first matching case: a positive bow draw, a crossbow-like weapon, an
        /// IsDundr weapon, a tracked attack with the same weapon still held, otherwise hidden.
        /// </summary>
        internal void UpdateHud(Hud hud, Player player, float bowDrawPercentage)
        {
            if (hud == null || player == null)
                return;

            // The crosshair needs HudEnabled and CrosshairAnimations; the ring needs Enabled and
            // ProjectileReticle, so each can run without the other.
            bool showHudCrosshair = SolneDexPlugin.HudEnabled.Value &&
                SolneDexPlugin.CrosshairAnimations.Value;
            bool showCustomRing = SolneDexPlugin.Enabled.Value &&
                SolneDexPlugin.ProjectileReticle.Value;

            if (!showHudCrosshair && !showCustomRing)
            {
                HideRing(hud);
                _crosshairVisibility = 0f;
                return;
            }

            if (showCustomRing)
            {
                EnsureCustomRing(hud);
                // The game's own bow ring is switched off whenever the custom ring is in use, so
                // only the clone shows.
                if (hud.m_crosshairBow != null)
                    hud.m_crosshairBow.gameObject.SetActive(false);
            }
            else
                HideRing(hud);

            ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();
            ItemDrop.ItemData rightItem = player.RightItem;
            ItemDrop.ItemData leftItem = player.LeftItem;
            if (showHudCrosshair)
                UpdateNormalCrosshair(hud, player, rightItem, leftItem);
            else
                _crosshairVisibility = 0f;

            if (!showCustomRing)
                return;

            // Example: released at draw 0.8, the waiting flag holds while the draw reads 0.8 or
            // 0.795; once it drops below 0.79 the flag clears and the ring follows the new draw.
            if (SolneDexPlugin.ProjectileReticle.Value && bowDrawPercentage > 0f)
            {
                if (_bowReleaseWaitingForZero && bowDrawPercentage < _bowDrawAtRelease - 0.01f)
                    _bowReleaseWaitingForZero = false;
                _lastBowDraw = bowDrawPercentage;
                if (_bowReleaseWaitingForZero)
                {
                    HideRing(hud);
                    return;
                }

                RenderProgress(hud, bowDrawPercentage, true);
                return;
            }
            else if (bowDrawPercentage <= 0f && _bowReleaseWaitingForZero)
                _bowReleaseWaitingForZero = false;

            // Cleared so a later bow trigger without a draw does not arm the waiting flag.
            _lastBowDraw = 0f;
            if (!SolneDexPlugin.ProjectileReticle.Value)
            {
                HideRing(hud);
                return;
            }

            if (currentWeapon == null || currentWeapon.m_shared == null)
            {
                HideRing(hud);
                return;
            }

            if (IsCrossbowLike(currentWeapon))
            {
                RenderCrossbow(hud, player, currentWeapon);
                return;
            }

            if (IsDundr(currentWeapon))
            {
                RenderDundr(hud, player, currentWeapon);
                return;
            }

            // Tracked progress is shown only while the weapon that started the attack is still the
            // current weapon.
            if (_activeAttack != null && _activeWeapon == currentWeapon)
            {
                RenderActiveAttack(hud);
                return;
            }

            HideRing(hud);
        }

        /// <summary>
        /// Combines three signals, hover, held gear and the activator, into a wanted visibility,
        /// fades toward it and then tints the crosshair.
        /// </summary>
        private void UpdateNormalCrosshair(Hud hud, Player player, ItemDrop.ItemData rightItem, ItemDrop.ItemData leftItem)
        {
            Image crosshair = hud.m_crosshair;
            if (crosshair == null)
                return;

            // While attached with a camera point the visibility resets to zero, so the crosshair
            // fades in from nothing after detaching.
            if (player.IsAttached() && player.GetAttachCameraPoint() != null)
            {
                _crosshairVisibility = 0f;
                return;
            }

            bool yellowHover = false;
            if (SolneDexPlugin.ShowHoverCrosshair.Value)
            {
                // A non-empty hover name counts as hovering; without one, the cached Interactable
                // check on the hovered object decides.
                yellowHover = hud.m_hoverName != null && !string.IsNullOrEmpty(hud.m_hoverName.text);
                if (!yellowHover)
                {
                    GameObject hover = player.GetHoverObject();
                    if (hover != _lastHoverObject)
                    {
                        _lastHoverObject = hover;
                        _lastHoverInteractable = false;
                        if (hover != null)
                        {
                            // Any exception from the lookup is treated as not interactable.
                            try
                            {
                                _lastHoverInteractable = hover.GetComponentInParent<Interactable>() != null;
                            }
                            catch
                            {
                                _lastHoverInteractable = false;
                            }
                        }
                    }

                    yellowHover = _lastHoverInteractable;
                }
            }

            bool gearSignal = ShouldShowForHeldItem(rightItem) || ShouldShowForHeldItem(leftItem);
            bool activatorSignal = SolneDexPlugin.CrosshairActivator.Value &&
                MapStatusVisibilitySystem.ActivatorHeld;
            bool wanted = activatorSignal || gearSignal || yellowHover;
            // Seconds for a full 0 to 1 fade; zero or less snaps. Example: 0.25 s at 60 fps moves
            // about 1/60/0.25 = 0.067 per frame, about 15 frames in all, on unscaled time.
            float duration = SolneDexPlugin.CrosshairFade.Value;
            if (duration <= 0f)
                _crosshairVisibility = wanted ? 1f : 0f;
            else
                _crosshairVisibility = Mathf.MoveTowards(
                    _crosshairVisibility,
                    wanted ? 1f : 0f,
                    Time.unscaledDeltaTime / duration);

            Color color;
            // Yellow needs both a hover and CrosshairYellowHover; a hover with that option off
            // still shows the crosshair in white.
            if (yellowHover && SolneDexPlugin.CrosshairYellowHover.Value)
            {
                color = Color.yellow;
                color.a = _crosshairVisibility;
            }
            else
            {
                color = Color.white;
                color.a = VanillaCrosshairIdleAlpha * _crosshairVisibility;
            }

            crosshair.color = color;
        }

        /// <summary>
        /// Order matters: ranged weapons are checked first, then the hammer, tools and torches, and
        /// the melee option applies only to weapons that are not ranged, so a ranged weapon with
        /// CrosshairWithRanged off returns false unless its type is Tool or Torch.
        /// </summary>
        private bool ShouldShowForHeldItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            if (SolneDexPlugin.CrosshairWithRanged.Value &&
                IsRangedWeaponForCrosshair(item)) return true;

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (IsHammer(item) || type == ItemDrop.ItemData.ItemType.Tool ||
                type == ItemDrop.ItemData.ItemType.Torch)
                return SolneDexPlugin.CrosshairWithTools.Value;

            return item.IsWeapon() && !IsRangedWeaponForCrosshair(item) &&
                SolneDexPlugin.CrosshairWithMelee.Value;
        }

        private static bool IsActualHeldWeaponOrTool(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            if (item.IsWeapon())
                return true;

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Case-insensitive match on the shared item name.
        /// </summary>
        private static bool IsHammer(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                string.Equals(item.m_shared.m_name, "$item_hammer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A queued reload shows its fraction, a loaded weapon shows a full ring, and anything else
        /// hides it.
        /// </summary>
        private void RenderCrossbow(Hud hud, Player player, ItemDrop.ItemData weapon)
        {
            float reload;
            if (TryGetReloadProgress(player, weapon, out reload))
                RenderProgress(hud, reload);
            else if (player.IsWeaponLoaded())
                RenderProgress(hud, 1f);
            else
                HideRing(hud);
        }

        /// <summary>
        /// Like RenderCrossbow, but when neither reloading nor loaded it falls back to the tracked
        /// attack's charge until the projectile is triggered.
        /// </summary>
        private void RenderDundr(Hud hud, Player player, ItemDrop.ItemData weapon)
        {
            float reload;
            if (TryGetReloadProgress(player, weapon, out reload))
                RenderProgress(hud, reload);
            else if (player.IsWeaponLoaded())
                RenderProgress(hud, 1f);
            else if (_activeAttack != null && _activeWeapon == weapon && !_activeReleased)
                RenderActiveAttack(hud);
            else
                HideRing(hud);
        }

        /// <summary>
        /// Takes the first Reload action whose item is this weapon or is null. Example: m_time 0.6
        /// and m_duration 1.5 give 0.4; a zero or negative duration counts as complete.
        /// </summary>
        private bool TryGetReloadProgress(Player player, ItemDrop.ItemData weapon, out float progress)
        {
            progress = 0f;
            List<Player.MinorActionData> queue = ActionQueueRef.Invoke(player);
            if (queue == null)
                return false;

            for (int i = 0; i < queue.Count; i++)
            {
                Player.MinorActionData action = queue[i];
                if (action != null && action.m_type == Player.MinorActionData.ActionType.Reload &&
                    (action.m_item == null || ReferenceEquals(action.m_item, weapon)))
                {
                    progress = action.m_duration <= 0f ? 1f : Mathf.Clamp01(action.m_time / action.m_duration);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// After release only multi-burst attacks keep a full ring until Stop. Before release
        /// progress is elapsed over expected; a spear with no learned time at 0.275 s gives 0.275 /
        /// 0.55 = 0.5.
        /// </summary>
        private void RenderActiveAttack(Hud hud)
        {
            if (_activeAttack == null)
            {
                HideRing(hud);
                return;
            }

            if (_activeReleased)
            {
                if (IsSustainedBurstAttack(_activeAttack))
                    RenderProgress(hud, 1f);
                else
                    HideRing(hud);
                return;
            }

            float elapsed = GetAttackElapsed(_activeAttack);
            float expected = GetExpectedReleaseSeconds(_activeAttack, _activeWeapon, _activeGroup);
            float progress = expected <= 0.001f ? 0f : Mathf.Clamp01(elapsed / expected);
            RenderProgress(hud, progress);
        }

        private void RenderProgress(Hud hud, float rawProgress)
        {
            RenderProgress(hud, rawProgress, true);
        }

        /// <summary>
        /// Zero progress hides the ring. Alpha follows eased progress, from transparent at 0 to
        /// opaque at 1, and fade-in scales it further. Example: eased 0.5 with ReticleFadeIn 0.2
        /// and 0.1 s since shown gives alpha 0.5 * 0.5 = 0.25.
        /// </summary>
        private void RenderProgress(Hud hud, float rawProgress, bool useConfiguredEasing)
        {
            EnsureCustomRing(hud);
            if (_customRing == null)
                return;

            rawProgress = Mathf.Clamp01(rawProgress);
            if (rawProgress <= 0f)
            {
                _customRing.gameObject.SetActive(false);
                return;
            }

            float eased = useConfiguredEasing ? Ease(rawProgress) : rawProgress;
            float scale = Mathf.Lerp(GetStartScale(), GetEndScale(), eased);

            // Recorded only on the inactive-to-active change, so the fade-in is not restarted
            // every frame.
            if (!_customRing.gameObject.activeSelf)
                _ringShownAt = Time.unscaledTime;
            _customRing.gameObject.SetActive(true);
            _customRing.transform.localScale = new Vector3(scale, scale, scale);

            Color color = Color.Lerp(new Color(1f, 1f, 1f, 0f), Color.yellow, eased);

            float fadeIn = SolneDexPlugin.ReticleFadeIn.Value;
            if (fadeIn > 0f)
                color.a *= Mathf.Clamp01((Time.unscaledTime - _ringShownAt) / fadeIn);

            _customRing.color = color;
        }

        /// <summary>
        /// Accepts only started attacks by the local player, with the ring options on and a group
        /// other than None, and replaces any attack tracked before.
        /// </summary>
        internal void OnAttackStarted(Attack attack, Humanoid character, ItemDrop.ItemData weapon, bool started)
        {
            if (!started || !SolneDexPlugin.Enabled.Value || !SolneDexPlugin.ProjectileReticle.Value ||
                attack == null || character != Player.m_localPlayer || weapon == null || weapon.m_shared == null)
                return;

            AttackGroup group = ClassifyAttack(weapon, attack);
            if (group == AttackGroup.None)
                return;

            _activeAttack = attack;
            _activeWeapon = weapon;
            _activeGroup = group;
            _activeReleased = false;
        }

        internal void OnAttackTriggered(Attack attack)
        {
            if (!SolneDexPlugin.Enabled.Value || !SolneDexPlugin.ProjectileReticle.Value || attack == null)
                return;

            Humanoid character = GetAttackCharacter(attack);
            if (character != Player.m_localPlayer)
                return;

            // The weapon is read from the character's current weapon, not from the attack.
            ItemDrop.ItemData weapon = character.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null)
                return;

            // Bows and crossbow-like weapons hide the ring at once; bows also arm the waiting flag
            // from the last draw so UpdateHud keeps the ring hidden.
            if (weapon.m_shared.m_skillType == Skills.SkillType.Bows)
            {
                HideRing(Hud.instance);
                _bowReleaseWaitingForZero = _lastBowDraw > 0f;
                _bowDrawAtRelease = _lastBowDraw;
                return;
            }
            else if (IsCrossbowLike(weapon))
            {
                HideRing(Hud.instance);
                return;
            }

            if (!ReferenceEquals(attack, _activeAttack))
                return;

            float elapsed = GetAttackElapsed(attack);
            // Only plausible timings between 0.03 and 10 seconds are learned; the value overwrites
            // any earlier one for the same key.
            if (elapsed > 0.03f && elapsed < 10f)
                _learnedReleaseTimes[GetAttackKey(attack, _activeWeapon)] = elapsed;

            _activeReleased = true;
            // Multi-burst attacks keep the ring, which RenderActiveAttack then draws full until
            // Stop.
            if (IsSustainedBurstAttack(attack))
                return;

            HideRing(Hud.instance);
        }

        internal void OnAttackStopped(Attack attack)
        {
            // Ignores stops of attacks other than the tracked one, so a stray Stop does not clear
            // the current tracking.
            if (attack == null || !ReferenceEquals(attack, _activeAttack))
                return;

            if (_activeReleased && IsSustainedBurstAttack(attack))
                HideRing(Hud.instance);

            _activeAttack = null;
            _activeWeapon = null;
            _activeGroup = AttackGroup.None;
            _activeReleased = false;
        }

        /// <summary>
        /// Returns None for non-projectile attacks, bows, crossbow-like weapons and utility staves;
        /// spears and other magic get their own groups, the rest Other.
        /// </summary>
        private AttackGroup ClassifyAttack(ItemDrop.ItemData weapon, Attack attack)
        {
            if (weapon == null || weapon.m_shared == null || !IsProjectileAttack(attack))
                return AttackGroup.None;

            Skills.SkillType skill = weapon.m_shared.m_skillType;
            if (skill == Skills.SkillType.Bows || IsCrossbowLike(weapon))
                return AttackGroup.None;
            if (skill == Skills.SkillType.Spears)
                return AttackGroup.Spear;
            if (IsMagicSkill(skill))
                return IsUtilityMagicStaff(weapon) ? AttackGroup.None : AttackGroup.Magic;

            return AttackGroup.Other;
        }

        /// <summary>
        /// Bows, crossbows and spears count whatever their attack type; utility staves never do;
        /// other weapons count when either their primary or secondary attack is a projectile.
        /// </summary>
        private bool IsRangedWeaponForCrosshair(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
                return false;

            Skills.SkillType skill = weapon.m_shared.m_skillType;
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows ||
                skill == Skills.SkillType.Spears)
                return true;
            if (IsMagicSkill(skill) && IsUtilityMagicStaff(weapon))
                return false;

            return IsProjectileAttack(weapon.m_shared.m_attack) || IsProjectileAttack(weapon.m_shared.m_secondaryAttack);
        }

        private float GetExpectedReleaseSeconds(Attack attack, ItemDrop.ItemData weapon, AttackGroup group)
        {
            string key = GetAttackKey(attack, weapon);
            float learned;
            // A learned value of 0.03 or less is ignored and the group default is used.
            if (_learnedReleaseTimes.TryGetValue(key, out learned) && learned > 0.03f)
                return learned;

            // Projectile creation happens after attack windups and startup animation
            // delays. These calibrated defaults cover the common vanilla attacks
            // until the local animation has been observed once.
            switch (group)
            {
                case AttackGroup.Spear:
                    return 0.55f;
                case AttackGroup.Magic:
                    return 0.42f;
            }
            return 0.40f;
        }

        private float GetScaleForRawProgress(float rawProgress)
        {
            float eased = Ease(Mathf.Clamp01(rawProgress));
            return Mathf.Lerp(GetStartScale(), GetEndScale(), eased);
        }

        private float GetStartScale()
        {
            return VanillaStartScale;
        }

        private float GetEndScale()
        {
            return VanillaEndScale;
        }

        private float Ease(float t)
        {
            // Example at t = 0.25: ExpoInOut gives 2^-5 / 2 ≈ 0.016, the sine curve gives (1 -
            // cos(π/4)) / 2 ≈ 0.146, and Linear gives 0.25.
            t = Mathf.Clamp01(t);
            switch (SolneDexPlugin.ReticleEasing.Value)
            {
                case EasingMode.Linear:
                    return t;
                case EasingMode.ExpoInOut:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    return t < 0.5f
                        ? Mathf.Pow(2f, 20f * t - 10f) / 2f
                        : (2f - Mathf.Pow(2f, -20f * t + 10f)) / 2f;
                default:
                    return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
            }
        }

        private static bool IsSustainedBurstAttack(Attack attack)
        {
            // More than one projectile burst counts as sustained, which keeps the ring up after
            // release.
            return attack != null && attack.m_projectileBursts > 1;
        }

        /// <summary>
        /// Null parts become empty. Example: weapon name A, animation B and type Projectile give
        /// the key "A|B|Projectile".
        /// </summary>
        private static string GetAttackKey(Attack attack, ItemDrop.ItemData weapon)
        {
            string weaponName = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_name ?? string.Empty : string.Empty;
            string animation = attack != null ? attack.m_attackAnimation ?? string.Empty : string.Empty;
            return weaponName + "|" + animation + "|" + (attack != null ? attack.m_attackType.ToString() : string.Empty);
        }

        private static float GetAttackElapsed(Attack attack)
        {
            return attack != null ? AttackTimeRef.Invoke(attack) : 0f;
        }

        private static Humanoid GetAttackCharacter(Attack attack)
        {
            return attack != null ? AttackCharacterRef.Invoke(attack) : null;
        }

        private static bool IsProjectileAttack(Attack attack)
        {
            return attack != null && (attack.m_attackType == Attack.AttackType.Projectile ||
                attack.m_attackType == Attack.AttackType.TriggerProjectile);
        }

        private static bool IsMagicSkill(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        /// <summary>
        /// True for the Crossbows skill, or for a non-magic weapon whose primary attack needs a
        /// reload and fires a projectile; magic weapons with a reload are not matched, which leaves
        /// them to the IsDundr check in UpdateHud.
        /// </summary>
        private static bool IsCrossbowLike(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
                return false;

            Skills.SkillType skill = weapon.m_shared.m_skillType;
            if (skill == Skills.SkillType.Crossbows)
                return true;

            return !IsMagicSkill(skill) && weapon.m_shared.m_attack != null &&
                weapon.m_shared.m_attack.m_requiresReload && IsProjectileAttack(weapon.m_shared.m_attack);
        }

        private static bool IsDundr(ItemDrop.ItemData weapon)
        {
            return weapon != null && weapon.m_shared != null &&
                string.Equals(weapon.m_shared.m_name, "$item_staff_lightning", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The lower-cased shared name is matched against a fixed list; these staves get no ring
        /// and do not count as ranged for the crosshair.
        /// </summary>
        private static bool IsUtilityMagicStaff(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
                return false;

            string name = (weapon.m_shared.m_name ?? string.Empty).ToLowerInvariant();
            return name == "$item_staffshield" || name == "$item_staffskeleton" ||
                name == "$item_staffredtroll" || name == "$item_staff_frostorbs" ||
                name == "$item_staff_spiritcaller";
        }

        internal static void DisableStealthHud(Hud hud)
        {
            // Acts only with a live instance and all three options on; otherwise it leaves the
            // widgets untouched.
            if (Instance == null || !SolneDexPlugin.HudEnabled.Value ||
                !SolneDexPlugin.CrosshairAnimations.Value ||
                !SolneDexPlugin.DisableStealthIndicator.Value || hud == null)
                return;

            if (hud.m_targetedAlert != null)
                hud.m_targetedAlert.SetActive(false);
            if (hud.m_targeted != null)
                hud.m_targeted.SetActive(false);
            if (hud.m_hidden != null)
                hud.m_hidden.SetActive(false);
            if (hud.m_stealthBar != null)
                hud.m_stealthBar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Needs the Hud's bow crosshair as a template. It clones once per Hud and destroys an old
        /// clone when the Hud changes. The clone goes right after the original in sibling order, so
        /// it draws above it, ignores raycasts so it does not block clicks, and starts inactive so
        /// the first RenderProgress records its fade-in start.
        /// </summary>
        private void EnsureCustomRing(Hud hud)
        {
            if (hud == null || hud.m_crosshairBow == null)
                return;

            if (_customRing != null && _customRingHud == hud)
                return;

            if (_customRing != null)
                UnityEngine.Object.Destroy(_customRing.gameObject);

            _customRingHud = hud;
            _customRing = UnityEngine.Object.Instantiate(hud.m_crosshairBow, hud.m_crosshairBow.transform.parent, false);
            _customRing.name = "DynamicReticleRing";
            _customRing.raycastTarget = false;
            _customRing.transform.SetSiblingIndex(hud.m_crosshairBow.transform.GetSiblingIndex() + 1);
            _customRing.gameObject.SetActive(false);
        }

        private void HideRing(Hud hud)
        {
            if (_customRing != null)
                _customRing.gameObject.SetActive(false);
        }
    }
}
