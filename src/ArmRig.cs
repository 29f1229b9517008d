using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One build of the swinging leg.
///
/// The leg was built as a row of small parts ending in a foot, joined by
/// hinges. At start only the foot is kept. The rest of the leg becomes a rope
/// between the shoulder and the foot.
///
/// The rope keeps its length. When it is tight the foot is the end that
/// gives way. A planted foot lets the leg stretch like a spring, which
/// carries the body. A free foot is braked or drawn back along the rope.
///
/// Only fixed things and unmoving bodies stop the foot. This character's
/// own parts do not, and neither does anything that is free to be pushed.
/// </summary>
[SelectionBase]
public class ArmRig : MonoBehaviour
{
    public enum Side
    {
        Left = -1,
        Right = 1,
    }

    private const float SlackTolerance = 0.02f;
    private const float TakeUp = 0.3f;
    private const float MaxOverstretch = 0.6f;
    private const float MaxReach = 1.02f;
    private const float MaxGive = 6f;
    private const float SnapFrom = 2f;
    private const float SnapFullBy = 5f;
    private const float SettleBelow = 1.5f;
    private const float SettleGoneBy = 3f;
    private const float CarryFrom = 2f;
    private const float CarryFullBy = 4f;
    private const float FollowFrom = 1.5f;
    private const float FollowFullBy = 3f;
    private const float FollowReach = 2.2f;
    private const float FollowTopSpeed = 16f;
    private const float TogetherLead = 0.25f;
    private const float TogetherPull = 0.12f;
    private const float FootGripAfter = 0.1f;
    private const float FootTurnSpeed = 720f;
    private const float FootTurnEase = 0.06f;
    private const float HeadTouch = 0.02f;
    private const float HeadClear = 0.12f;
    private const float HeadRestSpeed = 0.6f;
    private const float HeadRestTime = 0.25f;
    private const float FarFromHead = 1.5f;
    private const float CaughtProbe = 0.05f;
    private const float Skin = 0.01f;
    private const float FacingMove = -0.3f;

    [SerializeField] private Rigidbody2D body;

    // The rigid parts the leg was built with. All but the foot are switched
    // off at start.
    [SerializeField] private Rigidbody2D[] links;

    // One joint per gap between parts. The first gives the socket on the
    // body, and the last gives the ankle on the foot.
    [SerializeField] private HingeJoint2D[] joints;

    [SerializeField] private ArmHand hand;

    // How many extra points the rope is drawn with, between its two ends.
    [Header("Rope")]
    [Range(4, 64)]
    public int ropePoints = 24;

    // How long the rope is: the gap it keeps between the shoulder and the
    // foot.
    public float ropeLength = 2.5f;

    // Air drag on every point. It is what brings the rope to rest.
    [Range(0f, 1f)]
    public float ropeDrag = 0.02f;

    // How hard the rope is solved, and into how many smaller steps it is
    // split.
    [Range(1, 120)]
    public int ropeIterations = 32;
    [Range(1, 8)]
    public int ropeSubsteps = 4;

    // How far any joint may come from the straight line between the points
    // to either side of it. Four points need very little; more points or a
    // longer taut rope need more headroom.
    [Range(5f, 170f)]
    public float ropeMaxBend = 40f;

    public float ropeRadius = 0.08f;

    // How far the rope may belly outwards, and how fast it resists
    // passing that. These are what keep it from flicking around edges.
    [Header("Rope rules")]
    public float ropeMaxBow = 0.6f;
    public float ropeBowEase = 0.12f;
    public float ropeTrail = 0.1f;

    // How much of the speed a free foot loses when the rope snaps tight is
    // handed back to it as swing, and how far the leg gives under a pull.
    [SerializeField, Range(0f, 1f)] private float ropeKeepSpeed = 0.9f;
    [SerializeField] private float ropeGive = 0.04f;

    // How much of gravity a fast-swinging foot is spared.
    [SerializeField, Range(0f, 1f)] private float swingCarry = 0.8f;

    // How fast a slow sideways swing of the foot is settled.
    [SerializeField] private float footSettle = 5f;

    // How hard a free foot is carried round the other, planted foot when
    // the body swings round it.
    [SerializeField] private float swingFollow = 8f;

    // How close a free foot has to be to a planted one to share that leg's
    // stretch.
    [SerializeField] private float feetTogether = 1f;

    [Header("Foot")]
    [SerializeField] private float footMass = 0.35f;

