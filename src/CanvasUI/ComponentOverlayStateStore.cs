using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Keyed by Grasshopper component <see cref="System.Guid"/>.
    /// Safe to call from any thread; canvas refresh is marshalled to the main thread.
    /// </summary>
    public static class ComponentOverlayStateStore
    {
        // ConcurrentDictionary because writes may land on any thread.
        private static readonly ConcurrentDictionary<Guid, ComponentOverlayState> _states = new();

        public static bool IsEmpty => _states.IsEmpty;

        /// <summary>
        /// True only while some entry has a deadline that has not yet passed; entries with no
        /// deadline or already expired do not count.
        /// </summary>
        public static bool HasExpiring
        {
            get
            {
                foreach (var s in _states.Values)
                {
                    if (s.ExpiresAt.HasValue && !s.IsExpired) return true;
                }
                return false;
            }
        }

        public static void Set(Guid id, ComponentOverlayState state)
        {
            _states[id] = state;
            // Every mutation requests a repaint so the overlay change shows even though the
            // document itself did not change.
            TriggerRepaint();
        }

        public static void Set(IEnumerable<Guid> ids, ComponentOverlayState state)
        {
            foreach (var id in ids)
                _states[id] = state;
            TriggerRepaint();
        }

        public static void Clear(Guid id)
        {
            _states.TryRemove(id, out _);
            TriggerRepaint();
        }

        public static void Clear(IEnumerable<Guid> ids)
        {
            // A null sequence is treated as empty, but a repaint is still requested.
            foreach (var id in ids ?? Enumerable.Empty<Guid>())
            {
                _states.TryRemove(id, out _);
            }
            TriggerRepaint();
        }

        public static void ClearAll()
        {
            _states.Clear();
            TriggerRepaint();
        }

        public static bool TryGet(Guid id, out ComponentOverlayState state)
        {
            return _states.TryGetValue(id, out state);
        }

        public static void PurgeExpired()
        {
            // Snapshot the keys so removal during the walk does not depend on live enumeration; the
            // remove matches the expired state itself, so an entry replaced since the check stays.
            foreach (var key in _states.Keys.ToArray())
            {
                if (_states.TryGetValue(key, out var s) && s.IsExpired)
                    ((ICollection<KeyValuePair<Guid, ComponentOverlayState>>)_states).Remove(new KeyValuePair<Guid, ComponentOverlayState>(key, s));
            }
        }

        private static void TriggerRepaint()
        {
            // Runs on the UI thread when an Eto application exists, otherwise inline on the
            // caller's thread.
            void RefreshCanvas()
            {
                GH_Canvas canvas = Instances.ActiveCanvas;
                // No active canvas means nothing to repaint; the stored state still applies on the
                // next paint.
                if (canvas == null)
                {
                    return;
                }

                // Tagging a component outline doesn't change the document, so no solution runs.
                // Request a regen in addition to the repaint.
                try { canvas.ScheduleRegen(0); } catch { }
                try { canvas.Refresh(); } catch { }
            }

            try
            {
                if (Application.Instance != null)
                {
                    Application.Instance.AsyncInvoke(RefreshCanvas);
                }
                else
                {
                    RefreshCanvas();
                }
            }
            catch
            {
                // Never let a repaint trigger break the caller.
            }
        }
    }

    public sealed class ComponentOverlayState
    {
        public OverlayTag Tag { get; }
        public DateTime? ExpiresAt { get; }

        public ComponentOverlayState(OverlayTag tag, TimeSpan? duration = null)
        {
            Tag = tag;
            // The deadline is fixed at construction in UTC, e.g. a 5 second duration created at
            // 12:00:00 expires after 12:00:05. A null duration never expires.
            ExpiresAt = duration.HasValue ? DateTime.UtcNow + duration.Value : null;
        }

        /// <summary>
        /// Strictly after the deadline, so a state is still live at the exact instant it expires.
        /// </summary>
        public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value;
    }
}
