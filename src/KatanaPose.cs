/*
 * Drives the character's rig directly each frame from a Frame pose: a move name and normalised
 * time pick keyframe Frames (seated, cleared, swing poses), which Mix, Slide and Sweep blend and
 * Animate then applies. Animate first records the feet, then shifts and twists the hips, re-solves
 * both legs so the feet stay planted, and turns the chest and head. It then solves the right arm
 * onto the sword grip and the left onto the sheath, and finally places sheath and sword. Guard and
 * mouth points live in model-local space, so the pose moves with the model. Between calls it
 * carries the current phase, the last applied Frame and the Frame frozen when the phase changed,
 * which every blend starts from.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TojiMod {
    // Guard and mouth are tracked separately.  The tsuba stays on the artist's
    // 43 mm pin-to-guard distance; the saya lip is eight millimetres below it.
    internal sealed class KatanaPose {
        /// <summary>
        /// Half turn about X; a sheath rotation times flip gives the blade rotation, so the blade
        /// axis runs opposite to the sheath's up axis.
        /// </summary>
        static readonly Quaternion flip = Quaternion.AngleAxis(180f, Vector3.right);
        /// <summary>
        /// guardY sets the sword pivot back from the guard point along sword.up; seatGap is the
        /// guard-to-mouth gap used whenever the blade is fully seated.
        /// </summary>
        const float guardY = 0.043f, seatGap = 0.008f;
        readonly Transform model, hips, chest, head, sword, sheath;
        readonly Arm right, left;
        readonly Leg[] legs;
        /// <summary>
        /// Local positions taken at construction, so ResetProps can undo the per-frame placement of
        /// sheath and sword.
        /// </summary>
        readonly Vector3 restSheath, restSword;
        /// <summary>
        /// Gap at which the blade counts as fully out; the tests against ClearGap - .001 below
        /// treat any smaller gap as still sheathed.
        /// </summary>
        static float ClearGap { get { return Bakufu.BladeLength + 0.035f; } }
        /// <summary>
        /// Empty means idle; otherwise it holds the attack move name or "recover".
        /// </summary>
        string phase = "";
        /// <summary>
        /// last is the Frame applied on the previous Animate call; entry is the Frame frozen when
        /// the phase changed, and new phases blend from it so switching moves does not snap.
        /// </summary>
        Frame last, entry;
        /// <summary>
        /// plantedStagger is the smoothed forward step of the back foot; recoveryAge runs from 0 to
        /// 1 over the recover phase.
        /// </summary>
        float plantedStagger, recoveryAge;

        /// <summary>
        /// The joints dictionary must hold the hips, torso, head, katana and sheath keys plus the
        /// side-suffixed arm and leg keys; a missing key throws KeyNotFoundException.
        /// </summary>
        internal KatanaPose(Transform root, Dictionary<string, Transform> joints) {
            model = root;
            hips = joints["hips"]; chest = joints["torso"]; head = joints["head"];
            sword = joints["katana"]; sheath = joints["sheath"];
            // Side 1 is the right limb and -1 the left; the sign mirrors the elbow hint and
            // selects joint names such as "hand1" and "hand-1".
            right = new Arm(joints, 1); left = new Arm(joints, -1);
            legs = new[] { new Leg(joints, 1), new Leg(joints, -1) };
            restSheath = sheath.localPosition; restSword = sword.localPosition;
        }

        internal void ResetProps() {
            sheath.localPosition = restSheath; sword.localPosition = restSword;
        }

        static float Ease(float t) { return Mathf.SmoothStep(0f, 1f, t); }
        static float Segment(float a, float b, float t) { return Mathf.InverseLerp(a, b, t); }
        /// <summary>
        /// Blends every field, positions and weights linearly and rotations by Slerp. It does not
        /// keep the guard on the sheath axis; Slide adds that.
        /// </summary>
        static Frame Mix(Frame a, Frame b, float t) {
            Frame f = new Frame();
            f.guard = Vector3.Lerp(a.guard, b.guard, t); f.mouth = Vector3.Lerp(a.mouth, b.mouth, t);
            f.blade = Quaternion.Slerp(a.blade, b.blade, t); f.saya = Quaternion.Slerp(a.saya, b.saya, t);
            f.torso = Vector3.Lerp(a.torso, b.torso, t);
            f.hip = Mathf.Lerp(a.hip, b.hip, t); f.grip = Mathf.Lerp(a.grip, b.grip, t);
            f.guide = Mathf.Lerp(a.guide, b.guide, t); f.stagger = Mathf.Lerp(a.stagger, b.stagger, t);
            f.drive = Mathf.Lerp(a.drive, b.drive, t); f.heel = Mathf.Lerp(a.heel, b.heel, t);
            f.counter = Mathf.Lerp(a.counter, b.counter, t); f.crouch = Mathf.Lerp(a.crouch, b.crouch, t);
            f.weight = Mathf.Lerp(a.weight, b.weight, t); f.gap = Mathf.Lerp(a.gap, b.gap, t);
            return f;
        }

        /// <summary>
        /// Builds the sheathed pose from where the sheath currently is: its model-relative
        /// rotation, a mouth point 0.02 up its axis (Animate subtracts the same 0.02 when placing
        /// the sheath), the blade flipped into it and the guard seatGap further along. All weights
        /// stay zero, so the limbs keep their animated pose.
        /// </summary>
        Frame Seated() {
            Frame f = new Frame();
            f.saya = Quaternion.Inverse(model.rotation) * sheath.rotation;
            f.mouth = model.InverseTransformPoint(sheath.TransformPoint(Vector3.up * 0.02f));
            f.blade = f.saya * flip; f.gap = seatGap;
            f.guard = f.mouth + f.saya * Vector3.up * f.gap;
            return f;
        }

        /// <summary>
        /// Blade just free of the mouth: the sheath is tipped so its axis points along outward, the
        /// guard sits at a fixed model-space point and the mouth is placed ClearGap back along that
        /// axis. Full weights make both hands and the torso follow.
        /// </summary>
        static Frame Clear(Frame seat) {
            Frame f = seat;
            Vector3 outward = new Vector3(0.7f, 0.12f, 0.7f).normalized;
            f.saya = Quaternion.FromToRotation(seat.saya * Vector3.up, outward) * seat.saya;
            f.guard = new Vector3(0.34f, 1.19f, 0.43f);
            f.blade = f.saya * flip; f.gap = ClearGap;
            f.mouth = f.guard - outward * f.gap;
            f.weight = f.guide = f.grip = 1f; f.hip = -15f;
            f.torso = new Vector3(25f, -24f, -6f); f.stagger = 1f; f.drive = .51f;
            f.crouch = .38f; f.heel = .22f;
            return f;
        }

        /// <summary>
        /// Blend that keeps the blade on the sheath line: after mixing, the guard is rebuilt from
        /// the mixed mouth, sheath rotation and gap, and the blade is re-locked to the sheath.
        /// Drawing and sheathing use it, since a plain Mix would let the blade cut across the
        /// sheath.
        /// </summary>
        static Frame Slide(Frame a, Frame b, float t) {
            Frame f = Mix(a, b, t);
            f.guard = f.mouth + f.saya * Vector3.up * f.gap;
            f.blade = f.saya * flip;
            return f;
        }

        /// <summary>
        /// Swing keyframe: Euler(90,0,0) turns the blade's up axis to model forward; roll first
        /// spins the blade about that axis, then yaw turns it and -elevation pitches it. Sheath
        /// fields come from seat, so the sheath sits at rest while the blade is out.
        /// </summary>
        static Frame SwingPose(Frame seat, Vector3 guard, float yaw, float elevation, float roll, Vector3 torso, float hip) {
            Frame f = seat;
            f.guard = guard;
            f.blade = Quaternion.Euler(-elevation, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f) * Quaternion.AngleAxis(roll, Vector3.up);
            f.torso = torso; f.hip = hip; f.weight = f.grip = 1f;
            f.guide = .30f; f.gap = ClearGap; f.stagger = 1f;
            return f;
        }

        /// <summary>
        /// Cubic Bezier through start, hit and finish, split at contact; the nested Mix calls are
        /// de Casteljau with control points a, from, to, b. The control point beside hit is offset
        /// by momentum times a third of that segment's share of t. Guard velocity on both sides of
        /// contact is therefore the same momentum per unit t (3 × momentum × remaining/3 ÷
        /// remaining), and the blade turns at one rate, so the cut passes contact without a jerk.
        /// The far control points sit 15% out of start and 90% toward finish.
        /// </summary>
        static Frame Sweep(Frame start, Frame hit, Frame finish, float t, float contact) {
            bool before = t < contact;
            float local = before ? Segment(0f, contact, t) : Segment(contact, 1f, t);
            Frame a = before ? start : hit, b = before ? hit : finish, from = a, to = b;
            float remaining = before ? contact : 1f - contact;
            // Example: start guard x 0.1 and finish x 0.5 give momentum x 0.48; with contact .28
            // the incoming control point sits 0.48 × .0933 ≈ .045 before hit.
            Vector3 momentum = (finish.guard - start.guard) * 1.2f;
            Quaternion turn = Quaternion.Inverse(start.blade) * finish.blade;
            if (before) {
                from = Mix(a, b, .15f);
                to.guard -= momentum * (remaining / 3f);
                to.blade = hit.blade * Quaternion.SlerpUnclamped(Quaternion.identity, turn, -remaining / 3f);
            } else {
                from.guard += momentum * (remaining / 3f);
                from.blade = hit.blade * Quaternion.SlerpUnclamped(Quaternion.identity, turn, remaining / 3f);
                to = Mix(a, b, .9f);
            }
            return Mix(Mix(Mix(a, from, local), Mix(from, to, local), local), Mix(Mix(from, to, local), Mix(to, b, local), local), local);
        }

        /// <summary>
        /// Index 0 and 1 are the two sweeps; any higher index is the finisher. If entry is still
        /// sheathed, t is first spent drawing: a pull onto the grip up to unsheath (skipped when
        /// grip is already 1), then a slide to the clear pose ending at begin. The sweep runs over
        /// the rest, [begin, 1]. Example: a seated entry with grip 0 gives unsheath .08 and begin
        /// .08 + .112 = .192, so a right cut's contact .28 maps to (.28 - .192)/.808 ≈ .109 of the
        /// sweep.
        /// </summary>
        Frame Attack(int index, float t, Frame seat) {
            Frame start = entry, clear = Clear(seat);
            float begin = 0f;
            if (start.gap < ClearGap - .001f) {
                float unsheath = .08f * (1f - start.grip);
                Frame pull = start;
                pull.grip = pull.guide = 1f; pull.drive = -.23f; pull.hip = -9f; pull.weight = .68f; pull.crouch = .28f;
                pull.torso = new Vector3(22f, -14f, -6f);
                if (t < unsheath) return Slide(start, pull, Ease(t / unsheath));
                // Draw time grows with how deep the blade sits; a gap halfway between ClearGap and
                // seatGap adds .056.
                begin = unsheath + .112f * Mathf.InverseLerp(ClearGap, seatGap, start.gap);
                if (index == 0) {
                    // For the first cut the clear pose is tipped onto a rising line, with the
                    // mouth re-placed ClearGap behind the guard along it.
                    Vector3 rising = new Vector3(.83f, .22f, .51f).normalized;
                    clear.saya = Quaternion.FromToRotation(clear.saya * Vector3.up, rising) * clear.saya;
                    clear.blade = clear.saya * flip;
                    clear.mouth = clear.guard - rising * clear.gap;
                }
                if (t < begin) return Slide(pull, clear, Ease(Segment(unsheath, begin, t)));
                start = clear;
            }
            if (index < 2) {
                bool right = index == 0;
                Frame high = right ? SwingPose(seat, new Vector3(.08f, 1.34f, .56f), 37f, 24f, -20f, new Vector3(36f, -32f, -8f), -16f)
                    : SwingPose(seat, new Vector3(.12f, 1.29f, .6f), -30f, -21f, 18f, new Vector3(40f, 16f, 8f), 11f);
                Frame low = right ? SwingPose(seat, new Vector3(.47f, 1.65f, .36f), 64f, 63f, -28f, new Vector3(25f, -31f, -7f), -7f)
                    : SwingPose(seat, new Vector3(-.22f, 1.03f, .39f), -76f, -48f, 30f, new Vector3(44f, 21f, 10f), 18f);
                // Per-side tuning of legs, lean and left-hand weights: the right cut frees the
                // left hand entirely (guide 0), while the left cut ends with it back on the sheath
                // (guide 1).
                high.drive = right ? .85f : 1f; high.heel = .68f; high.crouch = right ? .33f : .45f;
                low.drive = right ? .67f : .94f; low.heel = right ? .38f : .66f; low.crouch = right ? .18f : .56f;
                high.counter = right ? .85f : .44f; low.counter = right ? 1 : 0;
                high.guide = right ? 0 : .1f; low.guide = right ? 0 : 1;
                Frame swept = Sweep(start, high, low, Segment(begin, 1f, t), Segment(begin, 1f, right ? .28f : .34f));
                // Extra roll for the left cut: 18 × sin(π × t/.34), peaking at t = .17 and zero
                // again from t = .34, since Segment clamps.
                if (!right) swept.blade = swept.blade * Quaternion.AngleAxis(18f * Mathf.Sin(Mathf.PI * Segment(0f, .34f, t)), Vector3.up);
                return swept;
            }
            return Finisher(start, clear, seat, begin, t);
        }

        /// <summary>
        /// Timeline over t: to a lowered clear pose by .23, slide back into a seated crouch by .45,
        /// hold it while sinking and turning the hips until .63, draw again to a deeper clear pose
        /// by .715, whip to apex by .945, then settle until 1. clear is a copy that is changed
        /// twice; its first values set the opening draw, its second the redraw.
        /// </summary>
        static Frame Finisher(Frame start, Frame clear, Frame seat, float begin, float t) {
            clear.crouch = .65f; clear.drive = .80f; clear.heel = .45f;
            clear.guard.y -= .1f; clear.mouth.y -= .1f; clear.torso = new Vector3(37f, -26f, -7f);
            if (t < .23f) return Mix(start, clear, Ease(Segment(begin, .23f, t)));
            Frame crouch = seat;
            crouch.weight = crouch.guide = crouch.grip = 1f; crouch.crouch = .9f; crouch.hip = -26f;
            crouch.stagger = 1f; crouch.drive = .83f; crouch.heel = .36f; crouch.torso = new Vector3(48f, -42f, -10f);
            crouch.mouth = new Vector3(-.155f, 1.03f, .34f); crouch.saya = clear.saya; crouch.blade = clear.blade;
            // Guard at seatGap from the new mouth, so the blade is fully back in the sheath for
            // the crouch.
            crouch.guard = crouch.mouth + crouch.saya * Vector3.up * seatGap;
            if (t < .45f) return Slide(clear, crouch, Ease(Segment(.23f, .45f, t)));
            crouch.crouch += .1f * Ease(Segment(.45f, .57f, t));
            crouch.hip += 19f * Ease(Segment(.54f, .67f, t));
            if (t < .63f) return crouch;
            clear.crouch = .95f; clear.hip = 15f; clear.drive = 1.12f; clear.heel = 1f;
            clear.torso = new Vector3(47f, -22f, -7f);
            if (t < .715f) return Slide(crouch, clear, Ease(Segment(.63f, .715f, t)));
            // approach is the share of the whip spent before .8: .0425 / (.0425 + .0207) ≈ .672.
            // Before .8, progress follows local - sin(π local)/π, which starts at zero speed and
            // reaches approach. After .8, a 1 - (1 - local)^7 curve covers the rest, fast at first
            // and flat by .945.
            const float approachSeconds = .04250002f, recoverySeconds = .020714283f;
            float approach = approachSeconds / (approachSeconds + recoverySeconds);
            float local = t < .8f ? Segment(.715f, .8f, t) : Segment(.8f, .945f, t);
            float progress = t < .8f ? approach * (local - Mathf.Sin(Mathf.PI * local) / Mathf.PI) : approach + (1f - approach) * (1f - Mathf.Pow(1f - local, 7f));
            Frame apex = SwingPose(seat, new Vector3(.56f, 1.13f, .22f), 95f, -18f, 20f, new Vector3(39f, 32f, 8f), 24f);
            apex.crouch = .71f; apex.drive = 1.05f; apex.heel = .44f;
            Frame result = Mix(clear, apex, progress);
            // Mix's blade is replaced below: the guard bows out by up to (-.19, .06, .2) at half
            // progress, and the blade turns 219° about model up in step with progress.
            result.guard += new Vector3(-.19f, .06f, .2f) * Mathf.Sin(Mathf.PI * progress);
            result.blade = Quaternion.AngleAxis(219f * progress, Vector3.up) * clear.blade * Quaternion.AngleAxis(-16f * progress, Vector3.right);
            float settle = Ease(Segment(.945f, 1f, t));
            float pulse = Mathf.Sin(Mathf.PI * Segment(.8f, .95f, t));
            // Crouch rises .15 over the whip, gains .13 with the hip pulse that peaks at t = .875,
            // and drops .25 while settling.
            result.crouch = .95f - .15f * progress + .13f * pulse - .25f * settle;
            result.drive += .12f * pulse - .2f * settle; result.heel *= 1f - .7f * Ease(Segment(.8f, .945f, t));
            result.torso.x -= 9f * settle; result.hip -= 4f * settle; result.blade = result.blade * Quaternion.AngleAxis(7f * settle, Vector3.up);
            return result;
        }

        /// <summary>
        /// A blade still inside (entry gap under ClearGap) just slides home over all of t. A drawn
        /// blade reaches the clear pose by .39, slides in along the sheath to guarded (seat with
        /// full weights) by .73, then releases the weights.
        /// </summary>
        Frame Recover(float t, Frame seat) {
            Frame clear = Clear(seat), guarded = seat; guarded.weight = guarded.guide = guarded.grip = 1f;
            guarded.stagger = 1f; guarded.drive = .58f; guarded.crouch = .38f; guarded.heel = .2f; guarded.torso = new Vector3(31f, -19f, -4f);
            if (entry.gap < ClearGap - .001f) return Slide(entry, seat, Ease(t));
            if (t < .39f) return Mix(entry, clear, Ease(t / .39f));
            if (t < .73f) return Slide(clear, guarded, Ease(Segment(.39f, .73f, t)));
            return Slide(guarded, seat, Ease(Segment(.73f, 1f, t)));
        }

        /// <summary>
        /// Fixed right-hand sword hold for the lobby: the target is pulled within arm reach, the
        /// arm is solved, and the sword hangs .035 along its axis from the resulting palm, so hand
        /// and blade stay together even when the target was out of reach.
        /// </summary>
        internal void LobbyGuard() {
            Vector3 outward = new Vector3(.77f, .59f, .14f).normalized;
            Quaternion rising = model.rotation * Quaternion.FromToRotation(Vector3.up, outward), orientation = rising * flip;
            Vector3 target = model.TransformPoint(new Vector3(.47f, .97f, .22f));
            target += right.ReachCorrection(target, orientation);
            right.Reach(model, target, orientation);
            sword.rotation = rising; sword.position = right.Palm + rising * Vector3.up * .035f;
        }

        /// <summary>
        /// Applies one frame of a sword move and returns true; when idle it returns false and
        /// leaves the rig untouched. A non-empty move not starting with "cut" cancels at once,
        /// while an empty move after a cut starts recovery, which runs until recoveryAge reaches 1.
        /// For cuts other than "cutCharged", move[3] must be a digit; t is the move's normalised
        /// time, and speed scales the recovery and stagger rates.
        /// </summary>
        internal bool Animate(string move, float t, float speed, RunCycle gait) {
            bool attack = move.StartsWith("cut");
            if (!attack && (move.Length > 0 || phase == "")) { phase = ""; plantedStagger = 0f; return false; }
            string next = attack ? move : "recover";
            Frame seat = Seated();
            // On a phase change, entry becomes the last applied frame (or the seat when coming
            // from idle) and recovery restarts.
            if (next != phase) { entry = phase == "" ? seat : last; phase = next; recoveryAge = 0f; }
            Frame frame;
            if (move == "cutCharged") {
                Frame clear = Clear(seat);
                // Until .45 the charged move only reaches the held crouch, because Finisher at t =
                // .45 returns that pose. A drawn entry first moves to clear by .18 and then slides
                // into the crouch; a sheathed one slides straight there.
                if (t < .45f) { Frame heavy = Finisher(entry, clear, seat, 0f, .45f);
                    if (entry.gap >= ClearGap - .001f && t < .18f) frame = Mix(entry, clear, Ease(t / .18f));
                    else if (entry.gap >= ClearGap - .001f) frame = Slide(clear, heavy, Ease(Segment(.18f, .45f, t)));
                    else frame = Slide(entry, heavy, Ease(t / .45f));
                } else frame = Finisher(entry, clear, seat, 0f, t);
            } else if (attack) frame = Attack(move[3] - '0', t, seat);
            else {
                // Recovery lasts .46 s at speed 1; the square root of speed is clamped to [.75,
                // 1.7], so at speed 4 it lasts .46 / 1.7 ≈ .27 s.
                recoveryAge += Time.deltaTime * Mathf.Clamp(Mathf.Sqrt(speed), .75f, 1.7f) / .46f;
                if (recoveryAge >= 1f) { phase = ""; plantedStagger = 0f; return false; }
                frame = Recover(recoveryAge, seat);
            }
            // Feet are recorded in world space before the hips move; Step edits those targets and
            // Restore solves the legs back onto them, which keeps the feet planted. Recording
            // after the hip shift would drag the feet along.
            foreach (Leg leg in legs) leg.Capture();
            hips.localRotation *= Quaternion.Euler(0f, frame.hip, 0f);
            float moving = gait.StrideWeight, parked = 1f - moving;
            // Hip shift in model-local axes. Sideways it is -.075 × drive when standing and
            // follows the gait's support balance when moving. Down it is .235 × crouch, cut to 53%
            // while moving; forward it is .17 × drive, cut to 47%. Example: standing with crouch
            // .9 gives a drop of .2115.
            float slide = Mathf.Lerp(-.075f, gait.SupportBalance * .055f, moving);
            hips.localPosition += new Vector3(slide * frame.drive,
                -.235f * frame.crouch * Mathf.Lerp(1f, .53f, moving),
                .17f * frame.drive * Mathf.Lerp(1f, .47f, moving));
            // Stagger rises at 5.5 per second and falls at 10, scaled like recovery; at the .75
            // floor a full step takes about .24 s.
            float staggerRate = frame.stagger > plantedStagger ? 5.5f : 10f;
            plantedStagger = Mathf.MoveTowards(plantedStagger, frame.stagger, staggerRate * Time.deltaTime * Mathf.Clamp(Mathf.Sqrt(speed), .75f, 1.7f));
            // The back foot steps forward, and the front heel lifts and turns, only when parked; a
            // full stride weight zeroes both.
            legs[1].Step(model, plantedStagger * parked, 0f, 0f);
            legs[0].Step(model, 0f, 23f * frame.heel * parked, -13f * frame.heel * parked);
            foreach (Leg leg in legs) leg.Restore(frame.crouch, model.forward);
            chest.localRotation = Quaternion.Slerp(chest.localRotation, Quaternion.Euler(frame.torso), frame.weight);
            // Counter-rotates the head against the chest so it faces model forward with a small
            // fixed tilt.
            head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Inverse(chest.rotation) * model.rotation * Quaternion.Euler(6f, -3f, 0f), frame.weight);

            // Here blade is the world blade rotation and grip the hand rotation that holds it; the
            // palm target sits .078 back along the blade axis from the guard.
            Quaternion blade = model.rotation * frame.blade;
            Quaternion grip = blade * flip;
            Vector3 guardPoint = model.TransformPoint(frame.guard);
            Vector3 palmTarget = guardPoint - blade * Vector3.up * .078f;
            // shift is the world offset that brings the palm target within arm reach (zero if it
            // already is), weighted by grip. The guard always follows it. The mouth follows fully
            // while the blade is sheathed; once drawn, commit runs from 1 at offAxis 0 to 0 at
            // offAxis .06, so a blade well off the sheath axis leaves the sheath in place.
            Vector3 shift = right.ReachCorrection(palmTarget, grip) * frame.grip;
            Vector3 localShift = model.InverseTransformVector(shift);
            float offAxis = Vector3.Distance(frame.guard, frame.mouth + frame.saya * Vector3.up * frame.gap);
            float commit = frame.gap < ClearGap - .001f ? 1f : Mathf.InverseLerp(.06f, 0f, offAxis);
            frame.mouth += localShift * commit;
            frame.guard += localShift;
            // grip blends the palm from where the animation left it to the corrected target.
            right.Reach(model, Vector3.Lerp(right.Palm, palmTarget + shift, frame.grip),
                Quaternion.Slerp(right.Rotation, grip, frame.grip));
            sheath.rotation = model.rotation * frame.saya;
            // Undoes the .02 added in Seated, so the sheath pivot sits .02 below the mouth point.
            sheath.position = model.TransformPoint(frame.mouth) - sheath.up * .02f;

            Vector3 sheathedGuide = model.TransformPoint(new Vector3(-.51f, 1.15f, -.12f));
            // Left palm: counter pulls it toward a fixed model-space point on the left, then guide
            // moves it onto the sheath .052 below the mouth, at a fixed rotation relative to the
            // sheath.
            Vector3 centralGuide = Vector3.Lerp(left.Palm, sheathedGuide, frame.counter);
            left.Reach(model, Vector3.Lerp(centralGuide, model.TransformPoint(frame.mouth) - sheath.up * .052f, frame.guide),
                Quaternion.Slerp(left.Rotation, sheath.rotation * Quaternion.Euler(170f, 8f, 22f), frame.guide));
            // Sword is placed last, from the corrected guard; the corrected frame is stored as
            // last, so the next phase blends from what was shown.
            sword.rotation = blade; sword.position = model.TransformPoint(frame.guard) - sword.up * guardY;
            last = frame; return true;
        }

        /// <summary>
        /// Two-bone arm solver on world transforms; Palm is a fixed point in the hand's local
        /// space.
        /// </summary>
        sealed class Arm {
            readonly Transform upper, lower, hand;
            readonly int side;
            internal Arm(Dictionary<string, Transform> joints, int side) {
                this.side = side;
                upper = joints["arm" + side]; lower = joints["fore" + side]; hand = joints["hand" + side];
            }
            internal Vector3 Palm { get { return hand.TransformPoint(new Vector3(0f, -.057f, .012f)); } }
            internal Quaternion Rotation { get { return hand.rotation; } }
            /// <summary>
            /// Returns the world offset to add to a palm target so the hand joint ends within arm
            /// length minus .5 mm of the shoulder, or zero if it already does; the palm offset is
            /// undone with the given orientation to find the hand joint.
            /// </summary>
            internal Vector3 ReachCorrection(Vector3 palm, Quaternion orientation) {
                Vector3 grip = palm - orientation * new Vector3(0f, -.057f, .012f);
                float reach = Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, hand.position) - .0005f;
                return upper.position + Vector3.ClampMagnitude(grip - upper.position, reach) - grip;
            }
            /// <summary>
            /// Law-of-cosines solve: along is the elbow's distance along the shoulder-to-hand axis,
            /// and the elbow is pushed out by sqrt(upper² - along²) toward a side-mirrored hint.
            /// Example: upper .3, fore .25 and reach .4 give along .234 and offset ≈ .187. Reach is
            /// clamped to at least .015 so along never divides by zero, and to just under full
            /// length.
            /// </summary>
            internal void Reach(Transform model, Vector3 palm, Quaternion orientation) {
                Vector3 grip = palm - orientation * new Vector3(0f, -.057f, .012f);
                Vector3 axis = (grip - upper.position).normalized;
                float upperLength = Vector3.Distance(upper.position, lower.position);
                float foreLength = Vector3.Distance(lower.position, hand.position);
                float reach = Mathf.Clamp(Vector3.Distance(upper.position, grip), .015f, upperLength + foreLength - .0005f);
                float along = (upperLength * upperLength - foreLength * foreLength + reach * reach) / (2f * reach);
                Vector3 hint = Vector3.ProjectOnPlane(model.TransformDirection(new Vector3(side * .77f, -.85f, -.4f)), axis).normalized;
                Vector3 elbow = upper.position + axis * along + hint * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
                // The upper bone is turned first so the elbow lands on the solved point; the
                // forearm rotation then reads the moved elbow position to bring the hand joint
                // onto grip.
                upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, grip - lower.position) * lower.rotation;
                hand.rotation = orientation;
            }
        }

        sealed class Leg {
            readonly Transform upper, lower, foot;
            Vector3 ankle, knee;
            Quaternion sole;
            internal Leg(Dictionary<string, Transform> rig, int side) {
                upper = rig["thigh" + side]; lower = rig["shin" + side]; foot = rig["foot" + side];
            }
            /// <summary>
            /// Stores world targets so hip motion between Capture and Restore does not move the
            /// feet.
            /// </summary>
            internal void Capture() { ankle = foot.position; knee = lower.position; sole = foot.rotation; }
            internal void Step(Transform model, float step, float heel, float turn) {
                // Moves the captured ankle by a step fraction: .255 forward and .045 toward model
                // -x, lifted .05 × sin(π step), which peaks at step .5 and is back down at 1.
                ankle += model.TransformVector(new Vector3(-.045f * step, .05f * Mathf.Sin(Mathf.PI * step), .255f * step));
                Quaternion rock = Quaternion.AngleAxis(turn, model.up) * Quaternion.AngleAxis(heel, model.right);
                // Rocks the foot about the point .12 forward and .06 below the ankle in the foot's
                // frame, shifting the ankle so that point stays put.
                Vector3 arch = sole * new Vector3(0f, -.06f, .12f); ankle += arch - rock * arch; sole = rock * sole;
            }
            internal void Restore(float crouch, Vector3 forward) {
                Vector3 axis = (ankle - upper.position).normalized;
                float upperLength = Vector3.Distance(upper.position, lower.position);
                float lowerLength = Vector3.Distance(lower.position, foot.position);
                float reach = Mathf.Clamp(Vector3.Distance(ankle, upper.position), .01f, upperLength + lowerLength - .00005f);
                float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
                // Knee hint is the captured knee direction pushed forward by .32 × crouch, so
                // deeper crouches bend the knee further forward.
                Vector3 hint = Vector3.ProjectOnPlane(knee - upper.position + forward * crouch * .32f, axis).normalized;
                Vector3 point = upper.position + axis * along + hint * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
                upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, point - upper.position) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(foot.position - lower.position, ankle - lower.position) * lower.rotation;
                foot.rotation = sole;
            }
        }

        /// <summary>
        /// guard and mouth are model-local points, blade and saya model-relative rotations, and
        /// torso holds chest Euler angles. grip, guide and weight blend the right hand, left hand
        /// and torso toward the pose; counter pulls the left hand aside; hip, crouch, drive, heel
        /// and stagger drive the hips and legs.
        /// </summary>
        struct Frame {
            internal Vector3 guard, mouth, torso;
            internal Quaternion blade, saya;
            internal float grip, guide, gap, hip, weight, crouch, stagger, drive, heel, counter;
        }
    }
}
