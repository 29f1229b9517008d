using UnityEngine;

/// Where the rope's points are, each one stepped forward in time and kept
/// apart by springs. Works on its own; knows nothing about the shape that
/// gets drawn.
public class RopePoints
{
    private const float ClearRadius = 0.35f;
    private const int FewClearPoints = 3;
    private const int LookAgainAfter = 4;

    private readonly ArmRig rig;
    private readonly BungoCharacter character;
    private readonly Vector2[] points;
    private readonly Vector2[] previous;
    private readonly int count;
    private readonly float spacing;
    private readonly Vector2[] clearCentre;
    private readonly bool[] isClear;
    private int clearPoints;
    private int stepsSinceLooked;
    private readonly System.Collections.Generic.List<int> bends = new System.Collections.Generic.List<int>();

    /// <summary>
    /// These buffers are shared by every rope. Each query fills at most 8 entries, and anything
    /// beyond that is not reported.
    /// </summary>
    private static readonly Collider2D[] nearby = new Collider2D[8];
    private static readonly RaycastHit2D[] hits = new RaycastHit2D[8];
    private static readonly ContactFilter2D solid = MakeSolidFilter();

    public RopePoints(ArmRig rig, BungoCharacter character)
    {
        this.rig = rig;
        this.character = character;
        count = rig.ropePoints;
        // Index 0 is the hand end and index count the foot end. Step places both, and only points
        // 1 to count - 1 move on their own.
        points = new Vector2[count + 1];
        previous = new Vector2[count + 1];
        clearCentre = new Vector2[count + 1];
        isClear = new bool[count + 1];
        // This is the rest length between neighbours. For example, a 2 m rope of 20 points gives
        // 0.1 m.
        spacing = rig.ropeLength / count;
        clearPoints = count; // forces a fresh look on the first step
    }

    public int Count { get { return count; } }
    public float Spacing { get { return spacing; } }

    /// Indices of the points the taut path turns at, from the hand to the foot.
    public System.Collections.Generic.List<int> Bends { get { return bends; } }

    public Vector2 GetPoint(int index) { return points[index]; }

    /// True when the rope is following a flat bend in the ground.
    public bool IsWrapped() { return bends.Count > 2; }

    private static ContactFilter2D MakeSolidFilter()
    {
        // Triggers never block the rope, and with no layer mask set, every layer does.
        return new ContactFilter2D { useTriggers = false };
    }

    /// Starts the rope as a straight line between its two ends.
    public void Reset(Vector2 from, Vector2 to)
    {
        for (int i = 0; i <= count; i++)
        {
            // count must be above zero. t runs from 0 at from to 1 at to.
            float t = (float)i / count;
            points[i] = Vector2.Lerp(from, to, t);
            previous[i] = points[i];
        }
    }

    /// Steps every point forward in time, then keeps the two ends where
    /// they belong. Does nothing about what gets drawn.
    public void Step(Vector2 socket, Vector2 ankle, float dt)
    {
        // These are the ends' positions before this step, so they can be walked in over the
        // substeps.
        Vector2 previousHead = points[0];
        Vector2 previousFoot = points[count];

        // The relaxing passes are shared out between the smaller steps.
        int stepCount = rig.ropeSubsteps;
        // Integer division drops the remainder. For example, 10 iterations over 3 substeps gives 3
        // passes each, and fewer iterations than substeps still gives 1.
        int passes = Mathf.Max(1, rig.ropeIterations / stepCount);

        // This runs once per Step, not per substep; StaysClear checks every substep's travel
        // against the same circles.
        FindClearPoints();

        for (int step = 1; step <= stepCount; step++)
        {
            float part = (float)step / stepCount;

            MovePoints(dt / stepCount);
            // The ends move a share of their travel each substep instead of jumping on the first.
            // With 4 substeps that is 1/4, 1/2, 3/4, then all of it.
            points[0] = Vector2.Lerp(previousHead, socket, part);
            points[count] = Vector2.Lerp(previousFoot, ankle, part);

            for (int pass = 1; pass <= passes; pass++)
            {
                // Alternating direction stops the leftover error from always piling up at the same
                // end.
                bool forward = pass % 2 == 0;
                Relax(forward);
                KeepSmooth();
                KeepInReach();
            }

            // Collision comes after the constraints so their pulls can't leave a point inside
            // something. CatchSkips then tests the whole move from previous.
            Collide();
            CatchSkips();
        }
    }

    /// Points nothing is near, the only ones worth trusting to stay where
    /// they were when the world moves underneath them. When too few were
    /// found last time, looking again waits a few steps and no point is
    /// trusted in the meantime.
    private void FindClearPoints()
    {
        // After a look finds fewer than FewClearPoints clear, the next LookAgainAfter calls trust
        // no point, and the call after that looks again.
        if (clearPoints >= FewClearPoints || stepsSinceLooked >= LookAgainAfter)
        {
            stepsSinceLooked = 0;
            clearPoints = 0;
            // The two ends are held, so they're never checked or trusted.
            for (int i = 1; i < count; i++)
            {
                clearCentre[i] = points[i];
                isClear[i] = !IsSolidNear(points[i], ClearRadius);
                if (isClear[i])
                {
                    clearPoints++;
                }
            }
        }
        else
        {
            stepsSinceLooked++;
            for (int i = 1; i < count; i++)
            {
                isClear[i] = false;
            }
        }
    }