    // How much friction the foot has while the rope is not pulling it.
    [SerializeField] private float legFriction = 0.4f;

    private RopePoints rope;
    private BungoCharacter character;
    private ArmRig other;

    private Collider2D[] headColliders;
    private Collider2D[] footColliders;
    private PhysicsMaterial2D footLoose;
    private PhysicsMaterial2D footPulled;

    // From each body's origin to the point each end hangs on. They are
    // always taken from wherever the body currently is.
    private Vector2 socketLocal;
    private Vector2 ankleLocal;

    // Where the foot's reach is measured from, and how far it goes. Over an
    // edge this is where the rope meets the edge.
    private Vector2 reachPivot;
    private float reachLength;

    private bool initialised;

    // Whether the previous step was tight.
    private bool wasTight;

    // Raw stretch of the leg beyond its length, and how long the rope has
    // been slack.
    private float stretch;
    private float slackFor;

    // How long the foot has rested on the head, and whether it is being let
    // through it. Both go back once the foot leaves again.
    private float onHeadFor;
    private bool passingHead;
    private bool footIsPulled;

    // Where the foot was the step before, so a fixed thing crossed on the
    // way here is caught.
    private Vector2 footWas;

    // For drawing.
    private RopeShape shape;

    /// <summary>
    /// Shared by every rig. Each use reads its results before the next cast.
    /// </summary>
    private static readonly RaycastHit2D[] castHits = new RaycastHit2D[16];
    private static ContactFilter2D solid = MakeSolidFilter();

    public ArmHand Hand => hand;

    public float RopeLength => ropeLength;
    public float RopeGive => ropeGive;

    // Where the foot is held.
    public Vector2 Ankle => hand.Body.GetRelativePoint(ankleLocal);

    public Vector2 ReachPivot => reachPivot;
    public float ReachLength => reachLength;

    // Where the rope hangs from the body, with the body's turn applied.
    public Vector2 SocketOffset => body.GetRelativeVector(socketLocal);

    private static ContactFilter2D MakeSolidFilter()
    {
        ContactFilter2D filter = new ContactFilter2D();
        // Triggers are left out of every cast, so only solid colliders stop the foot.
        filter.useTriggers = false;
        return filter;
    }

    private void Start()
    {
        Initialise();
    }

    // Live tuning: the foot's materials are rebuilt so a changed friction
    // takes effect.
    private void OnValidate()
    {
        // Only after setup, since the foot's colliders are gathered then.
        if (initialised) ApplyFootSurface();
    }

    public void Initialise()
    {
        if (initialised) return;
        if (body == null || hand == null || joints == null || joints.Length == 0) return;

        character = GetComponentInParent<BungoCharacter>();
        if (character != null)
        {
            other = character.LeftArm == this ? character.RightArm : character.LeftArm;
        }

        HingeJoint2D first = joints[0];
        HingeJoint2D last = joints[joints.Length - 1];
        // Both anchors are read before the last joint goes.
        socketLocal = first.connectedAnchor;
        ankleLocal = last.anchor;

        // The foot is moved directly rather than connected to anything, so
        // the joint that used to hold it to the leg goes.
        last.enabled = false;
        // Destroy only takes effect at the end of the frame, so the joint is disabled first to
        // stop it acting meanwhile.
        Destroy(last);

        // Only the foot part is in use, so all but it are switched off.
        foreach (Rigidbody2D link in links)
        {
            if (link != hand.Body)
            {
                link.gameObject.SetActive(false);
            }
        }

        hand.Body.mass = footMass;

        // It is turned directly, in LineUpFoot, rather than by the physics.
        hand.Body.freezeRotation = true;

        // The head for keeping off.
        headColliders = body.GetComponents<Collider2D>();

        ApplyFootSurface();

        rope = new RopePoints(this, character);
        shape = new RopeShape(this, rope);
        initialised = true;
        // ResetRope does nothing until initialised is set, so the flag goes first.
        ResetRope();
    }

    // Lays the rope back between the shoulder and the foot as they are now.
    public void ResetRope()
    {
        if (!initialised) return;

        Vector2 start = body.GetRelativePoint(socketLocal);
        Vector2 end = hand.Body.GetRelativePoint(ankleLocal);
        rope.Reset(start, end);
        shape.Reset();
        wasTight = false;
        reachPivot = end;
        reachLength = ropeLength;
        // Starting at FootGripAfter counts the rope as slack long enough already, so the foot
        // starts with its gripping material.
        slackFor = FootGripAfter;
        // Recording the foot here means a reset is never taken as passing through something.
        footWas = hand.Body.worldCenterOfMass;
    }

