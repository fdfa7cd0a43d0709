/*
 * Searches for a rear-leg support plan that lets the rig pass a portal, by simulating candidate
 * foot placements and yielding each result as a nullable PassageSupportPlan. The step check plants
 * a step and advances it tick by tick, then hands the landed pose to the carry check, which moves
 * the body on past the landing. FindSupportPlanner and the two enumerator classes walk through
 * target or option tables and drive these checks. They keep the best result and write failure text
 * to passageSearchFailure or LastFailure. A yielded null only hands control back to the caller
 * between samples, so a search can be spread over many frames. A non-null value is a finished
 * plan.
 */
using System.Collections.Generic;
using Obruchnik.Authoring;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Simulates carrying the body forward from a landed pose for up to ticks samples of 0.02 s
        /// each, and records the last passing tick in proof.ticks. If the first sample fails,
        /// proof.ticks stays 0. With ticks 0 nothing is sampled or yielded.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> CheckPassageCarry(PassageStep step,ThreePose landing,int ticks,float lateral,PassageProof proof,PassageStep? plantedStep)
        {
            if(ticks==0)
                yield break;
            // Works on a copy, so the caller's landing pose is never advanced.
            var pose=NewThreePose();
            CopyThree(landing,pose);
            var sideways=Vector3.Cross(Vector3.up,timedRearAxis);
            for(var tick=1;tick<=ticks;tick++)
            {
                var time=0.02f*tick;
                // The root keeps moving along the rear axis from where the step ended. The
                // sideways offset eases in through SmoothStep over 0.18 s, so at tick 9 (0.18 s)
                // the full lateral offset applies, and at tick 4 (0.08 s) about 30% of it.
                var absoluteRoot=timedRearRoot+timedRearAxis*(step.Seconds+time)+sideways*(lateral*Mathf.SmoothStep(0f,1f,time/0.18f));
                var root=absoluteRoot;
                var sampled=CheckPassageSample(step,plantedStep,()=>AdvanceSpiderToRoot(pose,root,0.035f));
                // Yields once per sample even when the sample failed, so the caller gets one
                // resume point for each simulated tick.
                yield return null;
                if(!sampled)
                    yield break;
                proof.ticks=tick;
            }
        }

        /// <summary>
        /// Plants the step from start, then advances the foot contact one fixed step at a time
        /// until step.Seconds has passed. proof.landed is set only if every sample passes. The
        /// landed pose is then copied into proof.landing and carried on for carryTicks more ticks
        /// with no lateral offset.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> CheckPassageStep(PassageStep step,int carryTicks,PassageProof proof,ThreePose start,PassageStep? plantedStep)
        {
            var pose=NewThreePose();
            if(!CheckPassageSample(step,plantedStep,()=>PlantTimedStep(start,pose)))
                yield break;
            // The tick count rounds up. For example, Seconds 0.18 with a fixedDeltaTime of 0.02
            // gives 9 ticks, and elapsed is capped so the last tick lands exactly at Seconds.
            var ticks=Mathf.CeilToInt(step.Seconds/Time.fixedDeltaTime);
            for(var tick=1;tick<=ticks;tick++)
            {
                var elapsed=Mathf.Min(step.Seconds,tick*Time.fixedDeltaTime);
                var sampled=CheckPassageSample(step,plantedStep,()=>AdvanceTimedPlayerContact(pose,timedRearRoot+timedRearAxis*elapsed));
                yield return null;
                if(!sampled)
                    yield break;
            }
            proof.landed=true;
            if(proof.landing is not null)CopyThree(pose,proof.landing);
            foreach(var planned in CheckPassageCarry(step,pose,carryTicks,0f,proof,plantedStep))
                yield return planned;
        }

        /// <summary>
        /// Tries two-step rear plans: first the offered leg and then the trailing leg, or the
        /// reverse. Each first step must land, and the second step must then carry long enough. It
        /// yields the first plan that qualifies and stops. With firstCombinationOnly it tries one
        /// order and a single target pairing.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> FindSupportPlanner(int offeredLeg,bool firstCombinationOnly)
        {
            // Nothing is searched unless contacts equals 15.
            if(contacts!=15)
                yield break;
            // Picks the highest-indexed leg, other than the offered one, whose rest position has
            // negative z. If no such leg exists there is no search.
            var trailing=-1;
            for(var leg=0;leg<4;leg++)
                if(leg!=offeredLeg&&Rig.legs[leg].rest.z<0f)trailing=leg;
            if(trailing<0)
                yield break;
            var firstPose=NewThreePose();
            // behind means the rear root lies less than 0.32 along the rear axis past the portal
            // point. In that case the leg with the smaller PassageTrailing value goes first.
            var behind=Vector3.Dot(timedRearRoot-portalPoint,timedRearAxis)<0.32f;
            if(behind&&PassageTrailing(trailing)<PassageTrailing(offeredLeg))(offeredLeg,trailing)=(trailing,offeredLeg);
            var orders=firstCombinationOnly?1:2;
            var targets=firstCombinationOnly?1:pairedRearTargets.Length;
            for(var order=0;order<orders;order++)
            {
                var firstLeg=order!=0?trailing:offeredLeg;
                var secondLeg=order!=0?offeredLeg:trailing;
                for(var index=0;index<targets;index++)
                {
                    // When behind, the first five target indices are rotated so target 4 is tried
                    // first, then 0 to 3. For example, index 0 maps to 4, index 1 to 0 and index 4
                    // to 3. Later indices map to themselves.
                    var primary=behind&&index<=4?(index==0?4:index-1):index;
                    if(!LinkedRearSwingTarget(firstLeg,pairedRearTargets[primary],out var first))
                        continue;
                    // firstPose is attached as the landing, so a landed first step leaves its pose
                    // there. The second step starts from that pose.
                    var firstProof=new PassageProof{landing=firstPose};
                    IEnumerable<PassageSupportPlan?> firstPlan=CheckPassageStep(first,0,firstProof,null,null);
                    foreach(var planned in firstPlan)
                        yield return planned;
                    if(!firstProof.landed)
                    {passageSearchFailure=firstProof.failure;continue;}
                    for(var secondary=0;secondary<targets;secondary++)
                    {
                        var secondTarget=pairedRearTargets[firstCombinationOnly?1:secondary];
                        var second=default(PassageStep);
                        if(!ThreeProbe(()=>
                        {
                            // Builds the second step from the leg's rest position and the paired
                            // target over 0.18 s. It is kept only if ThreeProbe accepts advancing
                            // the rig from firstPose with it.
                            second.SetLeg(secondLeg,Rig.legs[secondLeg].rest.x,-ThreeClamp,Rig.legs[secondLeg].rest.y,Rig.legs[secondLeg].rest.z,secondTarget.Item1,secondTarget.Item2,secondTarget.Item3,secondTarget.Item4,0.18f);
                            return AdvanceSpider(firstPose,second,false);
                        }))
                        {
                            yield return null;
                            continue;
                        }
                        var secondProof=new PassageProof();
                        IEnumerable<PassageSupportPlan?> secondPlan=CheckPassageStep(second,22,secondProof,firstPose,first);
                        foreach(var planned in secondPlan)
                            yield return planned;
                        // A full check needs 22 carried ticks. A broader search accepts 12. The
                        // carry duration uses ticks minus one, so 22 ticks give 0.42 s.
                        if(secondProof.ticks>=(firstCombinationOnly?22:12))
                        {
                            yield return new PassageSupportPlan(first,(secondProof.ticks-1)*0.02f,second,default(float),-1);
                            yield break;
                        }
                        passageSearchFailure=secondProof.failure;
                    }
                }
            }
        }

        /// <summary>
        /// For each foot yaw candidate, replays carryTicks ticks of the step inside ThreeProbe. It
        /// yields null for a yaw that fails and a plan of step.Seconds for one that passes, so a
        /// single call can yield several plans.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> CheckPassageStep(PassageStep step, int carryTicks,
            PassageProof proof, ThreePose start = null, PassageStep? plantedStep = null)
        {
            foreach (var yaw in FootYawCandidates())
            {
                string failure;
                const float lift = 0f;
                if (!ThreeProbe(() =>
                {
                    UsePassageSupportMask(step);
                    CaptureThree(threeAccepted);
                    // When a start pose is given, it is overwritten with the captured accepted
                    // pose.
                    if (start != null) CopyThree(threeAccepted, start);
                    for (var tick = 1; tick <= carryTicks; tick++)
                    {
                        var phase = LocomotionCadence.Seconds * tick;
                        // phase_ runs from 0 to 1 over 0.24 s of cadence time. arc is a parabola
                        // that peaks at 1 when phase_ is 0.5, but lift is 0, so the foot path
                        // stays on the line from step.from to step.to.
                        var phase_ = Mathf.Clamp01(phase / 0.24f);
                        var arc = 4 * phase_ * (1 - phase_);
                        // The sole turns from its start to its landing orientation with smoothstep
                        // easing. The yaw is then applied with the sign of the leg's rest x, so
                        // legs on opposite sides turn by mirrored angles.
                        var sole = Quaternion.Slerp(step.sole, step.landingSole,
                            phase_ * phase_ * (3 - 2 * phase_)) *
                            Quaternion.AngleAxis(yaw * Mathf.Sign(Rig.legs[step.leg].rest.x), Vector3.up);
                        if (!Ground(step.leg, Vector3.Lerp(step.from, step.to, phase_) + Vector3.up * (lift * arc * arc),
                            sole, out var target, out _) || !ThreeFit(threeAccepted,
                            transform.position + timedRearAxis * (0.06f * phase_), transform.rotation,
                            target, threeLive, false, out var tickFailure, sole, 0))
                        {
                            failure = $"carry-fit:{tickFailure}";
                            return false;
                        }
                        // The second argument marks the last tick, so ThreeClear can treat the
                        // final sample differently.
                        if (!ThreeClear(15, tick == carryTicks, out tickFailure, 15))
                        {
                            failure = $"carry-clearance:{tickFailure}";
                            return false;
                        }
                        var expectedFoot = threeLive.legs[step.leg].foot;
                        var expectedSole = threeLive.legs[step.leg].sole;
                        // In StableSole mode the fitted foot must stay within 1 cm of the ground
                        // target, and the sole within 15 degrees of the requested orientation.
                        if (proof == PassageProof.StableSole && (
                            (expectedFoot - target).sqrMagnitude > 0.01f * 0.01f ||
                            Quaternion.Angle(expectedSole, sole) > 15f))
                        {
                            failure = $"carry-stability:{(expectedFoot - target).magnitude:0.###} {Quaternion.Angle(expectedSole, sole):0.#}";
                            return false;
                        }
                        // The fitted pose becomes the base for the next tick, so each tick builds
                        // on the one before.
                        CopyThree(threeLive, threeAccepted);
                    }
                    failure = null; return true;
                }))
                    yield return null;
                else
                    yield return new PassageSupportPlan(step, step.Seconds, plantedStep, 0f, -1);
            }
        }

        /// <summary>
        /// Proves the rear swing and then counts how many carry ticks hold, for each yaw.
        /// StableSole tries every foot yaw candidate, and other proofs try only 0. Each yaw that
        /// passes yields a plan of accepted ticks times the cadence step.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> CheckPassageCarry(PassageStep step, ThreePose landing,
            int ticks, float lateral, PassageProof proof, PassageStep? plantedStep = null)
        {
            var carryYaws = proof == PassageProof.StableSole ? FootYawCandidates() : new[] { 0f };
            foreach (var yaw in carryYaws)
            {
                string failure = null;
                int accepted = 0;
                var reach = Mathf.Abs(Vector3.Dot(step.to - step.from, timedRearAxis));
                // The required distance is 82% of the step's reach along the rear axis plus half
                // the lateral offset. For example, a reach of 0.2 with a lateral offset of 0.06
                // gives 0.164 + 0.03 = 0.194.
                var required = 0.82f * reach + 0.5f * Mathf.Abs(lateral);
                var ok = ThreeProbe(() =>
                {
                    if (!ProveRearSwing(step, out failure))
                        return false;
                    // The landing pose is captured only after the swing is proven, so it reflects
                    // the landed state before the carry.
                    if (landing != null)
                        CaptureThree(landing);
                    accepted = ProveRearCarryPrefix(step, ticks, out failure, lateral);
                    return true;
                });
                if (!ok)
                { LastFailure = $"three-leg:{failure}"; continue; }
                if (accepted == 0)
                { LastFailure = failure ?? "trailing-foot-clearance"; continue; }
                // The last value scales the required distance by the share of ticks accepted. For
                // example, 12 of 24 ticks gives half of required.
                yield return new PassageSupportPlan(step, accepted * LocomotionCadence.Seconds,
                    plantedStep, 0f, -1, accepted * required / ticks);
            }
        }

    private sealed partial class bf : IEnumerable<PassageSupportPlan?>, IEnumerable, IEnumerator<PassageSupportPlan?>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Resumes the swing-option search at the point stored in ku. Case 0 sets up the search,
        /// cases 1 and 2 resume a pending step or carry check, case 4 moves on to the next option,
        /// and cases 3 and 5 end after a final plan. If a step throws, the finally block disposes
        /// the enumerator.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            bool handled = false;
            try
            {
                bool result;
                switch (ku)
                {
                    case 0:
                        ku = -1;
                        // For the second swing a result must reach 12 ticks, and for the first
                        // swing 7. The best result starts one below that, so any qualifying result
                        // replaces it.
                        lb = (!second) ? 7 : 12;
                        lc = lb - 1;
                        ld = ((!second) ? rearSwingOptions : secondRearSwingOptions);
                        le = default;
                        lf = false;
                        // Lateral carry probing applies only to the second swing when the rear
                        // root is more than 0.4 along the rear axis past the portal. Only then is
                        // a landing pose allocated.
                        lg = second && Vector3.Dot(ky.timedRearRoot - ky.portalPoint, ky.timedRearAxis) > 0.4f;
                        lh = ((!lg) ? null : ky.NewThreePose());
                        li = 0;
                        result = NextSwingOption();
                        break;
                    case 1:
                        ku = -3;
                        result = ContinueStepCheck();
                        break;
                    case 2:
                        ku = -4;
                        result = ContinueCarryCheck();
                        break;
                    case 3:
                    case 5:
                        ku = -1;
                        result = false;
                        break;
                    case 4:
                        ku = -1;
                        ll = null;
                        li++;
                        result = NextSwingOption();
                        break;
                    default:
                        result = false;
                        break;
                }
                handled = true;
                return result;
            }
            finally
            {
                if (!handled)
                {
                    ((IDisposable)this).Dispose();
                }
            }
        }

        /// <summary>
        /// Walks the options from li onward and starts a step check with 22 carry ticks for the
        /// first one whose target can be built. When none remain, it finishes with the best result
        /// found.
        /// </summary>
        private bool NextSwingOption()
        {
            for (; li < ld.Length + linkedRearSwingOptions.Length; li++)
            {
                // For the first swing the order is changed: linked option 1 comes first, then the
                // plain options, then linked option 0, then any further linked options. For
                // example, with three plain options li 0 to 4 maps to options 4, 0, 1, 2, 3. The
                // second swing keeps the table order.
                int option = ((!second) ? ((li != 0) ? ((li > ld.Length) ? ((li != ld.Length + 1) ? li : ld.Length) : (li - 1)) : ld.Length + 1) : li);
                // Plain options get a fourth component of 0, and linked options carry their own.
                // lf later uses this to tell the two kinds apart.
                lj = ((option >= ld.Length) ? linkedRearSwingOptions[option - ld.Length] : (ld[option].Item1, ld[option].Item2, ld[option].Item3, 0f));
                // Forward reach is capped relative to the trailing value: 0.04 behind it for the
                // first swing and 0.04 ahead of it for the second.
                float forward = Mathf.Min(lj.Item1, trailing + ((!second) ? (-0.04f) : 0.04f));
                if (!ky.TryPassageTarget(leg, forward, lj.Item2, lj.Item3, lj.Item4, out lk))
                {
                    continue;
                }
                ll = new PassageProof
                {
                    landing = lh
                };
                ln = ky.CheckPassageStep(lk, 22, ll, null, null).GetEnumerator();
                ku = -3;
                return ContinueStepCheck();
            }
            return FinishPassage();
        }

        private bool ContinueStepCheck()
        {
            if (ln.MoveNext())
            {
                kv = ln.Current;
                ku = 1;
                return true;
            }
            lt();
            ln = null;
            // Rounds the tick count down to a 5-tick grid counted back from 22. For example, 19
            // ticks give 17, 16 give 12, 22 stay 22, and 0 give -3.
            lm = 22 - (22 - ll.ticks + 5 - 1) / 5 * 5;
            // The comparison is strict, so on a tie the earlier option stays the best.
            if (lm > lc)
            {
                lc = lm;
                le = lk;
                lf = lj.Item4 == 0f;
            }
            else
            {
                ky.passageSearchFailure = ll.failure ?? ky.passageSearchFailure;
            }
            if (!lg || lm < lb)
            {
                return AfterSwingOption();
            }
            // Tries four lateral carry offsets: 0.06 and then 0.03 on the side given by the
            // negated sign of the leg's rest x, then the same two on the other side.
            float side = -Mathf.Sign(ky.Rig.legs[leg].rest.x);
            lp = new float[4]
            {
                side * 0.06f,
                side * 0.03f,
                -side * 0.06f,
                -side * 0.03f
            };
            lq = 0;
            return NextCarryOffset();
        }

        /// <summary>
        /// Starts a 24-tick carry check from the landing pose for the current offset. After the
        /// last offset it goes back to the option loop.
        /// </summary>
        private bool NextCarryOffset()
        {
            if (lq < lp.Length)
            {
                lr = lp[lq];
                ls = new PassageProof();
                ln = ky.CheckPassageCarry(lk, lh, 24, lr, ls, null).GetEnumerator();
                ku = -4;
                return ContinueCarryCheck();
            }
            lp = null;
            return AfterSwingOption();
        }

        private bool ContinueCarryCheck()
        {
            if (ln.MoveNext())
            {
                kv = ln.Current;
                ku = 2;
                return true;
            }
            lu();
            ln = null;
            // A carry is accepted only if it reaches 17 ticks and at least the step's rounded tick
            // count. The plan then records the offset and the leg that blocked the carry, and the
            // search ends.
            if (ls.ticks >= 17 && ls.ticks >= lm)
            {
                int blockingLeg = BodyStepFailureLeg(ls.failure, out _);
                kv = new PassageSupportPlan(lk, (ls.ticks - 1) * 0.02f, null, lr, blockingLeg);
                ku = 3;
                return true;
            }
            lq++;
            return NextCarryOffset();
        }

        private bool AfterSwingOption()
        {
            // Stops early on a full 22-tick result, on a second-swing result of 17 or more without
            // lateral probing, or on a linked first-swing option reaching 12. Otherwise it yields
            // null and resumes at the next option.
            if (lm == 22 || (second && !lg && lm >= 17) || (!second && lj.Item4 != 0f && lm >= 12))
            {
                return FinishPassage();
            }
            kv = null;
            ku = 4;
            return true;
        }

        /// <summary>
        /// Yields the best step, unless the best result never reached the threshold, in which case
        /// nothing is yielded. For example, a second-swing best of 17 gives (17 - 1) × 0.02 = 0.32
        /// s. A first-swing plain option at 12 gives 0.24 s, which is capped to 0.16 s.
        /// </summary>
        private bool FinishPassage()
        {
            if (lc < lb)
            {
                return false;
            }
            float num3 = (float)(lc - (second ? 1 : 0)) * 0.02f;
            if (!second && lf)
            {
                num3 = Mathf.Min(0.16f, num3);
            }
            kv = new PassageSupportPlan(le, num3, null, 0f, -1);
            ku = 5;
            return true;
        }

        /// <summary>
        /// Marks the enumerator as running and disposes the pending inner check. lu below does the
        /// same.
        /// </summary>
        private void lt()
        {
            ku = -1;
            if (ln != null)
            {
                ln.Dispose();
            }
        }

        private void lu()
        {
            ku = -1;
            if (ln != null)
            {
                ln.Dispose();
            }
        }

        PassageSupportPlan? IEnumerator<PassageSupportPlan?>.Current
        {
            [DebuggerHidden]
            get
            {
                return kv;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return kv;
            }
        }

        [DebuggerHidden]
        IEnumerator<PassageSupportPlan?> IEnumerable<PassageSupportPlan?>.GetEnumerator()
        {
            bf enumerator;
            // Reuses this instance only when it was created on the calling thread and has not
            // started. Otherwise it makes a fresh one that shares the same locomotion instance.
            // Either way it copies la, kz and kx into leg, trailing and second.
            if (ku == -2 && kw == Environment.CurrentManagedThreadId)
            {
                ku = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new bf(0);
                enumerator.ky = ky;
            }
            enumerator.leg = la;
            enumerator.trailing = kz;
            enumerator.second = kx;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<PassageSupportPlan?>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Enumerates single rear-swing landings over one pass for the first swing or three passes for
    /// the second. It yields the first option whose step check reaches the minimum tick count. A
    /// null is yielded after each option that fails and after each inner sample.
    /// </summary>
    private sealed class bg : IEnumerable<PassageSupportPlan?>, IEnumerable, IEnumerator<PassageSupportPlan?>, IEnumerator, IDisposable
    {
        private int state;
        private PassageSupportPlan? current;
        private int initialThreadId;
        private bool second;
        /// <summary>
        /// ly, lz, ma and mb hold the arguments. GetEnumerator copies them into second, trailing
        /// and leg, so each enumeration starts from the same values.
        /// </summary>
        public bool ly;
        public ObruchnikAuthoredLocomotion lz;
        private float trailing;
        public float ma;
        private int leg;
        public int mb;
        private (float forward, float outward, float drop)[] options;
        private int checkTicks;
        private int minTicks;
        private int pass;
        private float landingFloor;
        private (float forward, float outward, float drop)[] passOptions;
        private int optionIndex;
        private PassageStep step;
        private PassageProof proof;
        private IEnumerator<PassageSupportPlan?> inner;

        [DebuggerHidden]
        public bg(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // States -3 and 1 mean an inner step check is pending, so it is disposed before the
            // fields are cleared.
            int num = state;
            if (num == -3 || num == 1)
            {
                DisposeInner();
            }
            options = null;
            passOptions = null;
            proof = null;
            inner = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            bool flag = false;
            try
            {
                bool result;
                switch (state)
                {
                    case 0:
                        state = -1;
                        options = ((!second) ? rearSwingOptions : secondRearSwingOptions);
                        // The first swing checks 5 carry ticks and needs all 5. The second swing
                        // checks 17 and needs 12.
                        checkTicks = ((!second) ? 5 : 17);
                        minTicks = ((!second) ? 5 : 12);
                        // The default failure text stays in place if no option produces its own.
                        lz.passageSearchFailure = "rear-landing";
                        pass = 0;
                        result = StartPass();
                        break;
                    case 1:
                        state = -3;
                        result = ContinueCheck();
                        break;
                    case 2:
                        state = -1;
                        result = false;
                        break;
                    case 3:
                        state = -1;
                        proof = null;
                        optionIndex++;
                        result = NextOption();
                        break;
                    default:
                        result = false;
                        break;
                }
                flag = true;
                return result;
            }
            finally
            {
                if (!flag)
                {
                    ((IDisposable)this).Dispose();
                }
            }
        }

        private bool StartPass()
        {
            // The second swing lowers the landing floor on each pass: 12, then 0, then -12. The
            // first swing makes one pass with a floor of 0.
            if (pass >= ((!second) ? 1 : 3))
            {
                return false;
            }
            landingFloor = (!second) ? 0 : ((1 - pass) * 12);
            passOptions = options;
            optionIndex = 0;
            return NextOption();
        }

        private bool NextOption()
        {
            for (; optionIndex < passOptions.Length; optionIndex++)
            {
                (float, float, float) tuple = passOptions[optionIndex];
                // The forward reach is capped against trailing in the same way as the other swing
                // search.
                float num2 = Mathf.Min(tuple.Item1, trailing + ((!second) ? (-0.04f) : 0.04f));
                if (!lz.TryPassageTarget(leg, num2, tuple.Item2, tuple.Item3, landingFloor, out step))
                {
                    continue;
                }
                proof = new PassageProof();
                inner = lz.CheckPassageStep(step, checkTicks, proof, null, null).GetEnumerator();
                state = -3;
                return ContinueCheck();
            }
            passOptions = null;
            pass++;
            return StartPass();
        }

        private bool ContinueCheck()
        {
            if (inner.MoveNext())
            {
                current = inner.Current;
                state = 1;
                return true;
            }
            DisposeInner();
            inner = null;
            // The duration for the second swing drops one tick. For example, 17 ticks give 0.32 s,
            // while 5 ticks on the first swing give 0.10 s.
            if (proof.ticks >= minTicks)
            {
                current = new PassageSupportPlan(step, (proof.ticks - (second ? 1 : 0)) * 0.02f, null, 0f, -1);
                state = 2;
                return true;
            }
            // A failed option keeps the earlier failure text when it has none of its own. It then
            // yields null and goes on to the next option.
            lz.passageSearchFailure = proof.failure ?? lz.passageSearchFailure;
            current = null;
            state = 3;
            return true;
        }

        private void DisposeInner()
        {
            state = -1;
            if (inner != null)
            {
                inner.Dispose();
            }
        }

        PassageSupportPlan? IEnumerator<PassageSupportPlan?>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        IEnumerator<PassageSupportPlan?> IEnumerable<PassageSupportPlan?>.GetEnumerator()
        {
            bg enumerator;
            // Reuses this instance only if it is unstarted and on its creating thread. Otherwise
            // it makes a fresh copy with the same locomotion instance.
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new bg(0);
                enumerator.lz = lz;
            }
            enumerator.leg = mb;
            enumerator.trailing = ma;
            enumerator.second = ly;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<PassageSupportPlan?>)this).GetEnumerator();
        }
    }
    }
}