    private bool IsSolidNear(Vector2 point, float radius)
    {
        int found = Physics2D.OverlapCircle(point, radius, solid, nearby);
        for (int i = 0; i < found; i++)
        {
            if (!character.Owns(nearby[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// This point's radius worth of emptiness around the place it's been
    /// checked at, so it and its whole travel between looks are still known
    /// to be inside it without asking again.
    private bool StaysClear(int index)
    {
        if (!isClear[index])
        {
            return false;
        }
        // A point within this distance of the checked spot has its own rope-radius circle inside
        // the circle found empty. For example, a rope radius of 0.1 gives 0.249.
        float limit = ClearRadius - rig.ropeRadius - 0.001f;
        Vector2 fromOldSpot = previous[index] - clearCentre[index];
        Vector2 fromNewSpot = points[index] - clearCentre[index];
        // If both ends of the move lie inside one circle, the straight path between them does too,
        // so no overlap test or ray is needed.
        return fromOldSpot.sqrMagnitude < limit * limit
            && fromNewSpot.sqrMagnitude < limit * limit;
    }

    /// Where every point not held comes from, carried on by gravity and
    /// its momentum, without asking anything what it will hit.
    private void MovePoints(float dt)
    {
        // This is position Verlet: gravity enters as acceleration times dt squared, and velocity
        // is held implicitly in previous.
        Vector2 gravityStep = Physics2D.gravity * (dt * dt);
        for (int i = 1; i < count; i++)
        {
            Vector2 now = points[i];
            Vector2 momentum = now - previous[i];
            // Drag is split across substeps. For example, ropeDrag 0.03 over 3 substeps keeps 0.99
            // of the momentum each substep.
            float kept = 1f - rig.ropeDrag / rig.ropeSubsteps;
            points[i] = now + momentum * kept + gravityStep;
            previous[i] = now;
        }
    }

    /// One pass pulling neighbours back to the same spacing, either from the
    /// hand or from the foot.
    private void Relax(bool forward)
    {
        for (int step = 0; step < count; step++)
        {
            int i = forward ? step : count - 1 - step;
            Vector2 span = points[i + 1] - points[i];
            float length = span.magnitude;
            if (length < 0.000001f)
            {
                continue;
            }
            // slip is the whole stretch along the span, e.g. points 0.13 apart at spacing 0.1 give
            // 0.03. A squeezed span gives a negative slip, which pushes the points apart.
            Vector2 slip = span * ((length - spacing) / length);

            // A held end never moves, so its neighbour takes the full correction.
            if (i == 0)
            {
                points[1] -= slip;
            }
            else if (i == count - 1)
            {
                points[i] += slip;
            }
            else
            {
                points[i] += slip * 0.5f;
                points[i + 1] -= slip * 0.5f;
            }
        }
    }

    /// Pushes two points apart when the rope bends through the one between
    /// them by more than allowed, so it leaves no kink anywhere.
    private void KeepSmooth()
    {
        float maxAngle = rig.ropeMaxBend * 0.5f * Mathf.Deg2Rad;
        // Two links of length spacing turning by ropeMaxBend span 2·spacing·cos(half the bend).
        // For example, spacing 0.1 and 60° give about 0.173. Only pairs closer than this are
        // pushed apart.
        float threshold = 2f * spacing * Mathf.Cos(maxAngle);

        for (int first = 0; first + 2 <= count; first++)
        {
            Vector2 span = points[first + 2] - points[first];
            float reach = span.magnitude;
            if (reach >= threshold || reach < 0.000001f)
            {
                continue;
            }
            Vector2 slip = span * ((reach - threshold) / reach);

            if (first == 0)
            {
                points[2] -= slip;
            }
            else if (first + 2 == count)
            {
                points[first] += slip;
            }
            else
            {
                points[first] += slip * 0.5f;
                points[first + 2] -= slip * 0.5f;
            }
        }
    }

    /// Keeps every point within reach of both of the rope's ends, so the
    /// weights can't wander off on their own and leave the rope slack.
    private void KeepInReach()
    {
        Vector2 head = points[0];
        Vector2 foot = points[count];
        for (int i = 1; i < count; i++)
        {
            // A point can't be further from an end than the rope between them. For example, point
            // 3 at spacing 0.1 stays within 0.3 of the hand.
            points[i] = WithinRadius(points[i], head, i * spacing);
            points[i] = WithinRadius(points[i], foot, (count - i) * spacing);
        }
    }

    private static Vector2 WithinRadius(Vector2 point, Vector2 centre, float radius)
    {
        Vector2 offset = point - centre;
        float reachSquared = offset.sqrMagnitude;
        if (reachSquared <= radius * radius)
        {
            return point;
        }
        return centre + offset * (radius / Mathf.Sqrt(reachSquared));
    }

    /// Moves any point that overlaps something solid, other than the
    /// character itself, back out to the rope's radius from it. Points known
    /// to have stayed clear are skipped.
    private void Collide()
    {
        float radius = rig.ropeRadius;
        for (int i = 1; i < count; i++)
        {
            if (StaysClear(i))
            {
                // nothing near it then or now, so nothing between the two
                continue;
            }
            int found = Physics2D.OverlapCircle(points[i], radius, solid, nearby);
            for (int j = 0; j < found; j++)
            {
                if (!character.Owns(nearby[j]))
                {
                    PushOut(i, nearby[j], radius);
                }
            }
        }
    }

    /// Puts a point back at a given distance from the surface it's in.
    /// Nearly in the middle of one, where there's no boundary to measure
    /// from, there's no choice but to step back along whichever way it
    /// was just coming from.
    private void PushOut(int index, Collider2D collider, float radius)
    {
        // ClosestPoint gives back the point itself when it lies inside the collider, so a
        // near-zero distance means the point is inside.
        Vector2 boundary = collider.ClosestPoint(points[index]);
        Vector2 away = points[index] - boundary;
        float distance = away.magnitude;
        if (distance > 0.0001f)
        {
            points[index] = boundary + away * (radius / distance);
            return;
        }

        RaycastHit2D hit;
        // A ray that starts inside something reports nothing, so the point can stay inside until a
        // later step.
        if (FirstHit(previous[index], points[index], out hit))
        {
            points[index] = hit.point + hit.normal * radius;
        }
    }

    /// Catches any point that's moved straight through a surface since
    /// last step, between where it was and where it ended up, and pulls
    /// it back to the side of the surface it came from.
    private void CatchSkips()
    {
        float radius = rig.ropeRadius;
        for (int i = 1; i < count; i++)
        {
            if (StaysClear(i))
            {
                // nothing near it then or now, so nothing between the two
                continue;
            }
            RaycastHit2D hit;
            bool skipped = FirstHit(previous[i], points[i], out hit);
            if (skipped)
            {
                points[i] = hit.point + hit.normal * radius;
            }
        }
    }

    /// Fills hit with the closest thing solid between two points, ignoring
    /// the character's own colliders, and says whether there was one.
    public bool FirstHit(Vector2 from, Vector2 to, out RaycastHit2D hit)
    {
        hit = new RaycastHit2D();
        Vector2 ray = to - from;
        float length = ray.magnitude;
        if (length < 0.00001f)
        {
            return false;
        }

        Vector2 direction = ray / length;
        int found = Physics2D.Raycast(from, direction, solid, hits, length);
        for (int i = 0; i < found; i++)
        {
            bool isOwn = character.Owns(hits[i].collider);
            // Zero-distance hits come from rays that start inside a collider. Skipping them leaves
            // only the surfaces met on the way.
            if (hits[i].distance > 0f && !isOwn)
            {
                hit = hits[i];
                return true;
            }
        }
        return false;
    }

    /// Walks along the rope from the hand to the foot, marking every point
    /// it has to turn at to get there, and totals how long that path comes
    /// to. Also gives the direction each end peels away from where it is
    /// held, without drawing a single point.
    public float TautLength(out Vector2 fromHead, out Vector2 fromFoot)
    {
        fromHead = Vector2.zero;
        fromFoot = Vector2.zero;

        float total = 0f;
        // Bends always starts with 0 and ends with count, so more than two entries means at least
        // one turn between.
        bends.Clear();
        bends.Add(0);

        int from = 0;
        // Each leg advances by at least one point, so the walk ends within count legs.
        while (from < count)
        {
            int next = FurthestInSight(from);
            Vector2 leg = points[next] - points[from];
            float length = leg.magnitude;
            total += length;

            if (length > 0.000001f)
            {
                if (from == 0)
                {
                    fromHead = leg / length;
                }
                if (next == count)
                {
                    fromFoot = -leg / length;
                }
            }

            from = next;
            bends.Add(next);
        }
        return total;
    }

    /// The furthest point along still in sight of a given one, with nothing
    /// solid other than the character itself in between. Always at least
    /// the very next one along, so the walk can't stall.
    private int FurthestInSight(int from)
    {
        RaycastHit2D unused;
        if (!FirstHit(points[from], points[count], out unused))
        {
            return count;
        }

        // reached extends while the point after it is also in sight. The next point is taken even
        // when something lies between, so the walk always moves.
        int reached = from + 1;
        for (; reached < count; reached++)
        {
            if (FirstHit(points[from], points[reached + 1], out unused))
            {
                break;
            }
        }
        return reached;
    }
}