    private void FixedUpdate()
    {
        // Also called every step, so a rig whose references were missing at Start still comes up.
        // Until then nothing runs.
        Initialise();
        if (!initialised) return;

        float dt = Time.fixedDeltaTime;
        hand.Step(dt);

        // The leg is tracked against the body, so it follows along when
        // the body is moved by something else. If the body has come adrift
        // of the rope, the rope is laid again.
        Vector2 start = body.GetRelativePoint(socketLocal);
        Vector2 drift = start - rope.GetPoint(0);
        // Drifting more than ropeLength, 2.5 by default, from the rope's first point lays the rope
        // afresh.
        if (drift.sqrMagnitude > ropeLength * ropeLength)
        {
            ResetRope();
        }

        // The foot is stopped from passing through fixed things before the
        // rope is stepped.
        KeepFootOnItsSide();
        // Read after the foot may have been put back, so the rope steps with its corrected place.
        Vector2 end = hand.Body.GetRelativePoint(ankleLocal);

        rope.Step(start, end, dt);

        Pull(dt, out Vector2 towardHead);

        // Runs after Pull, so the grip follows whether the rope went tight this step.
        UpdateFootGrip(dt);
        KeepOffHead(dt);
        LineUpFoot(dt, towardHead);
        // Last, after every speed change of the step.
        HardStop();

        shape.Step(dt, start, end, body.linearVelocity, hand.Body.linearVelocity);
    }

    // Takes up the slack along the rope. When the rope is tight, it lets the
    // leg give and brakes the body and the foot as they part.
    private void Pull(float dt, out Vector2 towardHead)
    {
        Vector2 direction;
        float taut = rope.TautLength(out direction, out towardHead);
        // Capped at 0.6, so a badly overstretched rope drives the spring and the take-up no harder
        // than that.
        float over = Mathf.Min(taut - ropeLength, MaxOverstretch);
        stretch = over;
        UpdateReach(taut);

        Rigidbody2D foot = hand.Body;
        bool sticky = hand.IsAnchored;

        // A free foot beside a planted one takes on some of that leg's
        // stretch.
        if (!sticky && IsBesideStuckFoot(foot))
        {
            // This is 0.12 whenever the other leg is within 0.13 of its length or longer. It is
            // less only when that leg is slacker.
            float shared = Mathf.Min(other.stretch + TogetherLead, TogetherPull);
            over = Mathf.Max(over, shared);
        }

        // How fast the body and the foot are parting along the rope.
        float bodyParting = -Vector2.Dot(body.linearVelocity, direction);
        float footParting = -Vector2.Dot(foot.linearVelocity, towardHead);
        float parting = bodyParting + footParting;

        // What the gap is doing once its slack is used up, in metres a
        // second.
        float closing = parting;
        if (over < 0f)
        {
            // Slack has to be used up first. With over at -0.1 and dt 0.02, the two must part
            // faster than 5 m/s before closing turns positive.
            closing = parting + over / dt;
        }

        // The rope counts as tight if it is taut or the two will part past
        // its length this step.
        bool tense = over > -SlackTolerance || closing > 0f;

        // A free foot that cannot move back toward the head is held like a
        // planted one.
        bool caught = !sticky && tense && IsFootCaught(towardHead);

        if ((sticky || caught) && ropeGive > 0f)
        {
            float gain = StretchLeg(dt, over, parting, direction);

            // What the body is pulled by is handed to a caught foot too, in
            // the ratio of their masses.
            if (caught)
            {
                // The momentum the spring gave the body goes to the foot and what it holds. A gain
                // of 0.5 m/s on a body of 1 gives a lone foot of 0.35 about 1.43 m/s toward the
                // head.
                float footGain = gain * body.mass / (foot.mass + HeldMass());
                ChangeFootSpeed(towardHead * footGain);
            }
        }
        else if (closing > 0f)
        {
            StopParting(foot, sticky, closing, direction, towardHead);
        }

        if (!sticky)
        {
            TakeUpStretch(over, towardHead);
            if (tense)
            {
                EaseSwing(dt, foot, towardHead);
                SwingRound(dt, foot);
            }
        }

        wasTight = tense;
    }

