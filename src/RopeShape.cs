using UnityEngine;

/// Decides where each point along the rope is drawn, from its own chosen
/// spine: sag when it hangs straight, wind and settle when it's wrapped
/// round something. Keeps nothing but what it computes itself, so both
/// sides can come and go freely.
public class RopeShape
{
    public RopeShape(ArmRig rig, RopePoints rope)
    {
        this.rig = rig;
        this.rope = rope;
        count = rope.Count;
        // There is one slot per rope point, matching the count + 1 points Fill draws.
        wrappedShown = new Vector2[count + 1];
    }

    public void Reset()
    {
        // Clearing this makes the next wrapped shape be taken as it is, rather than eased from
        // stale positions.
        wrapBlend = 0f;
        wrappedFor = 0f;
        bowRoom = 1f;
        hasWrappedShown = false;
    }

    /// Works out how to draw the rope this step. Nothing is moved here,
    /// only decided.
    public void Step(float dt, Vector2 socket, Vector2 ankle, Vector2 headSpeed, Vector2 footSpeed)
    {
        Vector2 chord = ankle - socket;
        float distance = chord.magnitude;

        // The order matters. bowRoom uses the new bow, the wrap blend uses bowRoom, and the
        // wrapped shape uses the blend. Bends is read as last filled by TautLength.
        UpdateBow(dt, chord, distance, headSpeed, footSpeed);
        UpdateBowRoom(dt, socket, ankle, chord, distance);
        UpdateWrapBlend(dt, socket, chord, distance);
        UpdateWrappedShape(dt, socket, ankle);
    }

    // Which way and how far the rope leans off the straight line: down,
    // trailing behind the ends' average travel.
    private void UpdateBow(float dt, Vector2 chord, float distance,
        Vector2 headSpeed, Vector2 footSpeed)
    {
        float lift = 0f;
        if (distance > 0.001f)
        {
            Vector2 blown = 0.5f * (headSpeed + footSpeed);
            // The rope trails against the ends' average velocity. For example, moving right at 2
            // with ropeTrail 0.25 gives (-0.5, -1).
            Vector2 hanging = Vector2.down - blown * rig.ropeTrail;
            Vector2 away = new Vector2(-chord.y, chord.x) / distance;
            lift = Mathf.Clamp(Vector2.Dot(hanging, away), -1f, 1f);
        }

        // Eased by time, so the result doesn't depend on the frame rate.
        float blend = 1f - Mathf.Exp(-dt / rig.ropeBowEase);
        bow = Mathf.Lerp(bow, lift, blend);
    }

    /// How full the space the rope's about to bow into actually is: anything
    /// solid shortens how far the bow can reach, and it stays shortened until
    /// that space has been empty for a moment.
    private void UpdateBowRoom(float dt, Vector2 socket, Vector2 ankle, Vector2 chord, float distance)
    {
        float room = 1f;
        float sag = Sag(distance);
        if (sag > 0.001f && Mathf.Abs(bow) > 0.001f)
        {
            // This is scaled so the probe peaks at t = 0.5, bow·sag off the line. That is the full
            // curve DrawBowed gives with bowRoom at 1.
            Vector2 direction = new Vector2(-chord.y, chord.x) * (bow * sag * 2f / distance);
            for (int i = 1; i < count; i++)
            {
                float t = (float)i / count;
                Vector2 straight = Vector2.Lerp(socket, ankle, t);
                Vector2 bowed = direction * (2f * t * (1f - t));
                room = Mathf.Min(room, RoomAt(straight, bowed));
            }
        }

        // Shortened quickly, eased back more slowly.
        float rate = BackOnSpeed;
        // Room falls at BackOffSpeed and grows back at BackOnSpeed.
        if (room < bowRoom)
        {
            rate = BackOffSpeed;
        }
        // The timescale follows the bow's depth and is never under WrapSettle. For example, |bow|
        // 0.5 and sag 0.4 give 0.2 s, so room comes back at 5/s and falls at 15/s.
        float clock = Mathf.Max(Mathf.Abs(bow) * sag, WrapSettle);
        bowRoom = Mathf.MoveTowards(bowRoom, room, rate * dt / clock);
    }

    /// How far along a bowing point can go before it would meet something
    /// already there, as a fraction of how far it was going to go.
    private float RoomAt(Vector2 straight, Vector2 bowed)
    {
        float reach = bowed.magnitude;
        if (reach <= 0.0001f)
        {
            return 1f;
        }

        float clearance = rig.ropeRadius;
        // The probe reaches one rope radius past the bowed spot so the rope's thickness counts.
        Vector2 pushed = bowed * (1f + clearance / reach);
        RaycastHit2D hit;
        if (!rope.FirstHit(straight, straight + pushed, out hit))
        {
            return 1f;
        }
        // For example, reach 0.4, clearance 0.05 and a hit at 0.25 give 0.5.
        return Mathf.Max(0f, hit.distance - clearance) / reach;
    }

