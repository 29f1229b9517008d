/*
 * Tests the rope legs of ArmRig and the feet they carry: rope shape and spacing, wrapping over
 * edges, reach, stretch limits, foot turning, grip friction and letting a foot through the head.
 * Each test builds a scene with Play.Start or Scene.Build, places the head and feet by hand, and
 * advances it with StandIn.Player.Frame. Each call sends Start once to newly enabled scripts, then
 * runs FixedUpdate, one physics step, Update and LateUpdate. ResetRope is called after an end is
 * placed, so the rope starts between the new ends. RopePoints run from index 0 at the head's
 * socket to Count at the ankle.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ArmTests
{
    // Holds the head still in the air, as something else would.
    private static Scene HeadHeldAt(Vector2 at)
    {
        Scene scene = Play.Start();
        // A Static head moves only when the test sets its position, so the legs are measured
        // against a fixed point; both ropes are reset after the move so neither starts strung from
        // where Play.Start left the head.
        scene.Head.bodyType = RigidbodyType2D.Static;
        scene.Head.position = at;
        scene.LeftArm.ResetRope();
        scene.RightArm.ResetRope();
        return scene;
    }

    // The head and the left foot both held, the foot pointing away from the head unless turned,
    // and the rope laid between them.
    private static Scene RopeHeldBetween(Vector2 head, Vector2 foot,
        RigidbodyType2D footType = RigidbodyType2D.Static, float turn = 180f)
    {
        Scene scene = HeadHeldAt(head);
        // Type, turn and place are all set before the second ResetRope, so the left rope is laid
        // between the final ends rather than the ones HeadHeldAt saw.
        scene.LeftHand.Body.bodyType = footType;
        scene.LeftHand.Body.rotation = turn;
        scene.LeftHand.Body.position = foot;
        scene.LeftArm.ResetRope();
        return scene;
    }

    /// <summary>
    /// Distance from the socket, the point side units along the head's own x axis, to the leg's
    /// ankle; side is -0.25 for the left leg and 0.25 for the right, and the tests compare it with
    /// 2.5.
    /// </summary>
    private static float Stretch(Scene scene, ArmRig arm, float side) =>
        Vector2.Distance(scene.Head.GetRelativePoint(new Vector2(side, 0f)), arm.Ankle);

    // The left hand pinned on top of the ledge, and the body hung over its right edge.
    private static Scene HungOverTheLedge()
    {
        Scene scene = Play.Start();
        scene.LeftHand.Body.rotation = 0f;
        Play.Place(scene.LeftHand.Body, new Vector2(-1.3f, 4.56f));
        Play.Place(scene.Head, new Vector2(0.5f, 4.6f));
        scene.LeftArm.ResetRope();
        scene.RightArm.ResetRope();
        // Stick is called on every one of the 35 frames, so the hand pins as soon as it touches
        // and the body then swings down to hang from it.
        Play.Frames(35, () => scene.LeftHand.Stick());
        return scene;
    }

    [Fact]
    public void SetUpTurnsTheBuiltLegIntoAFootOnARope()
    {
        StandIn.Player.Clear();
        // Player.Clear empties the world, and Scene.Build without Activate leaves the leg as
        // built, so its spine is the four-point chain starting at the socket.
        Scene scene = Scene.Build();
        Vector2 socket = scene.Head.GetRelativePoint(new Vector2(-0.25f, 0f));
        List<Vector2> spine = new List<Vector2>();
        Assert.True(scene.LeftArm.TryGetSpine(spine));
        Assert.Equal(4, spine.Count);
        Play.Near(socket, spine[0]);

        // Player.Frame sends Start only to enabled scripts not yet started, so set-up runs on this
        // frame; after it the hinge is gone and the spine has one point more than ropePoints.
        scene.Activate();
        StandIn.Player.Frame();
        Assert.Null(scene.LeftHand.GetComponent<HingeJoint2D>());
        Assert.True(scene.LeftArm.TryGetSpine(spine));
        Assert.Equal(scene.LeftArm.ropePoints + 1, spine.Count);
        Play.Near(socket, spine[0], 0.01f);
        Play.Near(scene.LeftArm.Ankle, spine[spine.Count - 1]);
    }

    [Fact]
    public void ASlackRopeFallsKeepsItsSpacingAndLiesOnTheFloorNotThroughIt()
    {
        Scene scene = RopeHeldBetween(new Vector2(0f, 0.6f), new Vector2(-1.25f, 0.6f));
        Play.Frames(150);
        RopePoints rope = Play.Rope(scene.LeftArm);
        float lowest = float.MaxValue;
        for (int i = 0; i < rope.Count; i++)
        {
            // GetPoint(i + 1) reaches index Count, so the ankle is included in the lowest point,
            // and every link is checked against Spacing with 10% allowed.
            lowest = Mathf.Min(lowest, rope.GetPoint(i + 1).y);
            Assert.InRange(Vector2.Distance(rope.GetPoint(i), rope.GetPoint(i + 1)), 0f, rope.Spacing * 1.1f);
        }
        // Fallen onto the floor, and kept out of it by the rope's radius.
        Assert.InRange(lowest, scene.LeftArm.ropeRadius - 0.001f, scene.LeftArm.ropeRadius + 0.01f);
        Assert.False(rope.IsWrapped());
        // A slack, unwrapped rope has a taut path that is just the straight line between its ends,
        // compared to three decimals.
        Assert.Equal(Vector2.Distance(rope.GetPoint(0), rope.GetPoint(rope.Count)), rope.TautLength(out _, out _), 3);
    }

    [Fact]
    public void ASlackRopeBendsNowhereSharplyAndNoPointStraysOutOfReachOfEitherEnd()
    {
        Scene scene = RopeHeldBetween(new Vector2(0f, 2f), new Vector2(-1.25f, 2f));
        RopePoints rope = Play.Rope(scene.LeftArm);
        // Two links turning by ropeMaxBend span this across their joint.
        float across = 2f * rope.Spacing * Mathf.Cos(scene.LeftArm.ropeMaxBend * 0.5f * Mathf.Deg2Rad);
        for (int frame = 0; frame < 20; frame++)
        {
            StandIn.Player.Frame();
            for (int i = 1; i < rope.Count; i++)
            {
                Vector2 point = rope.GetPoint(i);
                Assert.True(Vector2.Distance(rope.GetPoint(i - 1), rope.GetPoint(i + 1)) > across - 0.01f, "no kink");
                // Point i is at most i links of Spacing from the socket and Count - i links from
                // the ankle, so no point may sit farther from either end than its links could
                // span; 0.001 allows for float error.
                Assert.True(Vector2.Distance(point, rope.GetPoint(0)) <= i * rope.Spacing + 0.001f, "in reach of the socket");
                Assert.True(Vector2.Distance(point, rope.GetPoint(rope.Count)) <= (rope.Count - i) * rope.Spacing + 0.001f, "in reach of the foot");
            }
        }
    }

    [Fact]
    public void ARopeYankedDownOntoAThinBarCatchesOnItRatherThanPassingThrough()
    {
        Scene scene = Play.Start(built => Scene.Box(built.Level, "Bar", new Vector2(-1.375f, 2.9f), new Vector2(0.6f, 0.02f), 0f));
        Rigidbody2D foot = scene.LeftHand.Body;
        // Kinematic ends follow only the positions set on them, so the drop below is a jump within
        // one step rather than a fall.
        scene.Head.bodyType = foot.bodyType = RigidbodyType2D.Kinematic;
        scene.Head.position = new Vector2(0f, 3f);
        foot.rotation = 180f;
        foot.position = new Vector2(-2.6f, 3f);
        scene.LeftArm.ResetRope();
        // One frame first lets the rope settle level before the jump.
        StandIn.Player.Frame();
        // The ends drop 0.8 in one step, past both ends of the bar, so the points over it skip it.
        scene.Head.position += new Vector2(0f, -0.8f);
        foot.position += new Vector2(0f, -0.8f);
        Play.Frames(30);
        RopePoints rope = Play.Rope(scene.LeftArm);
        // The middle point lies over the bar, and it must rest at 2.91 plus the rope radius, to
        // two decimals, rather than fall below it.
        Assert.Equal(2.91f + scene.LeftArm.ropeRadius, rope.GetPoint(rope.Count / 2).y, 2);
    }

    [Fact]
    public void TheTautPathWrapsOverAnEdgeAndTheReachIsMeasuredFromIt()
    {
        Scene scene = HungOverTheLedge();
        RopePoints rope = Play.Rope(scene.LeftArm);
        float taut = rope.TautLength(out _, out _);
        Assert.True(rope.IsWrapped());
        // Bends[1] picks the rope point where the taut path turns, expected within 0.2 of the
        // ledge corner, and it must be the same point the leg reports as ReachPivot.
        Vector2 pivot = rope.GetPoint(rope.Bends[1]);
        Play.Near(new Vector2(-0.8f, 4.45f), pivot, 0.2f);
        Assert.Equal(pivot, scene.LeftArm.ReachPivot);
        // ReachLength is RopeLength less the taut path from pivot to ankle: for example, a rope of
        // 2.5 with a taut path of 2.7 whose socket-to-pivot leg is 1.2 gives 2.5 - 1.5 = 1.0.
        Assert.Equal(scene.LeftArm.RopeLength - (taut - Vector2.Distance(rope.GetPoint(0), pivot)), scene.LeftArm.ReachLength, 3);
        // The wrapped path must beat the straight socket-to-ankle line by over 0.05.
        Assert.True(taut > Vector2.Distance(rope.GetPoint(0), rope.GetPoint(rope.Count)) + 0.05f);
        Assert.True(scene.Head.position.y > 2f, "hangs from the edge");
    }

    [Fact]
    public void APlantedHandCarriesTheBodyAndAFreeFootIsHeldAtTheRopesLength()
    {
        Scene scene = Play.Start();
        Play.Frames(60, () => scene.LeftHand.Stick());
        Assert.True(scene.Head.position.y > 1f, "carried off the floor");
        // A planted leg may stretch from 2.5 up to six RopeGive past it.
        Assert.InRange(Stretch(scene, scene.LeftArm, -0.25f), 2.5f, 2.5f + 6 * scene.LeftArm.RopeGive);

        // Second case: a free right foot hanging beside a fixed head may sit between 2.4 and 2%
        // plus 0.02 over 2.5, that is 2.57.
        scene = HeadHeldAt(new Vector2(0f, 3.5f));
        Play.Place(scene.RightHand.Body, new Vector2(1f, 3.4f));
        Play.Frames(100);
        Assert.InRange(Stretch(scene, scene.RightArm, 0.25f), 2.4f, 2.5f * 1.02f + 0.02f);
    }

    [Fact]
    public void AFreeFootSnappedTightIsBrakedWithTheBodyAndSwingsOn()
    {
        Scene scene = Play.Start();
        Play.Place(scene.Head, new Vector2(0f, 2.5f));
        scene.LeftHand.Body.rotation = 0f;
        // The foot is placed near the rope's full length, so the -10 throw along x snaps the rope
        // tight within the single frame that follows.
        Play.Place(scene.LeftHand.Body, new Vector2(-2.65f, 2.4f));
        scene.LeftArm.ResetRope();
        scene.LeftHand.Body.linearVelocity = new Vector2(-10f, 2f);
        StandIn.Player.Frame();
        // The stop is shared by mass, so the body is pulled after the foot, and the foot keeps some
        // of what it lost as swing.
        Assert.True(scene.Head.linearVelocity.x < -1f);
        Assert.True(scene.LeftHand.Body.linearVelocity.x > -8f);
        Assert.True(scene.LeftHand.Body.linearVelocity.y > 4f);
    }

    [Fact]
    public void AFreeFootIsCarriedRoundTheOtherPlantedFootAsTheBodySwingsRoundIt()
    {
        Scene scene = Play.Start();
        // A frame first so Start has run before the feet are turned, placed and pinned.
        StandIn.Player.Frame();
        scene.LeftHand.Body.rotation = scene.RightHand.Body.rotation = 0f;
        Play.Place(scene.LeftHand.Body, new Vector2(-1.6f, 3.86f));
        scene.LeftHand.Stick();
        Play.Place(scene.Head, new Vector2(-1.35f, 1.9f));
        scene.Head.linearVelocity = new Vector2(5f, 0f);
        Play.Place(scene.RightHand.Body, new Vector2(1.5f, 1.8f));
        scene.LeftArm.ResetRope();
        scene.RightArm.ResetRope();
        // strand points from the planted left ankle to the free right foot; (-y, x) turns it a
        // quarter anticlockwise, the direction the foot moves as the body turns anticlockwise
        // about that ankle, and the foot's speed that way must exceed 0.4.
        Vector2 strand = scene.RightHand.Body.position - scene.LeftArm.Ankle;
        StandIn.Player.Frame();
        // The body turns anticlockwise round the planted foot, and so is the free one sent.
        Vector2 round = new Vector2(-strand.y, strand.x).normalized;
        Assert.True(Vector2.Dot(scene.RightHand.Body.linearVelocity, round) > 0.4f);
    }

    [Fact]
    public void AFreeFootHookedOverAnEdgeIsHeldLikeAPlantedOne()
    {
        Scene scene = Play.Start();
        // Lying on the ledge with its ankle just past the edge, the rope hanging straight down from
        // it 0.1 past its length.
        scene.LeftHand.Body.rotation = 180f;
        Play.Place(scene.LeftHand.Body, new Vector2(-0.85f, 4.53f));
        Play.Place(scene.Head, new Vector2(-0.5f, 1.93f));
        scene.LeftArm.ResetRope();
        StandIn.Player.Frame();
        // The foot is not stuck, only lying hooked, yet its over-long rope lifts the head within
        // the first frame.
        Assert.False(scene.LeftHand.IsStuck);
        Assert.True(scene.Head.linearVelocity.y > 0.1f, "carried up on the stretched leg");
    }

    [Fact]
    public void AFreeFootBesideAPlantedOneTakesUpPartOfThatLegsStretch()
    {
        // The left leg planted under the ledge at about its length; the right rope slack.
        Scene scene = HeadHeldAt(new Vector2(-1.35f, 1.36f));
        StandIn.Player.Frame();
        scene.LeftHand.Body.rotation = scene.RightHand.Body.rotation = 0f;
        Play.Place(scene.LeftHand.Body, new Vector2(-1.6f, 3.86f));
        scene.LeftHand.Stick();
        // Two places for the free foot: at x -1, 0.6 from the planted foot at -1.6, it must be
        // drawn 0.025 beyond its fall; at 0.5 it only falls.
        foreach ((float x, float drawn) in new[] { (-1f, 0.025f), (0.5f, 0f) })
        {
            Play.Place(scene.RightHand.Body, new Vector2(x, 3.3f));
            scene.LeftArm.ResetRope();
            scene.RightArm.ResetRope();
            StandIn.Player.Frame();
            // Gravity alone takes it 0.004 down in a step; within feetTogether it is drawn in too.
            Assert.InRange(3.3f - 0.004f - scene.RightHand.Body.position.y, drawn - 0.001f, drawn + 0.005f);
        }
    }

    [Fact]
    public void AFootThatCrossedTheFloorInOneStepIsPutBack()
    {
        Scene scene = HeadHeldAt(new Vector2(0f, 1.5f));
        Play.Place(scene.RightHand.Body, new Vector2(0.8f, 0.5f));
        StandIn.Player.Frame();
        // From 0.5 to -0.7 between frames, the foot jumps through the floor in one step, and the
        // next frame must leave it above y 0.
        Play.Place(scene.RightHand.Body, new Vector2(0.8f, -0.7f));
        StandIn.Player.Frame();
        Assert.True(scene.RightHand.Body.position.y > 0f);
    }

    [Fact]
    public void AFreeFootJustPastTheRopesLengthIsDrawnBackByAShareOfTheStretch()
    {
        // Pointing away from the head, as LineUpFoot keeps it, with the ankle 2.545 out.
        Scene scene = RopeHeldBetween(new Vector2(0f, 2f), new Vector2(-0.25f - 2.545f - 0.1f, 2f), RigidbodyType2D.Kinematic);
        Rigidbody2D foot = scene.LeftHand.Body;
        StandIn.Player.Frame();
        // 30% of the 0.025 past the 0.02 tolerance, towards the head.
        Assert.InRange(foot.position.x + 0.25f + 2.545f + 0.1f, 0.0072f, 0.0078f);
        Assert.Equal(2f, foot.position.y, 3);
    }

    [Fact]
    public void AnOverStretchedLegIsBroughtBackToItsLongest()
    {
        Scene scene = HeadHeldAt(new Vector2(0f, 2f));
        // At x -3.2 the free leg is well past its length; one frame must bring the ankle within
        // 2.57 of the socket.
        Play.Place(scene.LeftHand.Body, new Vector2(-3.2f, 2f));
        scene.LeftArm.ResetRope();
        StandIn.Player.Frame();
        Assert.InRange(Stretch(scene, scene.LeftArm, -0.25f), 2.5f, 2.5f * 1.02f + 0.02f);

        scene = Play.Start();
        // Planted case: after ten frames of Stick the hand is anchored, then the head is pushed
        // down to y 0.4; one frame must pull the stretch into a bound six RopeGive wider.
        Play.Frames(10, () => scene.LeftHand.Stick());
        Assert.True(scene.LeftHand.IsAnchored);
        Play.Place(scene.Head, new Vector2(0f, 0.4f));
        StandIn.Player.Frame();
        Assert.InRange(Stretch(scene, scene.LeftArm, -0.25f), 2.5f, 2.5f * 1.02f + 6 * scene.LeftArm.RopeGive + 0.02f);
    }

    [Fact]
    public void AFreeFootTurnsAwayFromTheHeadEasedAndCappedAndAStuckOneIsLeftAsItIs()
    {
        Scene scene = RopeHeldBetween(new Vector2(0f, 2f), new Vector2(-1.5f, 2f), RigidbodyType2D.Kinematic, 90f);
        Rigidbody2D foot = scene.LeftHand.Body;
        StandIn.Player.Frame();
        // 90 degrees off turns by the cap, 720 a second; 5 off by the ease, 28% of it.
        Assert.Equal(90f + 14.4f, foot.rotation, 3);
        foot.rotation = 175f;
        StandIn.Player.Frame();
        Assert.InRange(foot.rotation, 176.2f, 176.9f);

        // A dynamic foot then pinned under the ledge must keep its turn of 0 through five frames.
        scene.LeftHand.Body.bodyType = RigidbodyType2D.Dynamic;
        scene.LeftHand.Body.rotation = 0f;
        Play.Place(scene.LeftHand.Body, new Vector2(-1.2f, 3.86f));
        scene.LeftHand.Stick();
        Play.Frames(5);
        Assert.True(scene.LeftHand.IsStuck);
        Assert.Equal(0f, scene.LeftHand.Body.rotation);
    }

    [Fact]
    public void TheFootLosesItsGripWhileTheRopePullsItAndOnValidateRebuildsItsMaterials()
    {
        Scene scene = HeadHeldAt(new Vector2(0f, 3.5f));
        Collider2D palm = scene.RightHand.GetComponent<Collider2D>();
        // Friction starts at 0.4, is 0 after 60 frames of hanging on the rope, is still 0 two
        // frames after the head moves close, and is 0.4 again by the eighth.
        Assert.Equal(0.4f, palm.sharedMaterial.friction);
        Play.Place(scene.RightHand.Body, new Vector2(1f, 3.4f));
        Play.Frames(60);
        Assert.Equal(0f, palm.sharedMaterial.friction);

        scene.Head.position = scene.RightHand.Body.position + new Vector2(-0.5f, 0.5f);
        Play.Frames(2);
        Assert.Equal(0f, palm.sharedMaterial.friction);
        Play.Frames(6);
        Assert.Equal(0.4f, palm.sharedMaterial.friction);

        // Setting legFriction alone does not reach the palm; the OnValidate message rebuilds its
        // material from the new value.
        Scene.Set(scene.RightArm, "legFriction", 0.9f);
        scene.RightArm.SendMessage("OnValidate");
        Assert.Equal(0.9f, palm.sharedMaterial.friction);
    }

    [Fact]
    public void AFootRestingOnTheHeadIsLetThroughItAndCollidesAgainOnceClear()
    {
        Scene scene = HeadHeldAt(new Vector2(0f, 1.5f));
        Collider2D palm = scene.RightHand.GetComponent<Collider2D>();
        Collider2D head = scene.Head.GetComponent<Collider2D>();
        scene.RightHand.Body.rotation = 0f;
        // The palm starts level, 0.01 above 1.5 + 0.35 + 0.1, resting on the head.
        Play.Place(scene.RightHand.Body, new Vector2(0f, 1.5f + 0.35f + 0.1f + 0.01f));
        scene.RightArm.ResetRope();
        int ignoredAt = -1, restoredAt = -1;
        // The loop stops at the frame collision returns, or after 60 frames.
        for (int frame = 0; frame < 60 && restoredAt < 0; frame++)
        {
            StandIn.Player.Frame();
            bool ignored = Physics2D.GetIgnoreCollision(palm, head);
            if (ignored && ignoredAt < 0) ignoredAt = frame;
            if (!ignored && ignoredAt >= 0) restoredAt = frame;
        }
        // Resting for over 0.25 s lets it through; once 0.12 clear below, it collides again.
        Assert.InRange(ignoredAt, 12, 20);
        Assert.True(restoredAt > ignoredAt);
        // By the time collision returns, the foot must be under 1.5 - 0.35.
        Assert.True(scene.RightHand.Body.position.y < 1.5f - 0.35f);
    }

    [Fact]
    public void TheRopeIsDrawnSaggingAndTrailingWhenSlackStraightWhenTautAndRoundAnEdgeWhenWrapped()
    {
        List<Vector2> spine = new List<Vector2>();
        Scene scene = RopeHeldBetween(new Vector2(0f, 2f), new Vector2(-1.25f, 2f));
        // 20 frames let the middle of the slack rope drop over 0.3 below its ends at y 2.
        Play.Frames(20);
        scene.LeftArm.TryGetSpine(spine);
        Assert.True(spine[spine.Count / 2].y < 1.7f, "sags");

        // Ends one above the other, both moving right: the rope trails to the left.
        scene.Head.bodyType = scene.LeftHand.Body.bodyType = RigidbodyType2D.Kinematic;
        scene.LeftHand.Body.position = new Vector2(-0.25f, 1f);
        scene.LeftArm.ResetRope();
        scene.Head.linearVelocity = scene.LeftHand.Body.linearVelocity = new Vector2(4f, 0f);
        Play.Frames(15);
        scene.LeftArm.TryGetSpine(spine);
        // Moving at 4 along x, the middle point must lag over 0.1 left of the ends' midpoint.
        Assert.True(spine[spine.Count / 2].x < (spine[0].x + spine[spine.Count - 1].x) / 2f - 0.1f, "trails");

        scene = HeadHeldAt(new Vector2(0f, 3.5f));
        Play.Place(scene.RightHand.Body, new Vector2(1f, 3.4f));
        Play.Frames(100);
        scene.RightArm.TryGetSpine(spine);
        Vector2 along = (spine[spine.Count - 1] - spine[0]).normalized;
        foreach (Vector2 point in spine)
        {
            Vector2 off = point - spine[0];
            // The 2D cross of each offset with the unit chord is that point's distance from the
            // straight line; a taut rope keeps each within 0.02.
            Assert.True(Mathf.Abs(off.x * along.y - off.y * along.x) < 0.02f, "straight");
        }

        scene = HungOverTheLedge();
        scene.LeftArm.TryGetSpine(spine);
        Vector2 corner = new Vector2(-0.8f, 4.45f);
        // One spine point must lie within 0.1 of the corner; ClosestPoint returns a point
        // unchanged when it is on or in the collider, so at most two points may touch or sit
        // inside the ledge.
        Assert.Contains(spine, point => Vector2.Distance(point, corner) < 0.1f);
        Assert.InRange(spine.FindAll(point => scene.Ledge.ClosestPoint(point).Equals(point)).Count, 0, 2);
    }

    [Fact]
    public void TheDrawnBowIsCutShortBySomethingInItsWayAndComesBackOnceItIsGone()
    {
        // A slack rope held 0.4 over the ledge: its bow, 0.6 deep, would reach into it.
        Scene scene = RopeHeldBetween(new Vector2(-1f, 4.85f), new Vector2(-2.15f, 4.85f));
        List<Vector2> spine = new List<Vector2>();
        Play.Frames(20);
        scene.LeftArm.TryGetSpine(spine);
        Assert.Equal(4.45f + scene.LeftArm.ropeRadius, spine[spine.Count / 2].y, 2);

        // Deactivating the ledge's object turns its collider off, and within 20 frames the bow
        // sags to its full ropeMaxBow below the ends.
        scene.Ledge.gameObject.SetActive(false);
        Play.Frames(20);
        scene.LeftArm.TryGetSpine(spine);
        Assert.Equal(4.85f - scene.LeftArm.ropeMaxBow, spine[spine.Count / 2].y, 2);
    }
}