    // Where the foot's reach is measured from, and how long it may be. Over
    // an edge, the part of the rope past the edge, out to the foot, is taken
    // off the length, which leaves how far the body may swing round the edge.
    private void UpdateReach(float taut)
    {
        if (rope.IsWrapped())
        {
            reachPivot = rope.GetPoint(rope.Bends[1]);
            float toEdge = Vector2.Distance(rope.GetPoint(0), reachPivot);
            float pastEdge = taut - toEdge;
            // Never shorter than 0.1, even when the rope past the edge is longer than ropeLength.
            reachLength = Mathf.Max(FootGripAfter, ropeLength - pastEdge);
        }
        else
        {
            reachPivot = rope.GetPoint(rope.Count);
            reachLength = ropeLength;
        }
    }

    // Whether the foot is close beside the other, planted one.
    private bool IsBesideStuckFoot(Rigidbody2D foot)
    {
        if (feetTogether <= 0f || other == null || !other.hand.IsAnchored) return false;
        float squared = (foot.position - other.hand.Body.position).sqrMagnitude;
        return squared < feetTogether * feetTogether;
    }

    // The leg as a damped spring on the body. It is stiff enough that
    // stretching by ropeGive holds up the whole character, and it is stepped
    // implicitly so it stays stable. Beyond the most the leg may give, the
    // body stops moving away from the foot. Returns the speed it gave the
    // body.
    private float StretchLeg(float dt, float over, float parting, Vector2 towardFoot)
    {
        if (over <= 0f) return 0f;

        // Stiffness is chosen so that a stretch of ropeGive alone carries the whole character's
        // weight. With TotalMass 2, gravity 9.81 and ropeGive 0.04 it is 490.5, and with a body
        // mass of 1 the critical damping is 2*sqrt(490.5), about 44.3.
        float stiffness = character.TotalMass * Physics2D.gravity.magnitude / ropeGive;
        float damping = 2f * Mathf.Sqrt(stiffness * body.mass);
        float force = stiffness * over + damping * parting;
        // Dividing by mass plus c*dt plus k*dt² is the implicit step. With the numbers above and
        // dt 0.02 the divisor is 1 + 0.886 + 0.196, about 2.08, so the change stays bounded
        // however stiff k gets.
        float effective = body.mass + damping * dt + stiffness * dt * dt;
        float change = force * dt / effective;
        // A negative change, where damping outruns the stretch, is dropped, so the leg only ever
        // pulls the body toward the foot and never pushes it off.
        if (change > 0f)
        {
            body.linearVelocity += towardFoot * change;
        }

        // Past six times ropeGive, 0.24 with the defaults, all of the body's speed away from the
        // foot is removed, whatever the spring gave.
        if (over > ropeGive * MaxGive)
        {
            float away = -Vector2.Dot(body.linearVelocity, towardFoot);
            if (away > 0f)
            {
                body.linearVelocity += towardFoot * away;
            }
        }
        return Mathf.Max(change, 0f);
    }

    // Stops the body and the foot parting, split between them by mass. A
    // planted foot takes none of it. A free foot that has just been snapped
    // tight swings on with some of the speed it lost.
    private void StopParting(Rigidbody2D foot, bool anchored, float stop, Vector2 towardFoot, Vector2 towardHead)
    {
        float bodyShare = 1f / body.mass;
        float footShare = 0f;
        if (!anchored)
        {
            footShare = 1f / (foot.mass + HeldMass());
        }

        // Taken before either speed changes, so SwingOn can measure what the snap took.
        Vector2 relativeBefore = foot.linearVelocity - body.linearVelocity;
        // The impulse is split by inverse mass so that the two speed changes add up to exactly
        // stop. With a body of 1, a foot of 0.35 and stop 3, the body gains about 0.78 and the
        // foot about 2.22 m/s. A planted foot has a share of zero, so the body takes all of it.
        float impulse = stop / (bodyShare + footShare);
        body.linearVelocity += towardFoot * (impulse * bodyShare);
        if (anchored) return;

        ChangeFootSpeed(towardHead * (impulse * footShare));
        // Only the first tight step counts as a snap, and only above 2 m/s. Snap rises from 0 at 2
        // to 1 at 5 m/s.
        if (!wasTight && stop > SnapFrom)
        {
            float snap = Mathf.InverseLerp(SnapFrom, SnapFullBy, stop);
            SwingOn(foot, towardHead, relativeBefore, snap);
        }
    }

