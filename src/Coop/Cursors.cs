using UnityEngine;

namespace PapersCoop.Coop
{
    /// <summary>
    /// Collision bodies for the two players' cursors, one per player. Each
    /// machine runs the same bodies off the same inputs.
    ///
    /// A hit stuns the cursor for a moment and knocks it away. A hard enough
    /// knock also loosens the grip: the held item is released and slides off
    /// in the direction of the hit.
    /// </summary>
    internal static class Cursors
    {
        /// <summary>Hit radius in game pixels -- both figures are this circle.</summary>
        public const float Radius = 7f;

        /// <summary>
        /// Fixed tick length rather than frame time, so both machines advance the bodies by
        /// identical steps.
        /// </summary>
        const float Dt = 1f / 60f;
        const float MaxSpeed = 2600f; // px/s
        /// <summary>Stun time per unit of knock-back speed.</summary>
        const float StunPerSpeed = 1f / 520f;
        /// <summary>
        /// Stun reaches this cap at a knock of 1248 px/s (2.4 * 520), just under MaxKnock.
        /// </summary>
        const float MaxStun = 2.4f;
        /// <summary>Knock-back speed above which a held item is dropped.</summary>
        const float DropSpeed = 300f;
        /// <summary>Knock-back speed given per unit of the other body's
        /// closing speed along the contact normal.</summary>
        const float Knock = 1.35f;
        const float MaxKnock = 1300f;
        /// <summary>
        /// Per-tick velocity factor while stunned: after 60 ticks (one second) about 6% of the
        /// speed is left.
        /// </summary>
        const float Friction = 0.955f;
        /// <summary>
        /// Share of the speed kept when a stunned body rebounds off a screen edge.
        /// </summary>
        const float Bounce = 0.72f;
        /// <summary>Seconds a stunned figure spends pulling back to the hand.</summary>
        const float Recover = 0.35f;

        public struct Body
        {
            public float x, y, vx, vy;
            /// <summary>Position at the start of the tick.</summary>
            public float px, py;
            public float stun;
            public float stunMax;
            public float recover;
            /// <summary>The current knock-back loosened this figure's grip.</summary>
            public bool dropping;
            public bool init;
            public float hitFlash;
        }

        /// <summary>
        /// Indexed by player, 0 and 1, matching the hands passed to Step.
        /// </summary>
        public static readonly Body[] bodies = new Body[2];
        /// <summary>
        /// Item each player's knock released, or null; Slide moves it until the glide ends.
        /// </summary>
        static readonly play.day.booth.DeskItem[] flying = new play.day.booth.DeskItem[2];
        static readonly float[] flyVx = new float[2], flyVy = new float[2];
        static readonly int[] flyFrames = new int[2];

        /// <summary>Contacts resolved since the last Reset.</summary>
        public static int Hits { get; private set; }

        /// <summary>Clears both bodies, the sliding items and the hit count.</summary>
        public static void Reset()
        {
            for (int i = 0; i < 2; i++)
            {
                bodies[i] = default(Body);
                flying[i] = null;
                flyFrames[i] = 0;
            }
            Hits = 0;
        }

        static float W { get { return Lockstep.GameWidth; } }
        static float H { get { return Lockstep.GameHeight; } }

        /// <summary>Advances both bodies one tick and writes their positions
        /// back into the hands in place.</summary>
        public static void Step(ref Lockstep.In a, ref Lockstep.In b, app.ent.Input input)
        {
            // Items knocked loose slide from the next tick on: in the knock's own tick the game
            // still holds them.
            Slide(0);
            Slide(1);
            // Both bodies move before Collide, which needs each body's start (px, py) and end
            // position for this tick.
            Move(0, ref a);
            Move(1, ref b);
            Collide(input);
            // Hands are written only after collision has adjusted the positions.
            Output(0, ref a);
            Output(1, ref b);
        }

