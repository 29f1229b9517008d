// A stand-in for Unity, not the engine: 2D bodies, colliders, joints and the queries and simple
// simulation over them, worked out from the colliders' shapes and places.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Models 2D rigid bodies and their circle, box and capsule colliders as rounded convex shapes,
    /// a core of one, two or four points widened by a radius, and answers distance, raycast,
    /// overlap and sweep queries by measuring those shapes against each other. Physics2D.Simulate
    /// moves kinematic bodies by their speeds. It gives dynamic ones gravity plus the forces and
    /// torques gathered since the last step, moves them, then for eight passes pulls joint ends
    /// together and pushes overlapping colliders apart by position. Afterwards it applies friction
    /// to pushed contacts and sets each dynamic body's speeds from how far it moved. Colliders are
    /// looked up anew through World.All on each call, a collider belongs to the Rigidbody2D that
    /// GetComponentInParent finds, and ignored pairs sit in one static set that Reset empties while
    /// restoring the default gravity.
    /// </summary>
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public enum CapsuleDirection2D { Vertical, Horizontal }

    public class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D(string name) { this.name = name; }

        public float friction { get; set; } = 0.4f;
        /// <summary>
        /// Never read by the simulation in this stub, so bodies do not bounce; Unity applies
        /// bounciness at contacts.
        /// </summary>
        public float bounciness { get; set; }
    }

    public struct ContactFilter2D
    {
        /// <summary>
        /// Only this field exists and only it is honoured when colliders are picked; Unity's filter
        /// can also limit results by layer mask, depth and normal angle.
        /// </summary>
        public bool useTriggers;
    }

    /// <summary>
    /// Unlike Unity's, this struct has no implicit conversion to bool and no fraction, rigidbody or
    /// transform members, so a hit has to be tested by its collider being non-null.
    /// </summary>
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct ColliderDistance2D
    {
        public bool isValid { get; internal set; }
        public float distance { get; internal set; }
        public Vector2 pointA { get; internal set; }
        public Vector2 pointB { get; internal set; }
        // Points from pointB to pointA's side: moving A along it by -distance parts the two.
        public Vector2 normal { get; internal set; }
    }

    public class Rigidbody2D : Component
    {
        private float? setInertia;
        internal Vector2 force;
        internal float torque;

        private RigidbodyType2D type;
        private Vector2 velocity;
        private float spin;

        // A static body has no speed: made static it stops, and a speed written to it does nothing.
        public RigidbodyType2D bodyType
        {
            get => type;
            set
            {
                type = value;
                if (value != RigidbodyType2D.Static) return;
                velocity = Vector2.zero;
                spin = 0f;
            }
        }

        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public bool freezeRotation { get; set; }

        public Vector2 linearVelocity
        {
            get => velocity;
            set { if (type != RigidbodyType2D.Static) velocity = value; }
        }

        // Degrees a second.
        public float angularVelocity
        {
            get => spin;
            set { if (type != RigidbodyType2D.Static) spin = value; }
        }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        // Degrees.
        public float rotation
        {
            get => transform.angle;
            set => transform.angle = value;
        }

        // Worked out from the attached colliders, each weighted by its area, unless set.
        public float inertia
        {
            get
            {
                if (setInertia.HasValue) return setInertia.Value;
                List<Collider2D> parts = new List<Collider2D>();
                GetAttachedColliders(parts);
                Vector2 centre = CentreOfMass(parts);
                float area = 0f, sum = 0f;
                foreach (Collider2D part in parts)
                {
                    Vector2 at = Transform.Turn(part.Centre() - position, -rotation) - centre;
                    area += part.Area();
                    sum += part.Area() * (part.SpreadSquared() + at.sqrMagnitude);
                }
                return area > 0f ? mass * sum / area : 0f;
            }
            set => setInertia = value;
        }

        public Vector2 worldCenterOfMass
        {
            get
            {
                List<Collider2D> parts = new List<Collider2D>();
                GetAttachedColliders(parts);
                return GetRelativePoint(CentreOfMass(parts));
            }
        }

        private Vector2 CentreOfMass(List<Collider2D> parts)
        {
            Vector2 sum = Vector2.zero;
            float area = 0f;
            foreach (Collider2D part in parts)
            {
                sum += Transform.Turn(part.Centre() - position, -rotation) * part.Area();
                area += part.Area();
            }
            return area > 0f ? sum / area : Vector2.zero;
        }

        public Vector2 GetRelativePoint(Vector2 relativePoint) => position + GetRelativeVector(relativePoint);
        public Vector2 GetRelativeVector(Vector2 relativeVector) => Transform.Turn(relativeVector, rotation);

        /// <summary>
        /// Unity's optional second argument choosing an impulse is absent. The force is only summed
        /// here, applied in the next Simulate divided by mass, and then cleared.
        /// </summary>
        public void AddForce(Vector2 force) => this.force += force;
        public void AddTorque(float torque) => this.torque += torque;

        public int GetAttachedColliders(List<Collider2D> results)
        {
            results.Clear();
            foreach (Collider2D part in World.All<Collider2D>())
            {
                if (part.enabled && part.attachedRigidbody == this) results.Add(part);
            }
            return results.Count;
        }

        // Sweeps the body's colliders along the direction, nearest hits first. Its own colliders
        // are never hit; one already touching is hit at distance 0.
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance)
        {
            List<Collider2D> own = new List<Collider2D>();
            GetAttachedColliders(own);
            direction = direction.normalized;
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D other in Physics2D.Candidates(contactFilter))
            {
                if (other.attachedRigidbody == this) continue;
                RaycastHit2D? first = null;
                foreach (Collider2D part in own)
                {
                    RaycastHit2D? hit = Sweep(part.Shape(), other, direction, distance);
                    if (hit.HasValue && (!first.HasValue || hit.Value.distance < first.Value.distance)) first = hit;
                }
                if (first.HasValue) hits.Add(first.Value);
            }
            return Physics2D.Fill(hits, results);
        }

        // Steps the shape forward by its gap to the other, which it can never overshoot.
        private static RaycastHit2D? Sweep(Shape shape, Collider2D other, Vector2 direction, float distance)
        {
            Shape target = other.Shape();
            float travelled = 0f;
            for (int i = 0; i < 64 && travelled <= distance; i++)
            {
                ColliderDistance2D gap = Shape.Distance(shape.Moved(direction * travelled), target);
                if (gap.distance <= 0.0005f)
                {
                    return new RaycastHit2D
                    {
                        collider = other, point = gap.pointB, normal = gap.normal, distance = travelled,
                    };
                }
                travelled += gap.distance;
            }
            return null;
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        internal abstract Shape Shape();
        internal abstract float Area();
        // The mean squared distance of the area from its centre.
        internal abstract float SpreadSquared();
        internal Vector2 Centre() => transform.TransformPoint(offset);
        internal float Friction => sharedMaterial != null ? sharedMaterial.friction : 0.4f;

        // Negative by the depth when the two overlap; pointA lies on this collider.
        public ColliderDistance2D Distance(Collider2D collider) => UnityEngine.Shape.Distance(Shape(), collider.Shape());

        // The point itself when it lies inside.
        public Vector2 ClosestPoint(Vector2 position)
        {
            ColliderDistance2D gap = UnityEngine.Shape.Distance(Shape(), UnityEngine.Shape.Round(position, 0f));
            return gap.distance <= 0f ? position : gap.pointA;
        }

        internal Vector2 Point(float x, float y) => transform.TransformPoint(offset + new Vector2(x, y));
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape Shape() => UnityEngine.Shape.Round(Centre(), radius);
        internal override float Area() => MathF.PI * radius * radius;
        internal override float SpreadSquared() => radius * radius / 2f;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        internal override Shape Shape()
        {
            float x = size.x / 2f, y = size.y / 2f;
            return new Shape(0f, Point(-x, -y), Point(x, -y), Point(x, y), Point(-x, y));
        }

        internal override float Area() => size.x * size.y;
        internal override float SpreadSquared() => size.sqrMagnitude / 12f;
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }

        // A segment along its length, rounded by half its width.
        internal override Shape Shape()
        {
            bool upright = direction == CapsuleDirection2D.Vertical;
            float radius = Mathf.Min(size.x, size.y) / 2f;
            float half = Mathf.Max(0f, (upright ? size.y : size.x) / 2f - radius);
            return upright
                ? new Shape(radius, Point(0f, -half), Point(0f, half))
                : new Shape(radius, Point(-half, 0f), Point(half, 0f));
        }

        internal override float Area() => size.x * size.y;
        internal override float SpreadSquared() => size.sqrMagnitude / 12f;
    }

    /// <summary>
    /// Only keeps the anchor on this body and the connected anchor on one point. Unity's hinge also
    /// offers angle limits, a motor and a break force, none of which exist here.
    /// </summary>
    public class HingeJoint2D : Behaviour
    {
        private bool configured;

        public Vector2 anchor { get; set; }
        public Vector2 connectedAnchor { get; set; }
        public Rigidbody2D connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }

        internal Rigidbody2D body => GetComponent<Rigidbody2D>();

        // The anchor's point on the connected body, or in the world without one.
        internal Vector2 Target() => connectedBody == null ? connectedAnchor : connectedBody.GetRelativePoint(connectedAnchor);

        // Moves both ends onto one point, each by its share.
        internal void Solve()
        {
            Rigidbody2D own = body;
            if (!enabled || own == null || own.bodyType != RigidbodyType2D.Dynamic) return;
            if (autoConfigureConnectedAnchor && !configured)
            {
                Vector2 at = own.GetRelativePoint(anchor);
                connectedAnchor = connectedBody == null ? at : (Vector2)connectedBody.transform.InverseTransformPoint(at);
                configured = true;
            }
            Rigidbody2D other = connectedBody != null && connectedBody.bodyType == RigidbodyType2D.Dynamic
                && connectedBody.gameObject.activeInHierarchy ? connectedBody : null;
            Vector2 error = Target() - own.GetRelativePoint(anchor);
            float length = error.magnitude;
            if (length < 1e-6f) return;
            Vector2 along = error / length;
            Vector2 ownArm = own.GetRelativePoint(anchor) - own.position;
            Vector2 otherArm = other == null ? Vector2.zero : Target() - other.position;
            float share = Physics2D.Give(own, ownArm, along) + (other == null ? 0f : Physics2D.Give(other, otherArm, along));
            Physics2D.Shift(own, ownArm, along * (length / share));
            if (other != null) Physics2D.Shift(other, otherArm, along * (-length / share));
        }
    }

    public static class Physics2D
    {
        private const int Iterations = 8;
        private static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        internal static void Reset()
        {
            ignored.Clear();
            gravity = new Vector2(0f, -9.81f);
        }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore)
            {
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignored.Contains((collider1, collider2));

        // Nearest first. A ray that starts inside a collider hits it at distance 0, against the ray.
        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter,
            List<RaycastHit2D> results, float distance = float.PositiveInfinity)
        {
            results.Clear();
            results.AddRange(Raycast(origin, direction.normalized, contactFilter, distance));
            return results.Count;
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter,
            RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return Fill(Raycast(origin, direction.normalized, contactFilter, distance), results);
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(Overlap(Shape.Round(point, radius), contactFilter));
            return results.Count;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            return Fill(Overlap(Shape.Round(point, radius), contactFilter), results);
        }

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(Overlap(Shape.Round(point, 0f), contactFilter));
            return results.Count;
        }

        private static List<RaycastHit2D> Raycast(Vector2 origin, Vector2 direction, ContactFilter2D filter, float distance)
        {
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D candidate in Candidates(filter))
            {
                float? along = candidate.Shape().Raycast(origin, direction, distance, out Vector2 normal);
                if (along.HasValue)
                {
                    hits.Add(new RaycastHit2D
                    {
                        collider = candidate, point = origin + direction * along.Value, normal = normal, distance = along.Value,
                    });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static List<Collider2D> Overlap(Shape shape, ContactFilter2D filter) =>
            Candidates(filter).FindAll(candidate => Shape.Distance(candidate.Shape(), shape).distance <= 0f);

        // The enabled colliders of active objects that the filter lets through.
        internal static List<Collider2D> Candidates(ContactFilter2D filter) =>
            World.All<Collider2D>().FindAll(c => c.enabled && (filter.useTriggers || !c.isTrigger));

        internal static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        // One step: kinematic bodies move at their speed; dynamic ones take their forces, then move, then joints and contacts pull the places right, and the
        // speeds are what the places moved by.
        public static bool Simulate(float step)
        {
            foreach (Rigidbody2D moved in World.All<Rigidbody2D>().FindAll(b => b.bodyType == RigidbodyType2D.Kinematic))
            {
                moved.position += moved.linearVelocity * step;
                moved.rotation += moved.angularVelocity * step;
            }
            List<Rigidbody2D> bodies = World.All<Rigidbody2D>().FindAll(b => b.bodyType == RigidbodyType2D.Dynamic);
            List<HingeJoint2D> joints = World.All<HingeJoint2D>();
            List<Contact> contacts = Contacts(joints);
            Vector2[] from = new Vector2[bodies.Count];
            float[] turnedFrom = new float[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody2D body = bodies[i];
                body.linearVelocity += (gravity * body.gravityScale + body.force / body.mass) * step;
                float inertia = body.freezeRotation ? 0f : body.inertia;
                if (inertia > 0f) body.angularVelocity += body.torque / inertia * Mathf.Rad2Deg * step;
                body.force = Vector2.zero;
                body.torque = 0f;
                from[i] = body.position;
                turnedFrom[i] = body.rotation;
                body.position += body.linearVelocity * step;
                if (!body.freezeRotation) body.rotation += body.angularVelocity * step;
            }

            for (int pass = 0; pass < Iterations; pass++)
            {
                foreach (HingeJoint2D joint in joints) joint.Solve();
                foreach (Contact contact in contacts) contact.Part();
            }
            foreach (Contact contact in contacts) contact.Rub();

            for (int i = 0; i < bodies.Count; i++)
            {
                bodies[i].linearVelocity = (bodies[i].position - from[i]) / step;
                bodies[i].angularVelocity = bodies[i].freezeRotation ? 0f : (bodies[i].rotation - turnedFrom[i]) / step;
            }
            // Always gives true, and no collision or trigger messages reach scripts during the
            // step, unlike Unity, whose step calls OnCollisionEnter2D, OnTriggerEnter2D and their
            // kin.
            return true;
        }

        // The pairs that may touch: not on one body, not ignored, not triggers, not held by a
        // joint that leaves them apart, and with something to move.
        private static List<Contact> Contacts(List<HingeJoint2D> joints)
        {
            // No layers are consulted, so every pair of solid colliders is a candidate, where
            // Unity also skips pairs whose layers its layer collision matrix keeps apart.
            List<Collider2D> solid = Candidates(new ContactFilter2D());
            List<Contact> contacts = new List<Contact>();
            for (int i = 0; i < solid.Count; i++)
            {
                for (int j = i + 1; j < solid.Count; j++)
                {
                    Rigidbody2D a = solid[i].attachedRigidbody, b = solid[j].attachedRigidbody;
                    if (a == b || ignored.Contains((solid[i], solid[j]))) continue;
                    if (Moves(a) == null && Moves(b) == null) continue;
                    if (joints.Exists(h => h.enabled && !h.enableCollision && h.connectedBody != null
                        && ((h.body == a && h.connectedBody == b) || (h.body == b && h.connectedBody == a)))) continue;
                    contacts.Add(new Contact(solid[i], solid[j]));
                }
            }
            return contacts;
        }

        private static Rigidbody2D Moves(Rigidbody2D body) =>
            body != null && body.bodyType == RigidbodyType2D.Dynamic ? body : null;

        // How far the body gives to a unit push at the arm from its origin, turning included.
        internal static float Give(Rigidbody2D body, Vector2 arm, Vector2 along)
        {
            float give = 1f / body.mass;
            float inertia = body.freezeRotation ? 0f : body.inertia;
            if (inertia > 0f)
            {
                float lever = arm.x * along.y - arm.y * along.x;
                give += lever * lever / inertia;
            }
            return give;
        }

        internal static void Shift(Rigidbody2D body, Vector2 arm, Vector2 push)
        {
            body.position += push / body.mass;
            float inertia = body.freezeRotation ? 0f : body.inertia;
            if (inertia > 0f) body.rotation += (arm.x * push.y - arm.y * push.x) / inertia * Mathf.Rad2Deg;
        }

        private class Contact
        {
            private readonly Collider2D a, b;
            private readonly Rigidbody2D bodyA, bodyB;
            private readonly Vector2 startA, startB;
            // Each body's share of a push, by inverse mass.
            private readonly float shareA, shareB;
            private float pushed;
            private Vector2 normal;

            public Contact(Collider2D a, Collider2D b)
            {
                this.a = a;
                this.b = b;
                bodyA = Moves(a.attachedRigidbody);
                bodyB = Moves(b.attachedRigidbody);
                startA = bodyA != null ? bodyA.position : Vector2.zero;
                startB = bodyB != null ? bodyB.position : Vector2.zero;
                float giveA = bodyA != null ? 1f / bodyA.mass : 0f, giveB = bodyB != null ? 1f / bodyB.mass : 0f;
                shareA = giveA / (giveA + giveB);
                shareB = giveB / (giveA + giveB);
            }

            // Moves A back and B on along the push, each by its share.
            private void Move(Vector2 apart)
            {
                if (bodyA != null) bodyA.position -= apart * shareA;
                if (bodyB != null) bodyB.position += apart * shareB;
            }

            // Pushes the two out of each other, split by mass.
            public void Part()
            {
                ColliderDistance2D gap = Shape.Distance(a.Shape(), b.Shape());
                if (gap.distance >= 0f) return;
                normal = -gap.normal;
                Move(normal * -gap.distance);
                pushed -= gap.distance;
            }

            // Friction: the sliding along the contact this step is held back by up to the square
            // root of the two frictions times the push.
            public void Rub()
            {
                if (pushed <= 0f) return;
                Vector2 moved = (bodyB != null ? bodyB.position - startB : Vector2.zero)
                    - (bodyA != null ? bodyA.position - startA : Vector2.zero);
                Vector2 across = new Vector2(-normal.y, normal.x);
                float slide = Vector2.Dot(moved, across);
                float held = Mathf.Min(Mathf.Abs(slide), MathF.Sqrt(a.Friction * b.Friction) * pushed) * Mathf.Sign(slide);
                Move(across * -held);
            }
        }
    }

    // A convex core of one, two or four points, rounded by a radius: a circle, a capsule or a box.
    internal readonly struct Shape
    {
        public readonly Vector2[] core;
        public readonly float radius;

        public Shape(float radius, params Vector2[] core)
        {
            this.core = core;
            this.radius = radius;
        }

        public static Shape Round(Vector2 centre, float radius) => new Shape(radius, centre);

        public Shape Moved(Vector2 by) => new Shape(radius, Array.ConvertAll(core, p => p + by));

        private int Edges => core.Length == 1 ? 0 : core.Length == 2 ? 1 : core.Length;

        private Vector2 Centre()
        {
            Vector2 sum = Vector2.zero;
            foreach (Vector2 p in core) sum += p;
            return sum / core.Length;
        }

        // An edge's normal, facing out of the core.
        private Vector2 Normal(int edge)
        {
            Vector2 a = core[edge], b = core[(edge + 1) % core.Length];
            Vector2 normal = new Vector2(b.y - a.y, a.x - b.x).normalized;
            return Vector2.Dot(normal, a - Centre()) < 0f ? -normal : normal;
        }

        private bool Holds(Vector2 point)
        {
            if (core.Length < 3) return false;
            for (int e = 0; e < core.Length; e++)
            {
                if (Vector2.Dot(point - core[e], Normal(e)) > 0f) return false;
            }
            return true;
        }

        private static Vector2 OnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        private bool CoreMeets(Shape other)
        {
            foreach (Vector2 p in other.core) if (Holds(p)) return true;
            foreach (Vector2 p in core) if (other.Holds(p)) return true;
            for (int i = 0; i < Edges; i++)
            {
                for (int j = 0; j < other.Edges; j++)
                {
                    if (Cross(core[i], core[(i + 1) % core.Length], other.core[j], other.core[(j + 1) % other.core.Length])) return true;
                }
            }
            return false;
        }

        // The nearest points of two cores that do not meet.
        private void Nearest(Shape other, ref float best, ref Vector2 onThis, ref Vector2 onOther, bool swap)
        {
            foreach (Vector2 p in core)
            {
                for (int j = 0; j < Math.Max(1, other.Edges); j++)
                {
                    Vector2 q = OnSegment(p, other.core[j], other.core[(j + 1) % other.core.Length]);
                    float d = Vector2.Distance(p, q);
                    if (d >= best) continue;
                    best = d;
                    onThis = swap ? q : p;
                    onOther = swap ? p : q;
                }
            }
        }

        private float Reach(Vector2 along)
        {
            float most = float.NegativeInfinity;
            foreach (Vector2 p in core) most = Mathf.Max(most, Vector2.Dot(p, along));
            return most;
        }

        // How far across the points of the core that reach furthest along a direction run: one
        // point, or a face that lies square to it.
        private void Span(Vector2 along, Vector2 across, out float low, out float high)
        {
            float most = Reach(along);
            low = float.PositiveInfinity;
            high = float.NegativeInfinity;
            foreach (Vector2 p in core)
            {
                if (Vector2.Dot(p, along) < most - 1e-4f) continue;
                low = Mathf.Min(low, Vector2.Dot(p, across));
                high = Mathf.Max(high, Vector2.Dot(p, across));
            }
        }

        public static ColliderDistance2D Distance(Shape a, Shape b)
        {
            float gap;
            Vector2 toB, pointB;
            if (!a.CoreMeets(b))
            {
                float best = float.PositiveInfinity;
                Vector2 onA = Vector2.zero, onB = Vector2.zero;
                a.Nearest(b, ref best, ref onA, ref onB, false);
                b.Nearest(a, ref best, ref onA, ref onB, true);
                toB = best > 1e-6f ? (onB - onA) / best : (b.Centre() - a.Centre()).normalized;
                if (toB.sqrMagnitude == 0f) toB = Vector2.up;
                gap = best;
                pointB = onB - toB * b.radius;
            }
            else
            {
                // The cores overlap: the way out is along the face normal they overlap least on.
                gap = float.NegativeInfinity;
                toB = Vector2.up;
                foreach (Vector2 axis in Axes(a, b))
                {
                    float overlap = a.Reach(axis) + b.Reach(-axis);
                    if (-overlap <= gap) continue;
                    gap = -overlap;
                    toB = axis;
                }
                // pointB lies on b's face, in the middle of where the deepest parts of the two overlap
                // across the way out.
                Vector2 across = new Vector2(-toB.y, toB.x);
                a.Span(toB, across, out float lowA, out float highA);
                b.Span(-toB, across, out float lowB, out float highB);
                float middle = (Mathf.Max(lowA, lowB) + Mathf.Min(highA, highB)) / 2f;
                pointB = toB * -(b.Reach(-toB) + b.radius) + across * middle;
            }
            float distance = gap - a.radius - b.radius;
            return new ColliderDistance2D
            {
                isValid = true, distance = distance, pointA = pointB - toB * distance, pointB = pointB, normal = -toB,
            };
        }

        // The face normals of both, facing from a to b; a segment faces both ways.
        private static List<Vector2> Axes(Shape a, Shape b)
        {
            List<Vector2> axes = new List<Vector2>();
            for (int e = 0; e < a.Edges; e++) axes.Add(a.Normal(e));
            for (int e = 0; e < b.Edges; e++) axes.Add(-b.Normal(e));
            if (a.core.Length == 2) axes.Add(-a.Normal(0));
            if (b.core.Length == 2) axes.Add(b.Normal(0));
            return axes;
        }

        // How far along the ray it first enters, with the face's normal there; 0 against the ray
        // when it starts inside.
        public float? Raycast(Vector2 origin, Vector2 direction, float distance, out Vector2 normal)
        {
            normal = -direction;
            if (Distance(this, Round(origin, 0f)).distance <= 0f) return 0f;
            float? first = null;
            Vector2 firstNormal = normal;
            void Keep(float t, Vector2 n)
            {
                if (t < 0f || t > distance || (first.HasValue && t >= first.Value)) return;
                first = t;
                firstNormal = n;
            }
            foreach (Vector2 centre in core)
            {
                if (radius <= 0f) continue;
                Vector2 off = origin - centre;
                float b = Vector2.Dot(off, direction), c = off.sqrMagnitude - radius * radius;
                if (b * b - c < 0f) continue;
                float t = -b - MathF.Sqrt(b * b - c);
                Keep(t, (origin + direction * t - centre) / radius);
            }
            for (int e = 0; e < Edges; e++)
            {
                Vector2 a = core[e], b = core[(e + 1) % core.Length];
                Vector2 side = Normal(e);
                if (Vector2.Dot(side, direction) >= 0f)
                {
                    if (core.Length > 2) continue;
                    side = -side;
                }
                Vector2 from = a + side * radius, edge = b - a;
                float across = direction.x * edge.y - direction.y * edge.x;
                if (MathF.Abs(across) < 1e-9f) continue;
                Vector2 gap = from - origin;
                float t = (gap.x * edge.y - gap.y * edge.x) / across;
                float s = (gap.x * direction.y - gap.y * direction.x) / across;
                if (s >= 0f && s <= 1f) Keep(t, side);
            }
            normal = firstNormal;
            return first;
        }
    }
}