    // Gives the foot back some of the speed the snap took. The speed goes
    // across the rope, on the side the foot was already going. If it was
    // going neither way, it goes on the upward side.
    private void SwingOn(Rigidbody2D foot, Vector2 towardHead, Vector2 relativeBefore, float snap)
    {
        Vector2 relative = foot.linearVelocity - body.linearVelocity;
        float before = relativeBefore.magnitude;
        float lost = before - relative.magnitude;
        if (lost <= 0f) return;

        Vector2 across = new Vector2(-towardHead.y, towardHead.x);
        float sideways = Vector2.Dot(relative, across);
        float side = 0f;
        // A sideways motion under 15% of the speed before the snap counts as none. If the rope is
        // also within about 11.5 degrees of vertical, side stays zero and no kick is given.
        if (Mathf.Abs(sideways) > 0.15f * before)
        {
            side = Mathf.Sign(sideways);
        }
        else if (Mathf.Abs(across.y) > 0.2f)
        {
            side = Mathf.Sign(across.y);
        }

        Vector2 kick = across * (side * ropeKeepSpeed * snap * lost);
        foot.linearVelocity += kick * SwingHelp();
    }

    // A slow sideways swing of the foot is settled. A fast one is spared
    // some of gravity, so it carries on round.
    private void EaseSwing(float dt, Rigidbody2D foot, Vector2 towardHead)
    {
        Vector2 across = new Vector2(-towardHead.y, towardHead.x);
        Vector2 motion = body.linearVelocity;
        if (rope.IsWrapped())
        {
            // Over an edge the swing is measured against the world, not
            // the body.
            motion = Vector2.zero;
        }
        float sideways = Vector2.Dot(foot.linearVelocity - motion, across);
        float speed = Mathf.Abs(sideways);
        if (speed < 0.0001f) return;

        Vector2 awayFromHead = across * Mathf.Sign(sideways);

        // Settling is full below 1.5 m/s sideways and gone by 3. The gravity relief starts at 2
        // and is full by 4, so both act between 2 and 3.
        float influence = 1f - Mathf.InverseLerp(SettleBelow, SettleGoneBy, speed);
        // Capped at 1 so a large footSettle or step can never reverse the swing.
        float settle = Mathf.Min(footSettle * dt, 1f) * influence;
        foot.linearVelocity -= awayFromHead * (speed * settle);

        float assist = Mathf.InverseLerp(CarryFrom, CarryFullBy, speed);
        float relief = foot.gravityScale * dt * swingCarry * assist;
        // This cancels that share of the foot's gravity for the step. At full assist with
        // swingCarry 0.8, the foot falls under a fifth of its usual pull.
        Vector2 deceleration = Physics2D.gravity * relief;
        foot.linearVelocity -= deceleration * SwingHelp();
    }

    // Brings the foot in toward the head by a share of the stretch each
    // step.
    private void TakeUpStretch(float over, Vector2 towardHead)
    {
        if (over <= SlackTolerance) return;
        // Thirty percent of the stretch beyond the 0.02 tolerance is taken each step. A stretch of
        // 0.22 moves the foot 0.06, or less if something is in its way.
        float shift = (over - SlackTolerance) * TakeUp;
        MoveFoot(towardHead * shift);
    }

    // While the body swings round the other, planted foot, a free foot is
    // carried round that foot the same way. It goes up to the speed the
    // body's turn would give it at its distance.
    private void SwingRound(float dt, Rigidbody2D foot)
    {
        if (swingFollow <= 0f || other == null || !other.hand.IsAnchored) return;

        Vector2 pivot = other.Ankle;
        Vector2 around = body.position - pivot;
        Vector2 strand = foot.position - pivot;
        float aroundSquared = around.sqrMagnitude;
        float legLength = strand.magnitude;
        // Near the pivot the turn rate means little. A body within 0.5 of the planted foot, or a
        // free foot within 0.5 of it, gets no help.
        if (aroundSquared < 0.25f || legLength < 0.5f) return;

        // The body's angular speed about the planted foot.
        Vector2 bodyVelocity = body.linearVelocity;
        // The cross product over the squared distance gives the body's turn in radians a second.
        // Help starts at 1.5 and is full by 3.
        float turnRate = (around.x * bodyVelocity.y - around.y * bodyVelocity.x) / aroundSquared;
        float assist = Mathf.InverseLerp(FollowFrom, FollowFullBy, Mathf.Abs(turnRate));
        if (assist <= 0f) return;

        Vector2 tangent = new Vector2(-strand.y, strand.x) * (Mathf.Sign(turnRate) / legLength);
        float orbit = Mathf.Abs(turnRate) * legLength;
        float cap = FollowReach * bodyVelocity.magnitude;
        // The target is the lowest of the orbit speed, 2.2 times the body's speed, and 16 m/s. At
        // 2 rad/s and a leg of 1.5 that is 3 m/s, provided the body moves at 1.4 m/s or more.
        float target = Mathf.Min(Mathf.Min(orbit, cap), FollowTopSpeed);
        float current = Vector2.Dot(foot.linearVelocity, tangent);
        // The foot is only ever sped up round the pivot, never slowed.
        if (target > current)
        {
            // The exponential approach keeps the share taken each step from depending on the step
            // length.
            float share = 1f - Mathf.Exp(-swingFollow * assist * dt);
            Vector2 push = tangent * ((target - current) * share);
            foot.linearVelocity += push * SwingHelp();
        }
    }

