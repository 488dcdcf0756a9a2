/*
 * Animates the inventory's drag ghost. When the game sets up or clears the dragged item,
 * NotifySetup adopts the new ghost, or reports the dropped item to ItemAnimationSystem and
 * restores the old one. Each Tick eases the ghost toward the pointer, adds a spring-driven
 * trailing offset and tilt taken from pointer motion, and scales it through a short pop-in. All
 * state is static and covers one ghost at a time, shared by NotifySetup, Tick and Restore. The
 * recorded base scale and rotation let Restore hand the ghost back its natural pose.
 */
using HarmonyLib;
using UnityEngine;

namespace SolneDex
{
    internal static class DragAnimationSystem
    {
        // Private drag state, read once per SetupDragItem instead of reflecting
        // every Update frame.
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
            AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        /// <summary>
        /// The ghost being animated; null means no drag is active, which is what IsDragging
        /// reports.
        /// </summary>
        private static GameObject _current;
        private static ItemDrop.ItemData _currentItem;
        private static Vector3 _smoothPosition;
        private static Vector2 _physicsOffset;
        private static Vector2 _physicsVelocity;
        private static float _rotation;
        private static float _rotationVelocity;
        private static float _spawnTimer;
        /// <summary>
        /// The ghost's own pose without motion. Tick layers the pop scale and tilt on top of it,
        /// and Restore writes it back.
        /// </summary>
        private static Vector3 _baseScale = Vector3.one;
        private static Quaternion _baseRotation = Quaternion.identity;
        /// <summary>
        /// Set once Tick has written a motion pose. Restore touches the transform only when this is
        /// set, and Tick uses it to tell its own writes apart from outside changes.
        /// </summary>
        private static bool _applied;

        internal static bool IsDragging => _current != null;

        internal static void NotifySetup(InventoryGui gui)
        {
            if (gui == null)
                return;
            GameObject go;
            try
            {
                go = DragGo(gui);
            }
            catch
            {
                // If the field read throws, all drag state is left exactly as it was.
                return;
            }

            if (go == null)
            {
                if (_current != null && _currentItem != null)
                {
                    // The drag ended: report the dropped item at the ghost
                    // icon's position.
                    var visual = _current.transform.Find("icon");
                    ItemAnimationSystem.NotifyDropped(_currentItem, (visual != null ? visual : _current.transform).position);
                }
                Restore();
                _current = null;
                _currentItem = null;
                return;
            }

            // A repeated setup for the same ghost keeps its running timers and springs.
            if (_current == go)
                return;

            // A new ghost: give the previous one back its natural pose before
            // adopting this one.
            Restore();
            _current = go;
            _currentItem = DragItem(gui);
            SmoothUIDriver.Wake();
            // With the mouse active, smoothing starts at the pointer and the ghost is snapped
            // there, so the lag does not start from the ghost's spawn spot.
            _smoothPosition = ZInput.instance != null && ZInput.IsMouseActive() ? ZInput.pointerPosition : go.transform.position;
            if (ZInput.instance != null && ZInput.IsMouseActive())
                go.transform.position = _smoothPosition;
            _baseScale = go.transform.localScale;
            _baseRotation = go.transform.localRotation;
            _physicsOffset = Vector2.zero;
            _physicsVelocity = Vector2.zero;
            _rotation = 0f;
            _rotationVelocity = 0f;
            _spawnTimer = 0f;
        }