        static void Move(int i, ref Lockstep.In hand)
        {
            ref Body m = ref bodies[i];
            // First tick snaps to the hand so the swept test does not see a jump from the origin.
            if (!m.init) { m.x = hand.x; m.y = hand.y; m.init = true; }
            m.px = m.x; m.py = m.y;
            if (m.hitFlash > 0f) m.hitFlash -= Dt;
            // A stunned body ignores its hand and coasts on its own velocity.
            if (m.stun > 0f)
            {
                m.stun -= Dt;
                m.x += m.vx * Dt; m.y += m.vy * Dt;
                m.vx *= Friction; m.vy *= Friction;
                // Mirror back across the edge: with x = -5 the body lands at 5 and its speed
                // reverses, scaled by Bounce.
                if (m.x < 0f) { m.x = -m.x; m.vx = -m.vx * Bounce; }
                if (m.x > W) { m.x = 2 * W - m.x; m.vx = -m.vx * Bounce; }
                if (m.y < 0f) { m.y = -m.y; m.vy = -m.vy * Bounce; }
                if (m.y > H) { m.y = 2 * H - m.y; m.vy = -m.vy * Bounce; }
                // Stun over: start the pull back to the hand, and the grip returns, so hand.down
                // passes through again.
                if (m.stun <= 0f) { m.recover = Recover; m.dropping = false; }
                return;
            }
            // After a stun, ease back toward the hand over the recover time.
            float mPx = m.x, mPy = m.y;
            if (m.recover > 0f)
            {
                m.recover -= Dt;
                // k grows from 0 to 1 as recover runs out, and k * k eases in. The 0.12 floor
                // still closes 12% of the gap per tick early on; the last tick uses k = 1 and
                // lands on the hand.
                float k = m.recover <= 0f ? 1f : 1f - Mathf.Clamp01(m.recover / Recover);
                m.x += (hand.x - m.x) * Mathf.Max(0.12f, k * k);
                m.y += (hand.y - m.y) * Mathf.Max(0.12f, k * k);
                if (m.recover <= 0f || (Mathf.Abs(hand.x - m.x) < 1.0f && Mathf.Abs(hand.y - m.y) < 1.0f)) m.recover = 0f;
            }
            else { m.x = hand.x; m.y = hand.y; }
            // Velocity comes from this tick's actual displacement, so a hand jump of 100 px (6000
            // px/s) is clamped to 2600.
            m.vx = Mathf.Clamp((m.x - mPx) / Dt, -MaxSpeed, MaxSpeed);
            m.vy = Mathf.Clamp((m.y - mPy) / Dt, -MaxSpeed, MaxSpeed);
        }

        static void Collide(app.ent.Input input)
        {
            ref Body a = ref bodies[0];
            ref Body b = ref bodies[1];
            if (!a.init || !b.init) return;

            float sep = 2f * Radius;
            // B relative to A at the start and at the end of the tick, and the
            // relative displacement between them.
            float rx = b.px - a.px, ry = b.py - a.py;
            float ex = b.x - a.x, ey = b.y - a.y;
            float drx = ex - rx, dry = ey - ry;
            float drr = drx * drx + dry * dry;

            // Closest approach along the tick's relative motion.
            float t = drr > 1e-6f ? Mathf.Clamp01(-(rx * drx + ry * dry) / drr) : 1f;
            float cx = rx + drx * t, cy = ry + dry * t;
            // The sweep catches cursors that pass through each other within a single tick.
            if (cx * cx + cy * cy >= sep * sep) return;

            // Already overlapping at the start: use the end positions instead.
            if (!(rx * rx + ry * ry < sep * sep))
            {
                // Apart at the start: take the first point of contact, the
                // smaller root of |r + d*t|^2 = sep^2.
                float A = drr, B = 2f * (rx * drx + ry * dry), C = rx * rx + ry * ry - sep * sep;
                float disc = B * B - 4f * A * C;
                float root = (disc > 0f && A > 1e-6f) ? (-B - Mathf.Sqrt(disc)) / (2f * A) : t;
                cx = rx + drx * Mathf.Clamp01(root);
                cy = ry + dry * Mathf.Clamp01(root);
            }
            else
            {
                cx = ex;
                cy = ey;
            }

            float d = Mathf.Sqrt(cx * cx + cy * cy);
            float nx, ny;
            // Centres coincide: take the normal against the relative motion, or +x when neither
            // moved.
            if (d < 0.001f)
            {
                float moved = Mathf.Sqrt(drr);
                if (moved < 0.001f) { nx = 1f; ny = 0f; }
                else { nx = -drx / moved; ny = -dry / moved; }
                d = 0.001f;
            }
            else { nx = cx / d; ny = cy / d; }
            float dist = Mathf.Sqrt(ex * ex + ey * ey);

            // approach is A's speed toward B along the normal, recede B's speed toward A. A
            // non-positive sum means they are parting, which only pushes apart.
            float approach = a.vx * nx + a.vy * ny;
            float recede = -(b.vx * nx + b.vy * ny);
            if (approach + recede <= 0f) { if (dist < sep) Separate(ref a, ref b, nx, ny, sep - dist); return; }

            // Each body is knocked mainly by the other's closing speed. Example: A at 1000 toward
            // a still B gives B 1350 (capped to 1300) and A 120.
            float aKnock = Mathf.Max(0f, approach) * Knock + Mathf.Max(0f, recede) * 0.12f;
            float bKnock = Mathf.Max(0f, recede) * Knock + Mathf.Max(0f, approach) * 0.12f;
            Hit(0, ref a, -nx, -ny, bKnock, input);
            Hit(1, ref b, nx, ny, aKnock, input);
            // When only one body is stunned, it is placed exactly one separation away, so the
            // other stays on its hand.
            if (a.stun > 0f && b.stun <= 0f) { a.x = b.x - nx * sep; a.y = b.y - ny * sep; }
            else if (b.stun > 0f && a.stun <= 0f) { b.x = a.x + nx * sep; b.y = a.y + ny * sep; }
            Hits++;
        }