    // The mass of whatever the hand holds.
    private float HeldMass()
    {
        if (hand.HeldBody == null) return 0f;
        return hand.HeldBody.mass;
    }

    // How much of a push on the foot it keeps once what it holds shares it.
    private float SwingHelp()
    {
        float footMass = hand.Body.mass;
        // With nothing held this is 1. A held mass of 0.35 on a foot of 0.35 halves every push.
        return footMass / (footMass + HeldMass());
    }

    // The foot's change in speed, given to whatever it holds as well.
    private void ChangeFootSpeed(Vector2 change)
    {
        hand.Body.linearVelocity += change;
        if (hand.HeldBody != null)
        {
            hand.HeldBody.linearVelocity += change;
        }
    }

    // Whether the foot cannot move back toward the head, because something
    // is right in the way.
    private bool IsFootCaught(Vector2 towardHead)
    {
        if (towardHead.sqrMagnitude < 0.5f) return false;

        // Probing 0.05 ahead, the foot counts as caught when less than 0.025 is free.
        float headway = FreeDistance(hand.Body, towardHead, CaughtProbe);
        return headway < CaughtProbe * 0.5f;
    }

    // Moves the foot and whatever it holds as far along the shift as
    // nothing stops them. Returns how far they actually got.
    private float MoveFoot(Vector2 shift)
    {
        float distance = shift.magnitude;
        if (distance < 0.000001f) return 0f;

        Vector2 direction = shift / distance;
        float allowed = FreeDistance(hand.Body, direction, distance);

        if (hand.HeldBody != null)
        {
            float holding = FreeDistance(hand.HeldBody, direction, distance);
            // The foot and what it holds move together by the shorter free distance, so neither is
            // pushed into a wall.
            allowed = Mathf.Min(allowed, holding);
        }

        Vector2 moved = direction * allowed;
        hand.Body.position += moved;
        if (hand.HeldBody != null)
        {
            hand.HeldBody.position += moved;
        }
        return allowed;
    }

    private float FreeDistance(Rigidbody2D mover, Vector2 direction, float distance)
    {
        float allowed = distance;
        // The cast reaches Skin further so a wall just past the move is still found, and the foot
        // stops Skin short of it. Hits beyond the sixteenth are not seen.
        int found = mover.Cast(direction, solid, castHits, distance + Skin);
        for (int i = 0; i < found; i++)
        {
            RaycastHit2D hit = castHits[i];
            if (!IsInTheWay(hit.collider)) continue;
            // Only surfaces facing back against the move stop it, those with a dot below -0.3,
            // which is a normal within about 72.5 degrees of straight against the move. A surface
            // struck at a graze lets the foot slide on.
            if (Vector2.Dot(hit.normal, direction) >= FacingMove) continue;
            float to = Mathf.Max(0f, hit.distance - Skin);
            allowed = Mathf.Min(allowed, to);
        }
        return allowed;
    }

    // What a cast may stop against. It is not this character, and not
    // anything free to be pushed aside. That leaves the floor, the walls and
    // the platforms.
    private bool IsInTheWay(Collider2D collider)
    {
        if (character != null && character.Owns(collider)) return false;
        Rigidbody2D their = collider.attachedRigidbody;
        // Kinematic and static bodies, and colliders with no body at all, count as in the way.
        if (their != null && their.bodyType == RigidbodyType2D.Dynamic) return false;
        return true;
    }