        internal static void Tick()
        {
            var go = _current;
            if (go == null)
                return;

            // The base pose follows anything else that changes the ghost's scale
            // or rotation while it is held.
            if (_applied)
            {
                var motionScale = _baseScale * CurrentScale();
                var motionRotation = _baseRotation * Quaternion.Euler(0f, 0f, _rotation);
                // A squared threshold of 0.0009 means a scale difference above 0.03 counts as an
                // outside change. Rotation uses a 0.05 degree tolerance.
                if ((go.transform.localScale - motionScale).sqrMagnitude > 0.0009f)
                    _baseScale = go.transform.localScale;
                if (Quaternion.Angle(go.transform.localRotation, motionRotation) > 0.05f)
                    _baseRotation = go.transform.localRotation;
            }

            if (!SolneDexPlugin.ItemAnimations.Value)
            {
                Restore();
                return;
            }

            var dt = SolneDexPlugin.Dt;
            _spawnTimer += dt;

            if (ZInput.IsMouseActive())
            {
                // Follow the pointer with a smoothed lag, plus a spring-driven
                // trailing offset and tilt from the pointer's motion.
                var target = PointerMotion.Position;
                var follow = Mathf.Max(1f, SolneDexPlugin.DragFollow.Value);
                // Frame-rate independent easing. For example, with follow 10 and dt 1/60, amount
                // is 1 - e^(-0.167), about 0.15, so roughly 15% of the remaining gap closes each
                // frame.
                var amount = 1f - Mathf.Exp(-follow * dt);
                _smoothPosition = Vector3.Lerp(_smoothPosition, target, amount);

                // The offset trails opposite to the pointer's motion. A delta of (24, 0) gives a
                // desired offset of (-4.08, 0). The tilt reaches its full DragRotation once
                // motion.x is 18 or more.
                var motion = Vector2.ClampMagnitude(PointerMotion.Delta, 24f);
                var desiredOffset = SolneDexPlugin.DragPhysics.Value ? motion * -0.17f : Vector2.zero;
                desiredOffset = Vector2.ClampMagnitude(desiredOffset, 2.5f * 1.7f);
                var desiredRotation = SolneDexPlugin.DragPhysics.Value
                    ? -Mathf.Clamp(motion.x / 18f, -1f, 1f) * Mathf.Max(0f, SolneDexPlugin.DragRotation.Value)
                    : 0f;

                // For example, follow 10 gives 6, which the clamp raises to 7.
                var frequency = Mathf.Clamp(follow * 0.6f, 7f, 22f);
                _physicsOffset.x = Spring(_physicsOffset.x, ref _physicsVelocity.x, desiredOffset.x, frequency, 0.68f, dt);
                _physicsOffset.y = Spring(_physicsOffset.y, ref _physicsVelocity.y, desiredOffset.y, frequency, 0.68f, dt);
                _rotation = Spring(_rotation, ref _rotationVelocity, desiredRotation, frequency * 0.8f, 0.62f, dt);

                go.transform.position = _smoothPosition + new Vector3(_physicsOffset.x, _physicsOffset.y, 0f);
            }
            else
            {
                // Without a mouse, the game positions the ghost, and the springs are zeroed so
                // they cannot jump when the mouse returns.
                _smoothPosition = go.transform.position;
                _physicsOffset = Vector2.zero;
                _physicsVelocity = Vector2.zero;
                _rotation = 0f;
                _rotationVelocity = 0f;
            }

            go.transform.localScale = _baseScale * CurrentScale();
            go.transform.localRotation = _baseRotation * Quaternion.Euler(0f, 0f, _rotation);
            _applied = true;
        }

        // Damped spring, stepped once per frame: velocity first, then position.
        private static float Spring(float current, ref float velocity, float target, float frequency, float damping, float dt)
        {
            var f = Mathf.Max(1f, frequency);
            // Damping below 1 lets the value overshoot slightly before it settles. Velocity is
            // updated before position, which keeps the step stable at the clamped frequencies.
            var acceleration = (target - current) * f * f - 2f * damping * f * velocity;
            velocity += acceleration * dt;
            return current + velocity * dt;
        }

        // Pop-in scale over the appear duration with a slight wobble; once the
        // timer runs out the ghost rests at its own pose.
        private static float CurrentScale()
        {
            // The 0.01 floor avoids dividing by zero when the configured duration is 0.
            var duration = Mathf.Max(0.01f, SolneDexPlugin.ItemAppearDuration.Value);
            if (_spawnTimer >= duration)
                return 1f;
            var progress = Mathf.Clamp01(_spawnTimer / duration);
            var pop = SolneDexPlugin.PopScale(progress, 0.88f);
            // The sine adds up to 0.025 at mid-animation and falls back to 0 at both ends.
            var releaseWobble = Mathf.Sin(progress * Mathf.PI) * 0.025f;
            return pop + releaseWobble;
        }

        internal static void Restore()
        {
            if (_current != null && _applied)
            {
                _current.transform.localScale = _baseScale;
                _current.transform.localRotation = _baseRotation;
            }
            // The spring state is cleared even when no ghost is held, so the next adoption starts
            // from rest.
            _applied = false;
            _physicsOffset = Vector2.zero;
            _physicsVelocity = Vector2.zero;
            _rotation = 0f;
            _rotationVelocity = 0f;
        }
    }

    // Picks up the drag ghost whenever the game sets up or clears the dragged
    // item.
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    internal static class SmoothUIDragSetupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            DragAnimationSystem.NotifySetup(__instance);
        }
    }
}
