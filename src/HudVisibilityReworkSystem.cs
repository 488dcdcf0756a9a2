/*
 * Shared state and helpers for the HUD visibility rework, used by the registered driver and by
 * patches. It holds the timing constants, one driver reference, a short reveal window opened when
 * the local player eats, and queries for combat relevance and for the current equip action. It
 * also removes equipment-granted status effects from a list and builds cached greyscale copies of
 * sprites. Shutdown restores the HUD through the driver before destroying it, then clears the
 * caches and destroys the sprites and textures created here.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    internal static partial class HudVisibilityReworkSystem
    {
        /// <summary>
        /// Default fade time for both fade helpers' Update methods.
        /// </summary>
        internal const float FadeSeconds = 0.2f;
        internal const float HotbarHideDelay = 1f;
        internal const float ResourceHideDelay = 1f;
        internal const float ForsakenPreviewSeconds = 5f;
        internal const float FoodRecentRevealSeconds = 1f;
        internal const float FoodReplaceableRevealSeconds = 1f;
        internal const float FoodExpiryFlashSeconds = 60f;
        internal const float HotbarInstantEquipRevealSeconds = 0.75f;
        internal const float HotbarPostActionHoldSeconds = 0.25f;
        private static readonly AccessTools.FieldRef<HotkeyBar, List<ItemDrop.ItemData>>
            HotkeyItems = AccessTools.FieldRefAccess<HotkeyBar, List<ItemDrop.ItemData>>("m_items");
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>>
            EquipmentStatusEffects = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>(
                "m_equipmentStatusEffects");
        /// <summary>
        /// Scratch set, rebuilt on every filter call from the player's current equipment effects.
        /// </summary>
        private static readonly HashSet<int> EquipmentEffectHashes = new HashSet<int>();
        /// <summary>
        /// Keyed by the source sprite's instance ID; a destroyed cached sprite reads as null and is
        /// regenerated.
        /// </summary>
        private static readonly Dictionary<int, Sprite> ForsakenUnavailableSprites =
            new Dictionary<int, Sprite>();
        /// <summary>
        /// Textures created for the tinted sprites, kept so that Shutdown can destroy them along
        /// with the sprites.
        /// </summary>
        private static readonly List<Texture2D> ForsakenUnavailableTextures =
            new List<Texture2D>();
        private static SmoothUIHudVisibilityReworkDriver _driver;
        /// <summary>
        /// Starts far in the past so that FoodRecentlyEaten is false until the first meal.
        /// </summary>
        private static float _foodRevealUntil = -999f;

        internal static void Register(SmoothUIHudVisibilityReworkDriver driver)
        {
            _driver = driver;
        }

        /// <summary>
        /// Clears the reference only when it is the registered driver, so an older driver being
        /// torn down cannot unregister a newer one.
        /// </summary>
        internal static void Unregister(SmoothUIHudVisibilityReworkDriver driver)
        {
            if (_driver == driver) _driver = null;
        }

        internal static void Shutdown()
        {
            // The HUD is restored and the driver removed before the reference is dropped;
            // afterwards nothing can undo the fades.
            _driver?.RestoreEverything();
            if (_driver != null) UnityEngine.Object.Destroy(_driver);
            _driver = null;
            EquipmentEffectHashes.Clear();
            ClearForsakenUnavailableSprites();
            _foodRevealUntil = -999f;
        }

        /// <summary>
        /// Uses unscaled time, so pausing or a changed time scale does not stretch the one-second
        /// window.
        /// </summary>
        internal static void NotifyFoodEaten(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            _foodRevealUntil = Time.unscaledTime + FoodRecentRevealSeconds;
        }

        internal static bool FoodRecentlyEaten => Time.unscaledTime < _foodRevealUntil;

        internal static bool IsCombatRelevant(Player player)
        {
            if (player == null) return false;
            return player.IsTargeted() || player.IsSensed();
        }

        /// <summary>
        /// Returns an item only while an Equip or Unequip action is running; reloads and other
        /// actions give null.
        /// </summary>
        internal static ItemDrop.ItemData ActiveEquipActionItem(Player player)
        {
            if (player == null) return null;
            player.GetActionProgress(out string _, out float _, out Player.MinorActionData data);
            if (data == null || data.m_item == null) return null;
            if (data.m_type != Player.MinorActionData.ActionType.Equip &&
                data.m_type != Player.MinorActionData.ActionType.Unequip)
                return null;
            return data.m_item;
        }

        internal static void NotifyHotbarEquipmentChanged()
        {
            _driver?.NotifyHotbarEquipmentChanged();
        }

        /// <summary>
        /// Removes, in place, every effect whose name hash matches an effect the local player's
        /// equipment grants. If the field read throws, the list is left untouched. The loop runs
        /// backwards so that RemoveAt does not skip entries: [A, B, C] with B granted by equipment
        /// becomes [A, C].
        /// </summary>
        internal static void FilterPermanentEquipmentEffects(
            List<StatusEffect> effects)
        {
            if (effects == null || !SolneDexPlugin.Enabled.Value ||
                !SolneDexPlugin.HidePermanentStatusEffects.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            EquipmentEffectHashes.Clear();
            HashSet<StatusEffect> equippedEffects;
            try
            {
                equippedEffects = EquipmentStatusEffects(player);
            }
            catch
            {
                return;
            }
            if (equippedEffects == null || equippedEffects.Count == 0) return;
            foreach (StatusEffect effect in equippedEffects)
            {
                if (effect != null) EquipmentEffectHashes.Add(effect.NameHash());
            }
            if (EquipmentEffectHashes.Count == 0) return;
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                StatusEffect effect = effects[i];
                if (effect != null && EquipmentEffectHashes.Contains(effect.NameHash()))
                    effects.RemoveAt(i);
            }
        }

        /// <summary>
        /// If tinting fails the source sprite is returned and nothing is cached, so the next call
        /// tries again.
        /// </summary>
        internal static Sprite GetForsakenUnavailableSprite(Sprite source)
        {
            if (source == null) return null;
            int key = source.GetInstanceID();
            if (ForsakenUnavailableSprites.TryGetValue(key, out Sprite cached) &&
                cached != null)
                return cached;
            Sprite tinted = CreateForsakenUnavailableSprite(source);
            if (tinted != null) ForsakenUnavailableSprites[key] = tinted;
            return tinted ?? source;
        }

        /// <summary>
        /// Copies the sprite's area of its texture through a temporary render texture, reads it
        /// back, and greys it. Reading back from the render texture avoids reading the source
        /// texture's pixels directly.
        /// </summary>
        private static Sprite CreateForsakenUnavailableSprite(Sprite source)
        {
            Texture2D sourceTexture = source != null ? source.texture : null;
            if (sourceTexture == null) return null;
            RenderTexture temporary = null, previous = null;
            Texture2D result = null;
            try
            {
                Rect rect = source.textureRect;
                // Rounded to whole pixels with a floor of 1, so a degenerate rect still gives a
                // valid texture.
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                temporary = RenderTexture.GetTemporary(width, height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                // The blit scale and offset are UV fractions of the atlas. A 32×32 sprite at (64,
                // 0) in a 256×256 texture gives scale (0.125, 0.125) and offset (0.25, 0).
                Vector2 scale = new Vector2(rect.width / sourceTexture.width,
                    rect.height / sourceTexture.height);
                Vector2 offset = new Vector2(rect.x / sourceTexture.width,
                    rect.y / sourceTexture.height);
                // Blit makes the temporary active, so the previous target is recorded first and
                // put back in finally; ReadPixels reads from the active render texture.
                previous = RenderTexture.active;
                Graphics.Blit(sourceTexture, temporary, scale, offset);
                RenderTexture.active = temporary;
                result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.name = source.name + "_SmoothUI_Unavailable";
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // Darkened grayscale keeps the shape readable while
                    // removing every hue, marking the power as unavailable.
                    int luma = (54 * pixel.r + 183 * pixel.g + 19 * pixel.b) >> 8;
                    // The luma weights add up to 256, so white comes out at 255 and then dims to
                    // 148; alpha is kept unchanged.
                    byte inactive = (byte)Mathf.Clamp(Mathf.RoundToInt(luma * 0.58f), 0, 255);
                    pixels[i] = new Color32(inactive, inactive, inactive, pixel.a);
                }
                result.SetPixels32(pixels);
                // Uploads without mipmaps and frees the CPU-side copy, which leaves the texture
                // unreadable afterwards.
                result.Apply(false, true);
                // Sprite.Create takes a normalized pivot while source.pivot is in pixels, so a
                // (16, 16) pivot in a 32×32 rect becomes (0.5, 0.5).
                Vector2 scaledPivot = new Vector2(
                    source.rect.width > 0f ? source.pivot.x / source.rect.width : 0.5f,
                    source.rect.height > 0f ? source.pivot.y / source.rect.height : 0.5f);
                Sprite target = Sprite.Create(result, new Rect(0f, 0f, width, height),
                    scaledPivot, source.pixelsPerUnit, 0, SpriteMeshType.FullRect, source.border);
                target.name = source.name + "_SmoothUI_Unavailable";
                ForsakenUnavailableTextures.Add(result);
                return target;
            }
            catch
            {
                // A texture made before the failure is destroyed here so that it is not leaked.
                if (result != null) UnityEngine.Object.Destroy(result);
                return null;
            }
            finally
            {
                // Runs on success and on failure, putting back the caller's active render texture
                // and returning the temporary one to the pool.
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        private static void ClearForsakenUnavailableSprites()
        {
            foreach (Sprite sprite in ForsakenUnavailableSprites.Values)
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
            ForsakenUnavailableSprites.Clear();
            for (int i = 0; i < ForsakenUnavailableTextures.Count; i++)
            {
                Texture2D texture = ForsakenUnavailableTextures[i];
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            ForsakenUnavailableTextures.Clear();
        }
    }
}