    // Puts a free foot back where it was if it has passed through something
    // fixed since the step before, and stops it going on into it.
    private void KeepFootOnItsSide()
    {
        Rigidbody2D foot = hand.Body;
        Vector2 footNow = foot.worldCenterOfMass;

        RaycastHit2D block;
        block = default(RaycastHit2D);
        // A foot that IsStuck is never put back; only its position is recorded.
        bool blocked = !hand.IsStuck && FixedThingBetween(footWas, footNow, out block);
        if (!blocked)
        {
            footWas = footNow;
            return;
        }

        // The foot goes back by the whole step's travel, and footWas stays where it was.
        foot.position += footWas - footNow;
        StopGoing(foot, -block.normal);
    }

    // Whether anything in the way lies between the two points.
    private bool FixedThingBetween(Vector2 from, Vector2 to, out RaycastHit2D hit)
    {
        hit = default(RaycastHit2D);
        Vector2 path = to - from;
        float distance = path.magnitude;
        if (distance < 0.00001f) return false;

        int found = Physics2D.Raycast(from, path / distance, solid, castHits, distance);
        for (int i = 0; i < found; i++)
        {
            // A hit at zero distance, from a ray starting inside a collider, is skipped, so a foot
            // already touching a wall is not sent back.
            if (castHits[i].distance > 0f && IsInTheWay(castHits[i].collider))
            {
                hit = castHits[i];
                return true;
            }
        }
        return false;
    }

    // Tracking how long the rope has been slack. The foot loses its grip
    // while the rope pulls it, and for a moment after.
    private void UpdateFootGrip(float dt)
    {
        if (wasTight)
        {
            slackFor = 0f;
        }
        else
        {
            slackFor += dt;
        }

        SetFootPulled(slackFor < FootGripAfter);
    }

    // A foot left resting on the head is let through it. It collides with
    // the head again once it is clear of it, or once it is far from the
    // body.
    private void KeepOffHead(float dt)
    {
        if (headColliders == null || footColliders == null) return;

        Vector2 apart = hand.Body.position - body.position;
        // Past 1.5 from the body, contact with the head comes back at once and the rest timer
        // starts again.
        if (apart.sqrMagnitude > FarFromHead * FarFromHead)
        {
            if (passingHead) SetHeadIgnored(false);
            onHeadFor = 0f;
            return;
        }

        float gap = GapToHead();

        if (passingHead)
        {
            // Clearing at 0.12, well above the 0.02 touch, keeps the foot from flicking between
            // the two states.
            if (gap > HeadClear) SetHeadIgnored(false);
            return;
        }

        // Touching the head and barely moving against it.
        Vector2 velocity = hand.Body.linearVelocity - body.linearVelocity;
        float restSpeedSquared = HeadRestSpeed * HeadRestSpeed;
        bool resting = velocity.sqrMagnitude < restSpeedSquared;
        if (!hand.IsStuck && gap < HeadTouch && resting)
        {
            onHeadFor += dt;
        }
        else
        {
            onHeadFor = 0f;
        }

        if (onHeadFor > HeadRestTime)
        {
            SetHeadIgnored(true);
        }
    }

    // The closest distance between any part of the foot and any part of the
    // head, or very large if none can be measured.
    private float GapToHead()
    {
        // If no gap can be measured, the foot never counts as touching, and a foot being let
        // through gets contact back at once.
        float gap = float.MaxValue;
        foreach (Collider2D part in footColliders)
        {
            foreach (Collider2D head in headColliders)
            {
                ColliderDistance2D measured = part.Distance(head);
                if (measured.isValid)
                {
                    gap = Mathf.Min(gap, measured.distance);
                }
            }
        }
        return gap;
    }

    // Turns collisions between the foot and the head off or on.
    private void SetHeadIgnored(bool ignore)
    {
        passingHead = ignore;
        onHeadFor = 0f;
        foreach (Collider2D part in footColliders)
        {
            foreach (Collider2D head in headColliders)
            {
                Physics2D.IgnoreCollision(part, head, ignore);
            }
        }
    }

    // Turns a free foot to point away from the head along the rope, easing
    // in and capped in speed.
    private void LineUpFoot(float dt, Vector2 towardHead)
    {
        // A zero direction gives no angle to aim at, so the foot is left as it is.
        if (hand.IsStuck || towardHead.sqrMagnitude < 0.5f) return;

        Vector2 away = -towardHead;
        float wanted = Mathf.Atan2(away.y, away.x) * Mathf.Rad2Deg;
        float deficit = Mathf.DeltaAngle(hand.Body.rotation, wanted);

        // With dt 0.02 the ease closes about 28% of the gap per step, and the cap holds that to
        // 14.4 degrees.
        float ease = 1f - Mathf.Exp(-dt / FootTurnEase);
        float turn = Mathf.Clamp(deficit * ease, -FootTurnSpeed * dt, FootTurnSpeed * dt);
        hand.Body.rotation += turn;
    }

