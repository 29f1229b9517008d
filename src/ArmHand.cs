using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One of BungoCharacter's hands. It has a small palm collider and can be
/// stuck to a nearby surface, so the arm can hold part of Bungo's weight.
///
/// It cannot stick to Bungo's own body. A hand keeps what it is holding until
/// it is released.
///
/// Sticking first looks for the nearest surface within reach. When the palm
/// is not yet touching it, the hand is pulled towards it instead.
///
/// A hand stuck to a face that is too steep slides down it, and lets go where
/// the face ends.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class ArmHand : MonoBehaviour
{
    [SerializeField] private CapsuleCollider2D palm;

    [Header("Sticking")]
    [SerializeField] private float gripReach = 0.18f;
    [SerializeField] private float gripPull = 4f;
    private List<Collider2D> overlaps = new List<Collider2D>();
    private List<Collider2D> footColliders = new List<Collider2D>();

    /// <summary>
    /// A gap at or below this pins the hand at once; a wider gap within reach only pulls it closer.
    /// </summary>
    private const float TouchDistance = 0.03f;
    /// <summary>
    /// How far out from the face a probe starts. Feel casts 0.24, so a probe also reaches 0.12 past
    /// the face.
    /// </summary>
    private const float ProbeOut = 0.12f;
    /// <summary>
    /// Seconds during which a face the hand slid off is refused by CanStickTo.
    /// </summary>
    private const float SlidOffFor = 0.3f;

    private Rigidbody2D rb;
    private BungoCharacter character;
    private HingeJoint2D stickJoint;
    private SlipDust dust;
    private Collider2D stuckTo;
    private Rigidbody2D heldBody;
    private Vector2 stuckNormal;
    private bool stuckIsGrippy;

    private bool isSlipping;
    private float slipFor;
    [Header("Slipping")]
    [SerializeField, Range(0f, 90f)] private float slipFromAngle = 45f;
    [SerializeField] private float slipDelay = 1f;
    [SerializeField] private float slipSpeedGentle = 0.5f;
    [SerializeField] private float slipSpeed = 8f;
    private Collider2D slidOff;
    private float slidOffLeft;

    private static ContactFilter2D solid = MakeSolidFilter();
    private static ContactFilter2D MakeSolidFilter() =>
        new ContactFilter2D { useTriggers = false };
    /// <summary>
    /// Shared by every hand and only filled and read inside one call, so no list is allocated per
    /// cast.
    /// </summary>
    private static List<RaycastHit2D> felt = new List<RaycastHit2D>();

    private static List<Collider2D> atPoint = new List<Collider2D>();

    /// <summary>
    /// What FindSurface found the last time it was asked this step.
    /// </summary>
    private bool searchedThisStep;
    private bool searchFound;
    private Collider2D searchSurface;
    private Vector2 searchFootPoint;
    private Vector2 searchSurfacePoint;
    private float searchGap;

    private Collider2D releasedSurface;
    private float releasedFor;
    private float releasedDepth;

    /// <summary>Is a hand stuck to something?</summary>
    public bool IsStuck => stickJoint != null;
    /// <summary>Is the hand pinned to a surface rather than holding a loose
    /// body?</summary>
    public bool IsAnchored => IsStuck && heldBody == null;
    /// <summary>The loose thing the hand is gripping, or null.</summary>
    public Rigidbody2D HeldBody => heldBody;
    /// <summary>Is the hold sliding down the face it is on?</summary>
    public bool IsSlipping => isSlipping;

    /// <summary>Is any surface close enough to this hand for it to
    /// stick?</summary>
    public bool HasSomethingInReach
    {
        get
        {
            // A stuck hand counts as in reach without a search.
            if (IsStuck) return true;
            return FindSurface(out _, out _, out _, out _);
        }
    }

    /// <summary>This hand's own body.</summary>
    public Rigidbody2D Body
    {
        get
        {
            if (rb == null) rb = GetComponent<Rigidbody2D>();
            return rb;
        }
    }

    /// <summary>The palm's centre, in the world.</summary>
    public Vector2 PalmCentre =>
        transform.TransformPoint(palm.offset);

    /// <summary>
    /// Pin this hand to whatever surface its palm is over, or pull it towards
    /// the nearest one in reach. Does nothing if nothing is near enough, or if
    /// it is already stuck.
    /// </summary>
    public void Stick()
    {
        if (IsStuck) return;
        if (!FindSurface(out Collider2D surface, out Vector2 footPoint,
                         out Vector2 surfacePoint, out float gap)) return;
        // The gap is negative when the palm overlaps the surface, and that also pins.
        if (gap > TouchDistance) {
            PullOnto(footPoint, surfacePoint);
            return;
        }
        PinTo(surface, footPoint, surfacePoint);
    }

    /// <summary>
    /// Pull this hand towards the surface it is reaching for.
    /// </summary>
    private void PullOnto(Vector2 footPoint, Vector2 surfacePoint)
    {
        Vector2 direction = (surfacePoint - footPoint).normalized;
        // The pull is gripPull times the hand's own weight.
        float force = gripPull * Body.mass * Physics2D.gravity.magnitude;
        Body.AddForce(direction * force);
    }

    /// <summary>
    /// The actual pin: a hinge from the hand to the surface it is on.
    /// </summary>
    private void PinTo(Collider2D surface, Vector2 footPoint,
                       Vector2 surfacePoint)
    {
        stickJoint = gameObject.AddComponent<HingeJoint2D>();
        stickJoint.autoConfigureConnectedAnchor = false;
        stickJoint.enableCollision = true;
        stickJoint.anchor = transform.InverseTransformPoint(footPoint);
        // connectedBody must be set before SetStuckPoint, which picks world or body space from it.
        // A collider with no rigidbody leaves it null, and the anchor then stays in world space.
        stickJoint.connectedBody = surface.attachedRigidbody;
        SetStuckPoint(surfacePoint);
        heldBody = null;
        if (IsLoose(surface)) heldBody = surface.attachedRigidbody;
        // The surface just let go of is still ignored, so it stays ignored for this hold and Step
        // no longer restores it.
        if (releasedSurface == surface) {
            releasedSurface = null;
        } else {
            // Collisions between the hand and its hold stay off while stuck; Release passes the
            // surface to Step to restore them.
            SetIgnored(surface, true);
        }
        stuckTo = surface;
        Vector2 outward = PalmCentre - surfacePoint;
        // Falls back to up when the palm centre sits on the surface point and gives no direction.
        if (outward.sqrMagnitude > 1e-6f) {
            stuckNormal = outward.normalized;
        } else {
            stuckNormal = Vector2.up;
        }
        // Probe back along the normal to take the surface's own normal there.
        if (Feel(surface, surfacePoint + stuckNormal * ProbeOut, -stuckNormal,
                 out RaycastHit2D ground)) {
            stuckNormal = ground.normal;
        }
        stuckIsGrippy = surface.GetComponentInParent<Grippy>() != null;
        slipFor = 0f;
    }

    /// <summary>
    /// Let the hand go.
    /// </summary>
    public void Release()
    {
        if (stickJoint == null) return;
        // An earlier released surface must get its collisions back before this one takes its slot,
        // or it would stay ignored.
        RestoreReleased();
        releasedSurface = stuckTo;
        releasedFor = 0f;
        stuckTo = null;
        heldBody = null;
        isSlipping = false;
        slipFor = 0f;
        // Destroy only happens later in the frame, so the joint is disabled to stop it pulling
        // now. DestroyImmediate is for edit mode, where Destroy cannot be used.
        stickJoint.enabled = false;
        if (Application.isPlaying) Destroy(stickJoint);
        else DestroyImmediate(stickJoint);
        stickJoint = null;
    }

    /// <summary>
    /// Run the slipping, and let a released collider count again once the
    /// hand has come clear of it. Called once a step.
    /// </summary>
    public void Step(float dt)
    {
        // Lets FindSurface search afresh once this step.
        searchedThisStep = false;
        slidOffLeft = Mathf.Max(0f, slidOffLeft - dt);
        Slip(dt);
        if (releasedSurface == null) return;
        GatherColliders();
        // Starts at 0 so depth is never positive: only overlap counts.
        float depth = 0f;
        foreach (var foot in footColliders) {
            float gap = foot.Distance(releasedSurface).distance;
            depth = Mathf.Min(depth, gap);
        }
        // The depth on the first step after a release is the baseline.
        if (releasedFor == 0f) releasedDepth = depth;
        releasedFor += dt;
        bool stillSunk = depth < -0.05f;
        bool noDeeper = depth >= releasedDepth - 0.02f;
        // Keeps ignoring the surface for at most 0.25 s, while the hand is still sunk more than
        // 0.05 into it and no more than 0.02 deeper than the baseline. With a baseline of -0.1,
        // -0.08 keeps waiting, while -0.13 or -0.03 restores at once.
        if (releasedFor < 0.25f && stillSunk && noDeeper) return;
        RestoreReleased();
    }

    /// <summary>
    /// Slide the hand down the face it is on when that face is too steep to
    /// hold, and let go where the face ends.
    /// </summary>
    private void Slip(float dt)
    {
        isSlipping = false;
        if (!IsStuck || stuckTo == null) return;
        // Steepness, 0 flat to 1 vertical.
        float steep = SlopeUnderFoot();
        if (steep <= 0f) {
            slipFor = 0f;
            return;
        }
        slipFor += dt;
        // The steeper the face, the shorter the wait: slipDelay 1 and steep 0.5 wait 0.5 s, and a
        // vertical face slips at once.
        if (slipFor < slipDelay * (1f - steep)) return;
        // Runs along the face, turned so it never points up.
        Vector2 down = new Vector2(-stuckNormal.y, stuckNormal.x);
        if (down.y > 0f) down = -down;
        // With steep 0.5 and speeds 0.5 and 8, this gives 4.25 per second.
        float speed = Mathf.Lerp(slipSpeedGentle, slipSpeed, steep);
        // The next point down the face, lifted ProbeOut off it so the cast back can find the face.
        Vector2 into = GetStuckPoint()
            + down * (speed * dt) + stuckNormal * ProbeOut;
        // Something solid just below holds the hand where it is.
        if (SolidAt(into)) return;
        // Only the same collider counts, so reaching a different one also ends the hold.
        if (!Feel(stuckTo, into, -stuckNormal,
                  out RaycastHit2D hit)) {
            // The face ends here: let go of it.
            slidOff = stuckTo;
            slidOffLeft = SlidOffFor;
            Release();
            return;
        }
        SetStuckPoint(hit.point);
        stuckNormal = hit.normal;
        isSlipping = true;
        ThrowDust(hit.point, hit.normal);
    }

    /// <summary>
    /// How steep, 0 flat to 1 vertical, the face under this hand is for
    /// slipping: 0 when the surface is grippy, slipping is off, the hand holds
    /// a loose body, or the face is flatter than slipFromAngle.
    /// </summary>
    private float SlopeUnderFoot()
    {
        if (stuckIsGrippy || slipSpeed <= 0f) return 0f;
        if (heldBody != null) return 0f;
        float angle = Vector2.Angle(stuckNormal, Vector2.up);
        // Folded so a face pointing down is also measured against vertical; a ceiling reads 0,
        // like a floor.
        if (angle > 90f) angle = 180f - angle;
        // With slipFromAngle 45, 67.5° gives 0.5, and 45° or less gives 0.
        return Mathf.InverseLerp(slipFromAngle, 90f, angle);
    }

    /// <summary>
    /// The surface point the joint is aimed at, looked up anew in case the
    /// surface has moved.
    /// </summary>
    private Vector2 GetStuckPoint()
    {
        // With no connected body, the anchor is already in world space.
        if (stickJoint.connectedBody == null) return stickJoint.connectedAnchor;
        return stickJoint.connectedBody.transform
            .TransformPoint(stickJoint.connectedAnchor);
    }

    /// <summary>
    /// Move the point the joint is aimed at to a world point, in whichever
    /// space the surface is held in.
    /// </summary>
    private void SetStuckPoint(Vector2 point)
    {
        if (stickJoint.connectedBody == null) {
            stickJoint.connectedAnchor = point;
            return;
        }
        stickJoint.connectedAnchor = stickJoint.connectedBody.transform
            .InverseTransformPoint(point);
    }

    /// <summary>
    /// Cast from a point along a direction and report the first hit on the
    /// given surface that does not start inside it.
    /// </summary>
    private static bool Feel(Collider2D surface, Vector2 from,
                             Vector2 direction, out RaycastHit2D found)
    {
        found = new RaycastHit2D();
        felt.Clear();
        Physics2D.Raycast(from, direction, solid, felt, 0.24f);
        foreach (var hit in felt) {
            if (hit.collider != surface) continue;
            // A ray starting inside the collider reports distance 0, which says nothing about
            // where the face is.
            if (hit.distance <= 0f) continue;
            found = hit;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Is there a solid surface at this precise world point? Bungo's own body
    /// and loose bodies do not count.
    /// </summary>
    private bool SolidAt(Vector2 point)
    {
        atPoint.Clear();
        Physics2D.OverlapPoint(point, solid, atPoint);
        foreach (var hit in atPoint) {
            if (character != null && character.Owns(hit)) continue;
            Rigidbody2D body = hit.attachedRigidbody;
            // Loose bodies do not stop a slip.
            if (body != null && body.bodyType == RigidbodyType2D.Dynamic) continue;
            return true;
        }
        return false;
    }

    /// <summary>Show the dust for the last slip step, creating the burst the
    /// first time one is needed.</summary>
    private void ThrowDust(Vector2 at, Vector2 normal)
    {
        if (dust == null) dust = SlipDust.Make(transform);
        if (dust != null) dust.Throw(at, normal);
    }

    /// <summary>Let the released collider count again. Every exit from the
    /// released state comes through here, so a collider is never left ignored.</summary>
    private void RestoreReleased()
    {
        if (releasedSurface != null) SetIgnored(releasedSurface, false);
        releasedSurface = null;
    }

    /// <summary>
    /// Let the hand's colliders through a surface, or take that back off.
    /// </summary>
    private void SetIgnored(Collider2D surface, bool ignore)
    {
        GatherColliders();
        foreach (var foot in footColliders)
            Physics2D.IgnoreCollision(foot, surface, ignore);
    }

    /// <summary>The hand's own colliders, gathered once so they are not
    /// gathered again every step.</summary>
    private void GatherColliders()
    {
        // Gathers only while the list is empty, so colliders added after the first gather are not
        // included.
        if (footColliders.Count == 0) Body.GetAttachedColliders(footColliders);
    }

    /// <summary>
    /// Find the nearest surface the palm can stick to, searching at most once
    /// a step and handing back the same answer to whoever asks again.
    /// </summary>
    private bool FindSurface(out Collider2D surface,
                             out Vector2 footPoint,
                             out Vector2 surfacePoint,
                             out float gap)
    {
        if (!searchedThisStep) {
            searchFound = SearchForSurface(out searchSurface, out searchFootPoint,
                                           out searchSurfacePoint, out searchGap);
            searchedThisStep = true;
        }
        surface = searchSurface;
        footPoint = searchFootPoint;
        surfacePoint = searchSurfacePoint;
        gap = searchGap;
        return searchFound;
    }

    /// <summary>The search itself: the collider, where the palm reaches it,
    /// where the surface is, and the gap between them (negative where they
    /// overlap). A fixed surface is preferred to a loose body; otherwise the
    /// nearer one wins.</summary>
    private bool SearchForSurface(out Collider2D surface,
                                  out Vector2 footPoint,
                                  out Vector2 surfacePoint,
                                  out float gap)
    {
        surface = null;
        footPoint = Vector2.zero;
        surfacePoint = Vector2.zero;
        gap = float.MaxValue;
        if (character == null) {
            character = GetComponentInParent<BungoCharacter>();
        }
        overlaps.Clear();
        // The circle is only a coarse gather, half the palm's width plus reach. palm.Distance
        // below makes the real check against gripReach.
        float reach = palm.size.x * 0.5f + gripReach;
        Physics2D.OverlapCircle(PalmCentre, reach, solid, overlaps);
        bool bestIsLoose = false;
        foreach (var candidate in overlaps) {
            if (!CanStickTo(candidate)) continue;
            var distance = palm.Distance(candidate);
            if (!distance.isValid || distance.distance > gripReach) continue;
            bool loose = IsLoose(candidate);
            if (surface != null) {
                // A loose candidate never replaces a fixed best, and a fixed one always replaces a
                // loose best, however far away. Otherwise only a strictly nearer one wins, so ties
                // keep the first found.
                bool looseOverFixed = loose && !bestIsLoose;
                bool fixedOverLoose = !loose && bestIsLoose;
                if (looseOverFixed || (!fixedOverLoose && distance.distance >= gap)) continue;
            }
            gap = distance.distance;
            surface = candidate;
            bestIsLoose = loose;
            footPoint = distance.pointA;
            surfacePoint = distance.pointB;
        }
        return surface != null;
    }

    /// <summary>Is this a thing that moves under physics, rather than part of
    /// the level?</summary>
    private static bool IsLoose(Collider2D collider)
    {
        var body = collider.attachedRigidbody;
        return body != null && body.bodyType == RigidbodyType2D.Dynamic;
    }

    /// <summary>
    /// May this collider be stuck to at all? Never on Bungo's own body, and
    /// never on a surface the hand has just slid off, for a short while.
    /// </summary>
    private bool CanStickTo(Collider2D candidate)
    {
        if (character != null && character.Owns(candidate)) return false;
        // slidOffLeft counts down in Step.
        if (candidate == slidOff && slidOffLeft > 0f) return false;
        return true;
    }
}