    // How close the rope is to wrapping, and how quickly to get from one
    // shape to the other.
    private void UpdateWrapBlend(float dt, Vector2 socket, Vector2 chord, float distance)
    {
        System.Collections.Generic.List<int> bends = rope.Bends;

        // Held a little past where the wrapping last showed, so a bend that
        // just wandered out of the line doesn't drop out again an instant
        // later and pop the rope back down.
        if (rope.IsWrapped())
        {
            wrappedFor = WrapHold;
        }
        else
        {
            wrappedFor = Mathf.Max(0f, wrappedFor - dt);
        }

        // This is the sideways distance the change of shape has to cover, starting from the bow's
        // reach.
        float need = Mathf.Abs(bow) * Sag(distance) * bowRoom;

        // Any bend the taut path turns at counts for as far as it sits off
        // the straight line between the ends.
        if (distance > 0.001f)
        {
            Vector2 awayFromChord = new Vector2(-chord.y, chord.x) / distance;
            // The first and last entries are the rope's ends, not turns.
            for (int i = 1; i + 1 < bends.Count; i++)
            {
                float sideways = Mathf.Abs(Vector2.Dot(rope.GetPoint(bends[i]) - socket, awayFromChord));
                need = Mathf.Max(need, sideways);
            }
        }

        float speed = WrapOffSpeed;
        float target = 0f;
        if (wrappedFor > 0f)
        {
            speed = WrapOnSpeed;
            target = 1f;
        }

        // Never faster than the wrap ease allows, and slower the more
        // sideways distance there is to cover.
        float speedLimit = speed / Mathf.Max(need, 0.001f);
        float limit = Mathf.Min(1f / WrapEase, speedLimit);
        wrapBlend = Mathf.MoveTowards(wrapBlend, target, limit * dt);
    }

    /// Keeps a second copy of the wrapped spine tracking where its points
    /// currently are, easing towards each step's new target instead of
    /// jumping onto it.
    private void UpdateWrappedShape(float dt, Vector2 socket, Vector2 ankle)
    {
        // Clearing hasWrappedShown makes the next wrap snap straight to its shape.
        if (wrapBlend <= 0f && wrappedFor <= 0f)
        {
            hasWrappedShown = false;
            return;
        }

        wrappedSpine.Clear();
        DrawWrapped(socket, ankle, wrappedSpine);

        float easing = 1f;
        if (hasWrappedShown)
        {
            // The first time round, easing 1 puts each point straight on the target.
            easing = 1f - Mathf.Exp(-dt / WrapSettle);
        }

        float along = 0f;
        for (int i = 1; i < wrappedSpine.Count; i++)
        {
            along += Vector2.Distance(wrappedSpine[i - 1], wrappedSpine[i]);
        }

        // Each point of the new path's own evenly spaced position,
        // interpolated along its own path same as every other even space
        // along the rope, so the move is easing towards what's actually
        // there.
        float walked = 0f;
        int targetPart = 1;
        // The spine is resampled by arc length to count + 1 even points, so slot i lines up with
        // the bowed curve's point i. For example, 2 m over 20 gives one every 0.1 m. This needs at
        // least two spine points.
        for (int i = 0; i <= count; i++)
        {
            float want = along * i / count;
            float pieceLength = Vector2.Distance(wrappedSpine[targetPart - 1], wrappedSpine[targetPart]);
            while (targetPart < wrappedSpine.Count - 1 && walked + pieceLength < want)
            {
                walked += pieceLength;
                targetPart++;
                pieceLength = Vector2.Distance(wrappedSpine[targetPart - 1], wrappedSpine[targetPart]);
            }
            Vector2 there = wrappedSpine[targetPart];
            // A zero-length piece keeps its end point, which avoids a divide by zero.
            if (pieceLength > 0.000001f)
            {
                float into = Mathf.Clamp01((want - walked) / pieceLength);
                there = Vector2.Lerp(wrappedSpine[targetPart - 1], wrappedSpine[targetPart], into);
            }

            wrappedShown[i] = Vector2.Lerp(wrappedShown[i], there, easing);
        }
        hasWrappedShown = true;
    }

    /// Fills result with one point per area of the rope, in order, from
    /// the hand socket to the foot.
    public void Fill(Vector2 start, Vector2 end, System.Collections.Generic.List<Vector2> result)
    {
        // Fully bowed: just the curve, nothing to blend from.
        if (wrapBlend <= 0f || !hasWrappedShown)
        {
            // Both branches append count + 1 points to result without clearing it first.
            DrawBowed(start, end, result);
            return;
        }

        bool blending = wrapBlend < 1f;
        if (blending)
        {
            bowedSpine.Clear();
            DrawBowed(start, end, bowedSpine);
        }

        // Where this end's hand/foot is now, against where the target
        // path currently has its ends (which lag a moment behind), so
        // every draw moves along with the body rather than staying
        // where a brand new target just showed up.
        Vector2 movedHand = start - wrappedShown[0];
        Vector2 movedFoot = end - wrappedShown[count];

        for (int i = 0; i <= count; i++)
        {
            Vector2 wrapped = wrappedShown[i];
            float t = (float)i / count;
            wrapped += Vector2.Lerp(movedHand, movedFoot, t);

            if (blending)
            {
                Vector2 bowed = bowedSpine[i];
                result.Add(Vector2.Lerp(bowed, wrapped, wrapBlend));
            }
            else
            {
                result.Add(wrapped);
            }
        }
    }