    // Hard stop: if the two have been pulled further apart than the leg
    // can ever be stretched, bring them back. Nothing in the spring model
    // stops them going apart when the foot is the end that gives way, so
    // without this the leg could be stretched without limit over a rough
    // stretch of ground.
    private void HardStop()
    {
        Vector2 start = body.GetRelativePoint(socketLocal);
        Vector2 offset = hand.Body.GetRelativePoint(ankleLocal) - start;
        float length = offset.magnitude;
        // With the defaults, 2.5 times 1.02 allows 2.55. A planted foot adds the six ropeGive that
        // StretchLeg allows, 0.24, for 2.79.
        float max = ropeLength * MaxReach;
        if (hand.IsAnchored)
        {
            max += ropeGive * MaxGive;
        }
        if (length <= max) return;

        Vector2 direction = offset / length;
        float excess = length - max;
        if (hand.IsAnchored)
        {
            BringBack(body, -direction, excess);
        }
        else
        {
            float gone = MoveFoot(-direction * excess);
            StopGoing(hand.Body, direction);

            // Whatever the foot could not be moved back by, because
            // something was in its way, is taken out of the body instead.
            float held = excess - gone;
            if (held > 0.001f)
            {
                BringBack(body, -direction, held);
            }
        }
    }

    private void BringBack(Rigidbody2D mover, Vector2 away, float distance)
    {
        mover.position -= away * distance;
        StopGoing(mover, away);
    }

    // Taking off the bit of the part of the motion that is still moving
    // apart, but keeping the rest rather than freezing the part outright.
    private void StopGoing(Rigidbody2D mover, Vector2 away)
    {
        float carried = Vector2.Dot(mover.linearVelocity, away);
        if (carried > 0f)
        {
            mover.linearVelocity -= away * carried;
        }
    }

    private void ApplyFootSurface()
    {
        footLoose = new PhysicsMaterial2D(name + " foot, loose");
        footLoose.friction = legFriction;
        footLoose.bounciness = 0f;

        footPulled = new PhysicsMaterial2D(name + " foot, pulled");
        footPulled.friction = 0f;
        footPulled.bounciness = 0f;

        // footColliders is first filled here. SetFootPulled and KeepOffHead do nothing until then.
        footColliders = hand.Body.GetComponents<Collider2D>();
        foreach (Collider2D part in footColliders)
        {
            // New materials are given in the current pulled state, so a live change does not also
            // flip the grip.
            part.sharedMaterial = footIsPulled ? footPulled : footLoose;
        }
    }

    // Swapping which material the foot is wearing, and only while the state
    // changes - assigning one each frame would rebuild the contacts for
    // nothing.
    private void SetFootPulled(bool pulled)
    {
        if (pulled == footIsPulled || footColliders == null) return;
        footIsPulled = pulled;
        foreach (Collider2D part in footColliders)
        {
            part.sharedMaterial = pulled ? footPulled : footLoose;
        }
    }

    public bool TryGetSpine(List<Vector2> result)
    {
        result.Clear();
        if (!initialised)
        {
            return FillBuiltLeg(result);
        }

        Vector2 start = body.transform.TransformPoint(socketLocal);
        Vector2 end = hand.transform.TransformPoint(ankleLocal);
        shape.Fill(start, end, result);
        return true;
    }

    // For a rig that has not been initialised, the leg as it was built.
    private bool FillBuiltLeg(List<Vector2> result)
    {
        if (joints == null || joints.Length == 0) return false;

        foreach (HingeJoint2D joint in joints)
        {
            if (joint == null) return false;
            Vector2 anchorAt = joint.transform.TransformPoint(joint.anchor);
            if (joint.connectedBody == null)
            {
                result.Add(anchorAt);
            }
            else
            {
                Vector2 connectedAt = joint.connectedBody.transform.TransformPoint(joint.connectedAnchor);
                // Midway between the anchors of both ends, since a stretched joint holds them
                // apart.
                result.Add((anchorAt + connectedAt) * 0.5f);
            }
        }
        return true;
    }

}
