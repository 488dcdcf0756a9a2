/*
 * Animates inventory slot visuals when an item appears, moves, changes stack size, or changes
 * equipped or queued status, using short scale, tilt and position offsets on each slot's child
 * transforms. Each InventoryGrid gets a context that is bound to an Inventory, and that
 * inventory's m_onChanged marks the context dirty. CaptureGrid then refreshes a dirty grid by
 * comparing the inventory's items with the grid's element list, and it starts animations by adding
 * slot states to the Active list. Tick advances the timers of active states each frame and writes
 * offsets relative to captured baselines. RestoreState puts the baselines back, or adopts values
 * changed elsewhere. Active, Occupied and context.States remove entries by swapping in the last
 * one, with each state storing its own index.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SolneDex
{
    // Small status feedback for equipping and quick-use queues.
    internal static class ItemAnimationSystem
    {
        /// <summary>
        /// Records where and when an item was dropped in world space, keyed by the item object. If
        /// that same object shows up in a slot within half a second during the next refresh, its
        /// slot animation starts from this point.
        /// </summary>
        internal static void NotifyDropped(ItemDrop.ItemData item, Vector3 world)
        {
            // Bounded: a drop that never lands in a slot must not leak
            if (Dropped.Count > 16) Dropped.Clear();
            // This overwrites any earlier record for the same item, and it uses the unscaled clock
            // that UpdateItemState later compares against.
            Dropped[item] = new DropRecord { World = world, Time = Time.unscaledTime };
        }
        /// <summary>
        /// Points a grid's context at the inventory it listens to. Rebinding first unhooks the
        /// previous inventory's handler, so an old inventory stops marking this grid dirty.
        /// </summary>
        internal static void BindGrid(InventoryGrid grid, Inventory inventory)
        {
            if (grid == null) return;

            GridContext context = GetOrCreateContext(grid);
            // Binding the same inventory again returns here, so the handler is never subscribed
            // twice.
            if (context.Inventory == inventory) return;
            if (context.Inventory != null && context.ChangedHandler != null)
                context.Inventory.m_onChanged -= context.ChangedHandler;

            context.Inventory = inventory;
            // Any change of inventory, including to null, forces the next CaptureGrid to rebuild
            // the slot-to-item map.
            context.Dirty = true;
            if (inventory != null)
            {
                // The closure captures the grid rather than the context. MarkDirty looks the
                // context up again, so after UnregisterGrid removes it a late event does nothing.
                context.ChangedHandler = () => { MarkDirty(grid); };
                inventory.m_onChanged += context.ChangedHandler;
            }
            else
            {
                context.ChangedHandler = null;
            }
        }
        /// <summary>
        /// Creates the per-slot state the first time an element is seen, and ignores elements that
        /// have no InventoryGrid parent. Child transform baselines are read in CreateState at this
        /// moment. ContextIndex stores the state's position in context.States so RemoveState can
        /// swap-remove it.
        /// </summary>
        internal static void RegisterElement(InventoryElement element)
        {
            if (element == null || States.ContainsKey(element)) return;
            InventoryGrid grid = element.GetComponentInParent<InventoryGrid>();
            if (grid == null) return;
            GridContext context = GetOrCreateContext(grid);
            ItemState state = CreateState(grid, element);
            state.Context = context;
            state.ContextIndex = context.States.Count;
            States.Add(element, state);
            context.States.Add(state);
            context.Dirty = true;
            SlotAnimationSystem.RegisterElement(element, grid);

            // An existing lifecycle component is reused, so registering an element again after it
            // was removed does not stack components.
            var lifecycle = element.GetComponent<SmoothUIElementLifecycle>();
            if (lifecycle == null) lifecycle = element.gameObject.AddComponent<SmoothUIElementLifecycle>();
            lifecycle.Bind(element);
        }
        /// <summary>
        /// On first sight of a grid, adds a context and attaches a lifecycle component to it. A new
        /// context starts with Dirty true, so the first CaptureGrid performs a full refresh.
        /// </summary>
        private static GridContext GetOrCreateContext(InventoryGrid grid)
        {
            GridContext context;
            if (Grids.TryGetValue(grid, out context)) return context;

            context = new GridContext { Grid = grid };
            Grids.Add(grid, context);
            var lifecycle = grid.GetComponent<SmoothUIGridLifecycle>();
            if (lifecycle == null) lifecycle = grid.gameObject.AddComponent<SmoothUIGridLifecycle>();
            lifecycle.Bind(grid);
            return context;
        }
        /// <summary>
        /// Only sets a flag; the diff waits for CaptureGrid. Several m_onChanged events between
        /// captures therefore cost a single refresh.
        /// </summary>
        private static void MarkDirty(InventoryGrid grid)
        {
            GridContext context;
            if (grid != null && Grids.TryGetValue(grid, out context)) context.Dirty = true;
        }
        // Drag cleanup rebuilds visuals; release transient drag transforms first.
        internal static void RestoreGrid(InventoryGrid grid)
        {
            // RestoreState does not deactivate anything, so matching states stay in Active. Tick
            // keeps animating them next frame from the baselines that the rebuild left behind.
            if (grid == null || Active.Count == 0) return;
            for (int i = 0; i < Active.Count; i++)
            {
                ItemState state = Active[i];
                if (state.Grid == grid) RestoreState(state);
            }
        }
        // Makes old element identities/baselines valid before a size change moves items.
        internal static void CaptureGrid(InventoryGrid grid)
        {
            GridContext context;
            if (grid == null || !Grids.TryGetValue(grid, out context)) return;
            // Refreshing first ensures the Active states belong to the current items, and any
            // moves started by this refresh are included before baselines are retaken.
            if (context.Dirty) RefreshGrid(context);
            if (Active.Count == 0) return;
            for (int i = 0; i < Active.Count; i++)
            {
                ItemState state = Active[i];
                // CaptureBaselines takes the current local transforms as the new baselines and
                // clears Applied, so a later RestoreState will not rewind them.
                if (state.Grid == grid && state.Element != null) CaptureBaselines(state);
            }
        }
        /// <summary>
        /// Steps: bump the generation; snapshot where moving items are currently drawn; collect the
        /// items present now; collect items this grid held that have vanished; map each item to its
        /// element by grid position and update that slot; then clear every slot state not touched
        /// in this pass.
        /// </summary>
        private static void RefreshGrid(GridContext context)
        {
            // Cleared before the early returns, so a missing inventory or element list does not
            // retry on every capture until the next inventory change.
            context.Dirty = false;
            // Falls back to the grid's own inventory when no inventory was bound.
            Inventory inventory = context.Inventory ?? context.Grid.GetInventory();
            if (inventory == null) return;
            List<InventoryElement> elements;
            // The element list is read by reflection; if that throws, this refresh is skipped.
            try { elements = Elements(context.Grid); } catch { return; }
            if (elements == null) return;

            // Every state touched in this pass is stamped with this number, and states left with
            // an older number at the end no longer hold an item.
            int generation = ++context.Generation;
            InFlight.Clear();
            // The 0.01 floor prevents a division by zero when the configured duration is 0.
            float travel = Mathf.Max(0.01f, SolneDexPlugin.ItemMoveDuration.Value);
            for (int i = 0; i < context.Occupied.Count; i++)
            {
                ItemState state = context.Occupied[i];
                if (state == null || state.Item == null || state.Element == null || state.MoveTimer >= travel) continue;
                float easing = SolneDexPlugin.EaseOutCubic(Mathf.Clamp01(state.MoveTimer / travel));
                Vector3 current = GetPrimaryWorld(state);
                // Reconstructs the drawn position of a mid-move item. At easing 0.25, the point
                // lies three quarters of the way from current back toward MoveFromWorld.
                InFlight[state.Item] = current + (state.MoveFromWorld - current) * (1f - easing);
            }
            // Example: with width 8, an item at grid position (3,2) maps to element index 2*8+3 =
            // 19.
            int width = Mathf.Max(1, inventory.GetWidth()); float now = Time.unscaledTime;
            List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
            Present.Clear();
            for (int i = 0; i < allItems.Count; i++)
                if (allItems[i] != null) Present.Add(allItems[i]);
            Gone.Clear();
            for (int i = 0; i < context.Occupied.Count; i++)
            {
                ItemState state = context.Occupied[i];
                ItemDrop.ItemData item = state?.Item;
                // Gone lists items that this grid showed and that are no longer in the inventory,
                // but only those with a position record. TakeTwin may pair a newly seen item with
                // one of them and reuse its old position.
                if (item != null && !Present.Contains(item) && LastPositions.ContainsKey(item)) Gone.Add(item);
            }
            for (int i = 0; i < allItems.Count; i++)
            {
                ItemDrop.ItemData item = allItems[i];
                if (item == null) continue;
                int index = item.m_gridPos.y * width + item.m_gridPos.x;
                if (index < 0 || index >= elements.Count) continue;
                InventoryElement element = elements[index];
                if (element == null) continue;
                ItemState state;
                if (!States.TryGetValue(element, out state))
                {
                    // Unregistered elements are registered on demand. If that fails because the
                    // element has no parent grid, the item is skipped.
                    RegisterElement(element);
                    if (!States.TryGetValue(element, out state)) continue;
                }
                state.Generation = generation; state.Grid = context.Grid;
                UpdateItemState(state, element, item, now, context.Grid, index);
            }
            // Iterates backward because ClearItemState swap-removes from Occupied. The entry moved
            // into index i comes from a higher index that was already checked.
            for (int i = context.Occupied.Count - 1; i >= 0; i--)
            {
                ItemState state = context.Occupied[i];
                if (state == null || state.Element == null || state.Generation != generation)
                    ClearItemState(state);
            }
            // Unmatched Gone entries are discarded, and both scratch collections are emptied so
            // they hold no item references between refreshes.
            Gone.Clear(); Present.Clear();
            PruneOldPositions(now);
        }
        /// <summary>
        /// A different item object in this slot resets the status fields and picks a start point
        /// for the move. Later sources override earlier ones: last position of the twin or the item
        /// itself, then its in-flight point, then a drop within 0.5 s. If the start point is
        /// farther than one unit from the slot, the item moves; otherwise it pops in. The same item
        /// instead compares stack, equip and queue against the last snapshot. Both paths refresh
        /// LastPositions.
        /// </summary>
        private static void UpdateItemState(ItemState state, InventoryElement element, ItemDrop.ItemData item, float now, InventoryGrid grid, int index)
        {
            int stack = item.m_stack;
            if (!ReferenceEquals(item, state.Item))
            {
                QueuedStates.Remove(state);
                state.StackDirection = 0;
                state.Queued = false;
                ItemDrop.ItemData old = state.Item; ItemState owner;
                // The old item's mapping is removed only if it still points here, because another
                // slot processed earlier in this pass may already own that item.
                if (old != null && ItemStates.TryGetValue(old, out owner) && ReferenceEquals(owner, state)) ItemStates.Remove(old);
                state.Item = item; ItemStates[item] = state; EnsureOccupied(state); state.Stack = stack;
                // 999 marks a timer as finished, far beyond any duration, so only the effect
                // chosen below plays.
                state.PulseTimer = 999f; state.EquipTimer = 999f; state.QueueTimer = 999f;
                state.Equipped = item.m_equipped;
                state.Queued = element.m_queued != null && element.m_queued.enabled;
                if (state.Queued) QueuedStates.Add(state);
                state.HasStatusSnapshot = true;
                Vector3 current = GetPrimaryWorld(state);
                Vector3 source = Vector3.zero; bool move = false;
                // A twin is sought only for items with no position history of their own. TakeTwin
                // removes it from Gone, so two new items cannot share one source.
                ItemDrop.ItemData twin = LastPositions.ContainsKey(item) ? null : TakeTwin(item);
                Vector3 inFlight;
                // The twin's in-flight point is carried over, so the new object continues from
                // where the old one was drawn.
                if (twin != null && InFlight.TryGetValue(twin, out inFlight)) InFlight[item] = inFlight;
                PositionRecord rec;
                if (LastPositions.TryGetValue(twin ?? item, out rec))
                {
                    source = rec.World;
                    Vector3 slot;
                    // The live slot position is preferred over the recorded World when that grid
                    // and slot are still active.
                    if (TryGetSlotWorld(rec.Grid, rec.Index, out slot)) source = slot;
                    // A squared distance above 1 means more than one world unit apart; anything
                    // closer counts as staying in place.
                    move = (source - current).sqrMagnitude > 1f;
                }
                if (InFlight.TryGetValue(item, out inFlight)) { source = inFlight; move = (source - current).sqrMagnitude > 1f; }
                if (Dropped.TryGetValue(item, out DropRecord drop))
                {
                    Dropped.Remove(item);
                    // The drop record is consumed whether or not it is still within the 0.5 second
                    // window.
                    if (Time.unscaledTime - drop.Time < 0.5f) { source = drop.World; move = (source - current).sqrMagnitude > 1f; }
                }
                // A move suppresses the appear pop; otherwise the pop starts from zero and no move
                // plays.
                if (move) { state.MoveFromWorld = source; state.MoveTimer = 0f; state.AppearTimer = 999f; }
                else { state.MoveTimer = 999f; state.AppearTimer = 0f; }
                Activate(state);
            }
            else
            {
                if (stack != state.Stack)
                {
                    // Example: a stack going from 5 to 8 gives +1 and one going from 8 to 3 gives
                    // -1. Tick uses the sign to grow or shrink the amount label.
                    state.StackDirection = stack > state.Stack ? 1 : -1;
                    state.Stack = stack;
                    state.PulseTimer = 0f;
                    Activate(state);
                }
                bool equipped = item.m_equipped;
                if (state.HasStatusSnapshot && equipped != state.Equipped)
                {
                    state.Equipped = equipped;
                    state.EquipTimer = 0f;
                    Activate(state);
                }
                bool queued = element.m_queued != null && element.m_queued.enabled;
                if (state.HasStatusSnapshot && queued != state.Queued)
                {
                    state.Queued = queued;
                    state.QueueTimer = 0f;
                    Activate(state);
                    // Keeps QueuedStates in step, so NotifyAllQueuesCleared reaches every state
                    // currently shown as queued.
                    if (queued) QueuedStates.Add(state);
                    else QueuedStates.Remove(state);
                }
                state.HasStatusSnapshot = true;
            }
            PositionRecord record;
            if (!LastPositions.TryGetValue(item, out record))
            {
                record = new PositionRecord();
                LastPositions.Add(item, record);
            }
            // This is read through GetPrimaryWorld, so it includes any offset applied at this
            // moment. The grid and index stored alongside let TryGetSlotWorld look up the live
            // slot later.
            record.World = GetPrimaryWorld(state);
            record.LastSeen = now;
            record.Grid = grid;
            record.Index = index;
        }
        /// <summary>
        /// Matches on shared name, quality and variant, stopping at the first entry whose stack
        /// also matches; otherwise it takes the last match. Example: Gone holds A(10) and B(5). A
        /// new stack of 5 takes B, and a new stack of 7 also takes B as the last match.
        /// </summary>
        private static ItemDrop.ItemData TakeTwin(ItemDrop.ItemData item)
        {
            int found = -1;
            for (int i = 0; i < Gone.Count; i++)
            {
                ItemDrop.ItemData other = Gone[i];
                if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality || other.m_variant != item.m_variant) continue;
                found = i;
                if (other.m_stack == item.m_stack) break;
            }
            if (found < 0) return null;
            ItemDrop.ItemData result = Gone[found];
            Gone.RemoveAt(found);
            return result;
        }
        /// <summary>
        /// Returns false when the grid or element is inactive or the index is outside the element
        /// list. Otherwise it returns the world point where the slot draws its item.
        /// </summary>
        private static bool TryGetSlotWorld(InventoryGrid grid, int index, out Vector3 world)
        {
            world = Vector3.zero;
            if (grid == null || index < 0 || !grid.gameObject.activeInHierarchy) return false;
            List<InventoryElement> elements;
            // A reflection failure is treated as no slot.
            try { elements = Elements(grid); } catch { return false; }
            if (elements == null || index >= elements.Count) return false;
            InventoryElement element = elements[index];
            if (element == null || !element.gameObject.activeInHierarchy) return false;
            ItemState state;
            if (States.TryGetValue(element, out state) && state.Parts.Count > 0 &&
                element.m_icon != null && state.Parts[0].Transform == element.m_icon.transform)
            {
                // Part baselines are parent-relative. Report the element's pristine
                // rendering position instead of interpolating from the unanimated part.
                Transform iconTransform = element.m_icon.transform;
                world = iconTransform.parent != null
                    ? iconTransform.parent.TransformPoint(state.Parts[0].BasePosition)
                    : iconTransform.position;
                return true;
            }
            // Without a tracked icon part, this uses the icon's or the element's current world
            // position.
            world = element.m_icon != null ? element.m_icon.transform.position : element.transform.position;
            return true;
        }
        /// <summary>
        /// OccupiedIndex of 0 or above means the state is already listed. States without a context
        /// are never listed.
        /// </summary>
        private static void EnsureOccupied(ItemState state)
        {
            if (state.OccupiedIndex >= 0 || state.Context == null) return;
            state.OccupiedIndex = state.Context.Occupied.Count;
            state.Context.Occupied.Add(state);
        }
        /// <summary>
        /// Swap-remove: the last entry fills the freed index and its index is updated. Example:
        /// [A,B,C] minus A becomes [C,B] with C.OccupiedIndex 0. The order of the list is not kept.
        /// </summary>
        private static void RemoveOccupied(ItemState state)
        {
            GridContext context = state != null ? state.Context : null;
            if (context == null || state.OccupiedIndex < 0) return;
            int index = state.OccupiedIndex;
            int last = context.Occupied.Count - 1;
            if (index >= 0 && index <= last)
            {
                if (index != last)
                {
                    ItemState moved = context.Occupied[last];
                    context.Occupied[index] = moved;
                    moved.OccupiedIndex = index;
                }
                context.Occupied.RemoveAt(last);
            }
            state.OccupiedIndex = -1;
        }
        /// <summary>
        /// Returns a slot state to empty by restoring its transforms, stopping its animation,
        /// dropping its queue and ownership mappings and marking every timer finished. It stays
        /// registered to its element and context for reuse.
        /// </summary>
        private static void ClearItemState(ItemState state)
        {
            if (state == null) return;
            RestoreState(state);
            Deactivate(state);
            QueuedStates.Remove(state);
            ItemState owner;
            if (state.Item != null && ItemStates.TryGetValue(state.Item, out owner) && ReferenceEquals(owner, state))
                ItemStates.Remove(state.Item);
            state.Item = null;
            state.Stack = 0;
            state.StackDirection = 0;
            state.Equipped = false;
            state.Queued = false;
            state.HasStatusSnapshot = false;
            state.AppearTimer = 999f;
            state.MoveTimer = 999f;
            state.PulseTimer = 999f;
            state.EquipTimer = 999f;
            state.QueueTimer = 999f;
            RemoveOccupied(state);
        }
        internal static void UnregisterElement(InventoryElement element)
        {
            ItemState state;
            // ReferenceEquals bypasses Unity's destroyed-object equality, so a destroyed element
            // is still looked up and removed.
            if (ReferenceEquals(element, null) || !States.TryGetValue(element, out state)) return;
            RemoveState(state);
        }
        /// <summary>
        /// Full teardown: clears the item, detaches the state from States and the slot animation
        /// system, and swap-removes it from context.States as RemoveOccupied does for Occupied.
        /// </summary>
        private static void RemoveState(ItemState state)
        {
            if (state == null) return;
            ClearItemState(state);
            if (!ReferenceEquals(state.Element, null))
            {
                SlotAnimationSystem.UnregisterElement(state.Element);
                States.Remove(state.Element);
            }
            GridContext context = state.Context;
            if (context != null && state.ContextIndex >= 0)
            {
                int index = state.ContextIndex;
                int last = context.States.Count - 1;
                if (index >= 0 && index <= last)
                {
                    if (index != last)
                    {
                        ItemState moved = context.States[last];
                        context.States[index] = moved;
                        moved.ContextIndex = index;
                    }
                    context.States.RemoveAt(last);
                }
            }
            state.Context = null;
            state.ContextIndex = -1;
            state.Element = null;
        }
        /// <summary>
        /// The icon is added first, so when an element has one it becomes Parts[0], which Tick and
        /// TryGetSlotWorld read as the icon's baseline. Children that are missing are skipped by
        /// AddPart.
        /// </summary>
        private static ItemState CreateState(InventoryGrid grid, InventoryElement element)
        {
            var state = new ItemState { Grid = grid, Element = element };
            AddPart(state, element.m_icon != null ? element.m_icon.transform : null, PartKind.Icon);
            AddPart(state, element.m_amount != null ? element.m_amount.transform : null, PartKind.Amount);
            AddPart(state, element.m_quality != null ? element.m_quality.transform : null, PartKind.Other);
            AddPart(state, element.m_equiped != null ? element.m_equiped.transform : null, PartKind.EquipMarker);
            AddPart(state, element.m_queued != null ? element.m_queued.transform : null, PartKind.QueueMarker);
            AddPart(state, element.m_noteleport != null ? element.m_noteleport.transform : null, PartKind.Other);
            AddPart(state, element.m_food != null ? element.m_food.transform : null, PartKind.Other);
            AddPart(state, element.m_durability != null ? element.m_durability.transform : null, PartKind.Other);
            CaptureBaselines(state);
            return state;
        }
        private static void AddPart(ItemState state, Transform transform, PartKind kind)
        {
            if (transform == null) return;
            state.Parts.Add(new PartState
            {
                Transform = transform,
                Kind = kind,
                BasePosition = transform.localPosition,
                BaseScale = transform.localScale,
                BaseRotation = transform.localRotation
            });
        }
        /// <summary>
        /// Clearing Applied and the applied values leaves RestoreState nothing to undo for these
        /// parts.
        /// </summary>
        private static void CaptureBaselines(ItemState state)
        {
            for (int i = 0; i < state.Parts.Count; i++)
            {
                PartState part = state.Parts[i];
                if (part.Transform == null) continue;
                part.BasePosition = part.Transform.localPosition;
                part.BaseScale = part.Transform.localScale;
                part.BaseRotation = part.Transform.localRotation;
                part.Applied = false;
                part.AppliedPosition = Vector3.zero;
                part.AppliedScale = 1f;
                part.AppliedRotation = 0f;
            }
        }
        /// <summary>
        /// True while any slot state still has a running effect.
        /// </summary>
        internal static bool Busy { get { return Active.Count > 0; } }
        /// <summary>
        /// Runs once per frame. If animations are disabled in config, it restores and empties
        /// Active. For each active state it advances all five timers by Dt, multiplies the running
        /// effects into one scale, and computes the move offset. It applies the result and
        /// deactivates the state once every timer is past its duration.
        /// </summary>
        internal static void Tick()
        {
            if (!SolneDexPlugin.ItemAnimations.Value)
            {
                RestoreActive();
                return;
            }
            if (Active.Count == 0) return;
            float dt = SolneDexPlugin.Dt;
            float appear = Mathf.Max(0.01f, SolneDexPlugin.ItemAppearDuration.Value);
            float move = Mathf.Max(0.01f, SolneDexPlugin.ItemMoveDuration.Value);
            // Example: a StackPulseScale of 1.2 gives a pulse amount of 0.2. Values below 1 clamp
            // to 0, which disables the icon pulse.
            float pulseAmount = Mathf.Max(1f, SolneDexPlugin.StackPulseScale.Value) - 1f;
            // Iterates backward because DeactivateAt swap-removes from Active.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                ItemState state = Active[i];
                InventoryElement element = state.Element;
                if (element == null || state.Item == null || element.m_icon == null ||
                    !element.m_icon.enabled || !element.gameObject.activeInHierarchy)
                {
                    // A hidden, disabled or destroyed slot is restored and dropped from Active
                    // without finishing its timers.
                    RestoreState(state);
                    DeactivateAt(i);
                    continue;
                }
                state.AppearTimer += dt;
                state.MoveTimer += dt;
                state.PulseTimer += dt;
                state.EquipTimer += dt;
                state.QueueTimer += dt;
                float scale = 1f;
                float amountScale = 1f;
                float equipMarkerScale = 1f;
                float queueMarkerScale = 1f;
                float iconRotation = 0f;
                if (state.AppearTimer < appear)
                {
                    float t = state.AppearTimer / appear;
                    scale *= SolneDexPlugin.PopScale(t, 0.78f);
                }
                if (state.PulseTimer < 0.16f)
                {
                    float t = Mathf.Clamp01(state.PulseTimer / 0.16f);
                    float p = Mathf.Sin(t * Mathf.PI);
                    scale *= 1f + pulseAmount * p;
                    // A sine bump peaks halfway, at t 0.5 where p is 1. The amount label reaches
                    // up to 12 percent larger on an increase and 8 percent smaller on a decrease.
                    if (state.StackDirection < 0) amountScale *= 1f - 0.08f * p;
                    else amountScale *= 1f + 0.12f * p;
                }
                if (state.EquipTimer < 0.18f)
                {
                    float t = Mathf.Clamp01(state.EquipTimer / 0.18f);
                    float p = Mathf.Sin(t * Mathf.PI);
                    scale *= 1f + 0.035f * p;
                    // The icon tilts up to 2 degrees, negative on equip and positive on unequip,
                    // and returns to 0 when p returns to 0.
                    iconRotation += (state.Equipped ? -2f : 2f) * p;
                    if (state.Equipped) equipMarkerScale = SolneDexPlugin.PopScale(t, 0.65f);
                }
                if (state.QueueTimer < 0.18f)
                {
                    float t = Mathf.Clamp01(state.QueueTimer / 0.18f);
                    float p = Mathf.Sin(t * Mathf.PI);
                    scale *= 1f + 0.02f * p;
                    if (state.Queued) queueMarkerScale = SolneDexPlugin.PopScale(t, 0.68f);
                }
                Vector3 worldMove = Vector3.zero;
                if (state.MoveTimer < move)
                {
                    float raw = Mathf.Clamp01(state.MoveTimer / move);
                    float t = SolneDexPlugin.EaseOutCubic(raw);
                    // Measured from the icon's baseline, not its drawn position, which still
                    // carries last frame's offset.
                    Transform icon = element.m_icon.transform;
                    Vector3 current = icon.parent != null ? icon.parent.TransformPoint(state.Parts[0].BasePosition) : state.Parts[0].BasePosition;
                    // The offset starts at MoveFromWorld minus the baseline and eases to zero.
                    // Example: with the baseline at x=100 and the source at x=40, it is -60 at t=0
                    // and -30 at t=0.5.
                    worldMove = Vector3.LerpUnclamped(state.MoveFromWorld - current, Vector3.zero, t);
                    if (raw > 0.55f)
                    {
                        // Over the last 45 percent of the move a 4 percent landing bump plays. Raw
                        // 0.775 gives land 0.5 and a scale of 1.04.
                        float land = (raw - 0.55f) / 0.45f;
                        scale *= 1f + Mathf.Sin(land * Mathf.PI) * 0.04f;
                    }
                }
                ApplyState(state, scale, amountScale, equipMarkerScale, queueMarkerScale, iconRotation, worldMove);
                // Uses the same thresholds as the effects above, so a state stays active until all
                // five effects have finished.
                bool allDone = state.AppearTimer >= appear && state.MoveTimer >= move && state.PulseTimer >= 0.16f &&
                               state.EquipTimer >= 0.18f && state.QueueTimer >= 0.18f;
                if (allDone)
                {
                    // Restored before deactivation so the parts end exactly at their baselines.
                    RestoreState(state);
                    DeactivateAt(i);
                }
            }
        }
        /// <summary>
        /// Writes each part as baseline plus effect, converting the world move into the part's
        /// parent space. Only the icon rotates, the amount and marker parts get their own extra
        /// scale, and parts of kind Other use the shared scale alone.
        /// </summary>
        private static void ApplyState(ItemState state, float scale, float amountScale, float equipMarkerScale,
            float queueMarkerScale, float iconRotation, Vector3 worldMove)
        {
            // Parts that share a parent transform share the same world-to-local
            // conversion. Cache it per parent instead of recomputing it per part.
            bool movingActive = worldMove.sqrMagnitude > 0f;
            Transform cachedParent = null;
            Vector3 cachedMove = Vector3.zero;
            for (int i = 0; i < state.Parts.Count; i++)
            {
                PartState part = state.Parts[i];
                Transform transform = part.Transform;
                if (transform == null) continue;
                Vector3 localMove = Vector3.zero;
                if (movingActive)
                {
                    Transform parent = transform.parent;
                    // Only consecutive parts with the same parent reuse the cached conversion;
                    // alternating parents recompute it.
                    if (!ReferenceEquals(parent, cachedParent))
                    {
                        cachedParent = parent;
                        cachedMove = parent != null ? parent.InverseTransformVector(worldMove) : worldMove;
                    }
                    localMove = cachedMove;
                }
                float s = scale;
                float rotation = 0f;
                if (part.Kind == PartKind.Icon) rotation = iconRotation;
                else if (part.Kind == PartKind.Amount) s *= amountScale;
                else if (part.Kind == PartKind.EquipMarker) s *= equipMarkerScale;
                else if (part.Kind == PartKind.QueueMarker) s *= queueMarkerScale;
                transform.localPosition = part.BasePosition + localMove;
                transform.localScale = part.BaseScale * s;
                transform.localRotation = rotation != 0f
                    ? part.BaseRotation * Quaternion.Euler(0f, 0f, rotation)
                    : part.BaseRotation;
                // The values written here are kept so RestoreState can tell its own writes apart
                // from changes made elsewhere.
                part.AppliedPosition = localMove;
                part.AppliedScale = s;
                part.AppliedRotation = rotation;
                part.Applied = true;
            }
        }
        /// <summary>
        /// Returns the icon's drawn world position, which includes any applied offset. It falls
        /// back to the element's position, or zero without an element.
        /// </summary>
        private static Vector3 GetPrimaryWorld(ItemState state)
        {
            if (state.Element != null && state.Element.m_icon != null)
                return state.Element.m_icon.transform.position;
            return state.Element != null ? state.Element.transform.position : Vector3.zero;
        }
        /// <summary>
        /// Checks each channel on its own. A position within 0.03 units (squared 0.0009) and a
        /// rotation within 0.05 degrees of what ApplyState wrote count as unchanged and are rewound
        /// to the baseline.
        /// </summary>
        private static void RestoreState(ItemState state)
        {
            if (state == null) return;
            for (int i = 0; i < state.Parts.Count; i++)
            {
                PartState part = state.Parts[i];
                Transform transform = part.Transform;
                if (transform == null || !part.Applied) continue;
                Vector3 expectedPosition = part.BasePosition + part.AppliedPosition;
                Vector3 expectedScale = part.BaseScale * part.AppliedScale;
                Quaternion expectedRotation =
                    part.BaseRotation * Quaternion.Euler(0f, 0f, part.AppliedRotation);
                // If a native drag/rebuild mutated the transform, accept that new
                // native value as the baseline instead of snapping back stale geometry.
                if ((transform.localPosition - expectedPosition).sqrMagnitude < 0.0009f)
                    transform.localPosition = part.BasePosition;
                else part.BasePosition = transform.localPosition;

                if ((transform.localScale - expectedScale).sqrMagnitude < 0.0009f)
                    transform.localScale = part.BaseScale;
                else part.BaseScale = transform.localScale;

                if (Quaternion.Angle(transform.localRotation, expectedRotation) < 0.05f)
                    transform.localRotation = part.BaseRotation;
                else part.BaseRotation = transform.localRotation;
                part.Applied = false;
                part.AppliedPosition = Vector3.zero;
                part.AppliedScale = 1f;
                part.AppliedRotation = 0f;
            }
        }
        /// <summary>
        /// ActiveIndex of 0 or above means the state is already active, so repeated calls add it
        /// once.
        /// </summary>
        private static void Activate(ItemState state)
        {
            if (state.ActiveIndex >= 0) return;
            state.ActiveIndex = Active.Count;
            Active.Add(state);
            // Wake the driver's frame loop for the new activity.
            SmoothUIDriver.Wake();
        }
        private static void Deactivate(ItemState state)
        {
            if (state.ActiveIndex >= 0) DeactivateAt(state.ActiveIndex);
        }
        /// <summary>
        /// Swap-removes the entry at index, which must be a valid position in Active, and marks the
        /// removed state inactive.
        /// </summary>
        private static void DeactivateAt(int index)
        {
            int last = Active.Count - 1;
            ItemState removed = Active[index];
            if (index != last)
            {
                ItemState moved = Active[last];
                Active[index] = moved;
                moved.ActiveIndex = index;
            }
            Active.RemoveAt(last);
            removed.ActiveIndex = -1;
        }
        private static void RestoreActive()
        {
            // Iterates backward so the swap in DeactivateAt never moves an unvisited entry into an
            // index already passed.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                RestoreState(Active[i]);
                DeactivateAt(i);
            }
        }

        /// <summary>
        /// Only acts on items already mapped to a slot state. Unlike NotifyQueue, it replays the
        /// equip effect even when the status did not change.
        /// </summary>
        internal static void NotifyEquipment(ItemDrop.ItemData item, bool equipped)
        {
            ItemState state;
            if (item == null || !ItemStates.TryGetValue(item, out state)) return;
            state.Equipped = equipped;
            state.HasStatusSnapshot = true;
            state.EquipTimer = 0f;
            Activate(state);
        }
        internal static void NotifyQueue(ItemDrop.ItemData item, bool queued)
        {
            ItemState state;
            if (item == null || !ItemStates.TryGetValue(item, out state)) return;
            // A repeat of a recorded queue status is ignored.
            if (state.Queued == queued && state.HasStatusSnapshot) return;
            state.Queued = queued;
            state.HasStatusSnapshot = true;
            state.QueueTimer = 0f;
            Activate(state);
            if (queued) QueuedStates.Add(state);
            else QueuedStates.Remove(state);
        }
        /// <summary>
        /// Every queued slot plays its unqueue effect. The set is cleared after the loop because
        /// changing it during foreach would throw.
        /// </summary>
        internal static void NotifyAllQueuesCleared()
        {
            foreach (ItemState state in QueuedStates)
            {
                if (state == null) continue;
                state.Queued = false;
                state.HasStatusSnapshot = true;
                state.QueueTimer = 0f;
                Activate(state);
            }
            QueuedStates.Clear();
        }
        /// <summary>
        /// Only runs once 512 records exist. It drops records whose item no longer owns a slot
        /// state and was last seen more than 300 seconds ago; items still in a slot are kept
        /// regardless of age.
        /// </summary>
        private static void PruneOldPositions(float now)
        {
            if (LastPositions.Count < 512) return;
            DeadItems.Clear();
            foreach (KeyValuePair<ItemDrop.ItemData, PositionRecord> pair in LastPositions)
            {
                if (pair.Key == null || !ItemStates.ContainsKey(pair.Key))
                {
                    if (pair.Key == null || now - pair.Value.LastSeen > 300f)
                        DeadItems.Add(pair.Key);
                }
            }
            for (int i = 0; i < DeadItems.Count; i++) LastPositions.Remove(DeadItems[i]);
        }

        // Called when an InventoryGrid is destroyed: drop only that grid's state.
        internal static void UnregisterGrid(InventoryGrid grid)
        {
            GridContext context;
            if (ReferenceEquals(grid, null) || !Grids.TryGetValue(grid, out context)) return;
            if (context.Inventory != null && context.ChangedHandler != null)
                context.Inventory.m_onChanged -= context.ChangedHandler;
            // Iterates backward because RemoveState swap-removes from context.States.
            for (int i = context.States.Count - 1; i >= 0; i--) RemoveState(context.States[i]);
            Grids.Remove(grid);
        }

        // Releases transient transforms so native geometry stays authoritative.
        internal static void RestoreAll()
        {
            // Unlike Shutdown, this leaves every registration and grid binding in place.
            RestoreActive();
        }
        // Restores everything this system owns and forgets all tracked state.
        internal static void Shutdown()
        {
            // The loop below changes only each context's States list, not Grids, so enumerating
            // Grids stays valid.
            RestoreActive();
            foreach (KeyValuePair<InventoryGrid, GridContext> pair in Grids)
            {
                GridContext context = pair.Value;
                if (context.Inventory != null && context.ChangedHandler != null)
                    context.Inventory.m_onChanged -= context.ChangedHandler;
                for (int i = context.States.Count - 1; i >= 0; i--) RemoveState(context.States[i]);
            }
            States.Clear();
            Grids.Clear();
            ItemStates.Clear();
            QueuedStates.Clear(); LastPositions.Clear(); InFlight.Clear(); DeadItems.Clear();
        }

        /// <summary>
        /// A HarmonyLib field reference to the grid's private m_elements list. Callers wrap its use
        /// in try because the lookup can throw.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        // These are UnityEngine.Object-derived component references. Any `==` or Dictionary
        // operation can invoke Unity's fake-null comparison. Use reference identity instead
        // so destroyed element/grid wrappers are never resurrected from hash buckets.
        private sealed class RefComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly RefComparer<T> Instance = new RefComparer<T>();
            public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any override on the
            /// type.
            /// </summary>
            public int GetHashCode(T obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Maps each registered slot element to its state.
        /// </summary>
        private static readonly Dictionary<InventoryElement, ItemState> States = new Dictionary<InventoryElement, ItemState>(RefComparer<InventoryElement>.Instance);
        /// <summary>
        /// Maps each seen grid to its context.
        /// </summary>
        private static readonly Dictionary<InventoryGrid, GridContext> Grids = new Dictionary<InventoryGrid, GridContext>(RefComparer<InventoryGrid>.Instance);
        /// <summary>
        /// Last known world position, time, grid and slot index of each item, read when the item or
        /// a twin reappears.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, PositionRecord> LastPositions = new Dictionary<ItemDrop.ItemData, PositionRecord>(RefComparer<ItemDrop.ItemData>.Instance);
        /// <summary>
        /// Maps each item to the slot state currently showing it.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, ItemState> ItemStates = new Dictionary<ItemDrop.ItemData, ItemState>(RefComparer<ItemDrop.ItemData>.Instance);
        /// <summary>
        /// States with at least one running effect, each storing its own ActiveIndex.
        /// </summary>
        private static readonly List<ItemState> Active = new List<ItemState>();
        /// <summary>
        /// Pending drop points, consumed by the next refresh that finds the item in a slot.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, DropRecord> Dropped = new Dictionary<ItemDrop.ItemData, DropRecord>();
        /// <summary>
        /// Drawn positions of mid-move items, snapshotted at the start of each refresh.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Vector3> InFlight = new Dictionary<ItemDrop.ItemData, Vector3>(RefComparer<ItemDrop.ItemData>.Instance);
        /// <summary>
        /// States currently shown as queued, so clearing all queues reaches them without a scan.
        /// </summary>
        private static readonly HashSet<ItemState> QueuedStates = new HashSet<ItemState>();
        /// <summary>
        /// Scratch list for PruneOldPositions, since entries cannot be removed while LastPositions
        /// is enumerated.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> DeadItems = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Scratch collections that are filled and emptied within a single RefreshGrid.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Present = new HashSet<ItemDrop.ItemData>(RefComparer<ItemDrop.ItemData>.Instance);
        private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>();



        private struct DropRecord { internal Vector3 World; internal float Time; }
        private enum PartKind { Other, Icon, Amount, EquipMarker, QueueMarker }
        /// <summary>
        /// One animated child transform of a slot with its baseline local values. The Applied
        /// fields hold what ApplyState last added: a local offset, a scale multiplier and a
        /// z-rotation in degrees.
        /// </summary>
        private sealed class PartState
        {
            internal Transform Transform;
            internal PartKind Kind;
            internal Vector3 BasePosition;
            internal Vector3 BaseScale;
            internal Quaternion BaseRotation;
            internal Vector3 AppliedPosition;
            internal float AppliedScale = 1f;
            internal float AppliedRotation;
            internal bool Applied;
        }

        /// <summary>
        /// Per-slot state. The three index fields hold positions in context.States, Occupied and
        /// Active, with -1 meaning not listed. Generation is the last refresh that found an item
        /// here.
        /// </summary>
        private sealed class ItemState
        {
            internal InventoryGrid Grid;
            internal GridContext Context;
            internal int ContextIndex = -1;
            internal int OccupiedIndex = -1;
            internal InventoryElement Element;
            internal ItemDrop.ItemData Item;
            internal readonly List<PartState> Parts = new List<PartState>(8);
            internal int Stack, StackDirection;
            internal bool Equipped, Queued, HasStatusSnapshot;
            internal int Generation;
            /// <summary>
            /// World point that the move animation starts from.
            /// </summary>
            internal Vector3 MoveFromWorld;
            internal float AppearTimer = 999f, MoveTimer = 999f, PulseTimer = 999f, EquipTimer = 999f, QueueTimer = 999f;
            internal int ActiveIndex = -1;
        }

        /// <summary>
        /// Per-grid data. States holds every registered slot of the grid, and Occupied holds only
        /// those that currently show an item.
        /// </summary>
        private sealed class GridContext
        {
            internal InventoryGrid Grid;
            internal Inventory Inventory;
            internal Action ChangedHandler;
            /// <summary>
            /// Starts true, so a new context is refreshed on its first capture.
            /// </summary>
            internal bool Dirty = true;
            internal int Generation;
            internal readonly List<ItemState> States = new List<ItemState>();
            internal readonly List<ItemState> Occupied = new List<ItemState>();
        }

        /// <summary>
        /// A slot Index of -1 means no slot has been recorded yet.
        /// </summary>
        private sealed class PositionRecord
        {
            internal Vector3 World;
            internal float LastSeen;
            internal InventoryGrid Grid;
            internal int Index = -1;
        }
    }
}