        static void Separate(ref Body a, ref Body b, float nx, float ny, float overlap)
        {
            bool aStunned = a.stun > 0f, bStunned = b.stun > 0f;
            // The stunned body takes the whole push; both stunned share it. With neither stunned
            // both stay on their hands.
            float share = aStunned && !bStunned ? 1f : (!aStunned && bStunned ? 0f : 0.5f);
            if (!aStunned && !bStunned) return;
            a.x -= nx * overlap * share; a.y -= ny * overlap * share;
            b.x += nx * overlap * (1f - share); b.y += ny * overlap * (1f - share);
        }

        static void Hit(int i, ref Body c, float nx, float ny, float speed, app.ent.Input input)
        {
            // Knocks under 40 px/s leave this body untouched, though Collide still counts the
            // contact.
            if (speed < 40f) return;
            speed = Mathf.Min(speed, MaxKnock);
            // Keep part of the existing velocity: more of it while already stunned.
            float damp = c.stun > 0f ? 0.5f : 0.15f;
            c.vx = c.vx * damp + nx * speed;
            c.vy = c.vy * damp + ny * speed;
            float stun = Mathf.Min(MaxStun, speed * StunPerSpeed);
            // A weaker hit never shortens a stun already running.
            if (stun > c.stun) { c.stun = stun; c.stunMax = stun; }
            c.recover = 0f;
            c.hitFlash = 0.25f;

            // One release per knock; dropping clears only when the stun ends.
            if (speed >= DropSpeed && !c.dropping)
            {
                c.dropping = true;
                var held = Held(input, i);
                if (held != null)
                {
                    flying[i] = held;
                    // The item starts at 35% of the knock: 1300 px/s gives 455 px/s, which glides
                    // about 73 px in 30 ticks at 0.9 decay.
                    flyVx[i] = nx * speed * Recover;
                    flyVy[i] = ny * speed * Recover;
                    flyFrames[i] = 30;
                }
            }
        }

        static void Output(int i, ref Lockstep.In hand)
        {
            ref Body m = ref bodies[i];
            hand.x = m.x;
            hand.y = m.y;
            // While the grip is loosened the hand is reported as up, even if the player holds it
            // down.
            if (m.dropping) hand.down = false;
        }

        /// <summary>Moves a released item along a short, slowing glide for up
        /// to 30 ticks, or until it is picked up again.</summary>
        static void Slide(int i)
        {
            var item = flying[i];
            if (item == null) return;
            // Ends after 30 ticks, or as soon as the item is dragged again.
            if (flyFrames[i]-- <= 0 || item.dragging) { flying[i] = null; return; }
            var pos = item.pos;
            if (pos == null) { flying[i] = null; return; }
            pos.x += flyVx[i] * Dt;
            pos.y += flyVy[i] * Dt;
            flyVx[i] *= 0.9f;
            flyVy[i] *= 0.9f;
        }

        /// <summary>The item this player is currently dragging, or null.</summary>
        public static play.day.booth.DeskItem Held(app.ent.Input input, int i)
        {
            var pointers = input?.pointers;
            if (pointers == null || i >= pointers.length) return null;
            var p = pointers.__a[i]?.TryCast<app.ent.Pointer>();
            if (p == null || !p.down) return null;
            // The captured entity may be a child of the item, so walk up to the nearest DeskItem.
            for (var e = p.capturingEnt; e != null; e = e.parent)
            {
                var item = e.TryCast<play.day.booth.DeskItem>();
                if (item != null) return item;
            }
            return null;
        }
    }
}