    // How far the rope bows away from a straight line between the two
    // ends, so it looks like it's hanging rather than stretched tight,
    // dying away to nothing as it's pulled taut.
    private float Sag(float distance)
    {
        float taut = rig.ropeLength;
        if (distance >= taut)
        {
            return 0f;
        }
        // This is the shallow-parabola length L ≈ d + 8s²/(3d), solved for s. For example, a 2 m
        // rope with ends 1 m apart sags about 0.61 m, capped at ropeMaxBow.
        return Mathf.Min(Mathf.Sqrt(0.375f * distance * (taut - distance)), rig.ropeMaxBow);
    }

    private void DrawBowed(Vector2 start, Vector2 end, System.Collections.Generic.List<Vector2> result)
    {
        Vector2 ends = end - start;
        float lineLength = ends.magnitude;
        float sagAmount = Sag(lineLength);

        // Unit direction square to the line between the ends.
        Vector2 away = Vector2.zero;
        if (lineLength > 0.001f)
        {
            away = new Vector2(-ends.y, ends.x) / lineLength;
        }

        // The middle control point of a quadratic curve, pushed out by the
        // bow, the sag and the room left.
        Vector2 controlPoint = (start + end) * 0.5f + away * (bow * sagAmount * bowRoom * 2f);
        for (int i = 0; i <= count; i++)
        {
            float t = (float)i / count;
            Vector2 point = (1f - t) * (1f - t) * start + 2f * t * (1f - t) * controlPoint + t * t * end;
            result.Add(point);
        }
    }

    /// Draws one straight line between each turning point of the taut
    /// path, then smooths it over so it reads as wrapped rather than faceted.
    private void DrawWrapped(Vector2 start, Vector2 end, System.Collections.Generic.List<Vector2> result)
    {
        System.Collections.Generic.List<int> bends = rope.Bends;
        // The first leg starts at the given start and the last ends at the given end, not at the
        // rope's own end points.
        for (int leg = 0; leg + 1 < bends.Count; leg++)
        {
            Vector2 from = rope.GetPoint(bends[leg]);
            if (leg == 0)
            {
                from = start;
            }
            Vector2 to = rope.GetPoint(bends[leg + 1]);
            if (leg + 2 == bends.Count)
            {
                to = end;
            }

            // This gives about one piece per spacing, e.g. a 0.33 m leg at spacing 0.1 gives 3.
            // Each leg adds only its start, so corners aren't doubled and end is added once below.
            int parts = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(from, to) / rope.Spacing));
            for (int part = 0; part < parts; part++)
            {
                result.Add(Vector2.Lerp(from, to, (float)part / parts));
            }
        }
        result.Add(end);

        RoundCorners(result);
    }

    private void RoundCorners(System.Collections.Generic.List<Vector2> path)
    {
        for (int pass = 0; pass < WrapRounding; pass++)
        {
            Vector2 before = path[0];
            for (int j = 1; j + 1 < path.Count; j++)
            {
                Vector2 current = path[j];
                // before holds the value of j-1 from before this pass, so each pass is an even
                // 1-2-1 average of the old values. The two ends never move.
                path[j] = 0.25f * before + 0.5f * current + 0.25f * path[j + 1];
                before = current;
            }
        }
    }

    private const float WrapHold = 0.12f;       // s the wrapping is kept showing once found
    private const float WrapEase = 0.06f;       // s easing from bowed to wrapped
    private const float WrapOnSpeed = 4f;       // sideways slack turned into wrapping, /s
    private const float WrapOffSpeed = 1.5f;    // sideways slack turned back into bowing, /s
    private const float BackOffSpeed = 3f;      // bow room lost when shortened
    private const float BackOnSpeed = 1f;       // bow room regained when lengthened
    private const float WrapSettle = 0.05f;     // s easing the points onto their target shape
    private const int WrapRounding = 2;         // smoothing passes over the wrapped path

    private readonly ArmRig rig;
    private readonly RopePoints rope;
    private readonly int count;
    private float bow;                     // -1..1, how deep the bowed rope leans
    private float wrapBlend;               // 0 bowed, 1 wrapped
    private float wrappedFor;               // s left to keep showing the wrapping
    private float bowRoom = 1f;            // 0..1, how far the bow can still reach

    // The spine for this frame's target shapes, one entry per area along
    // the rope, and a second copy tracking where they're currently showing.
    private readonly System.Collections.Generic.List<Vector2> bowedSpine = new System.Collections.Generic.List<Vector2>();
    private readonly System.Collections.Generic.List<Vector2> wrappedSpine = new System.Collections.Generic.List<Vector2>();
    private readonly Vector2[] wrappedShown;
    private bool hasWrappedShown;
}
