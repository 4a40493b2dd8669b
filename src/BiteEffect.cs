/*
 * Draws a pair of fanged jaws out of four world-space line renderers (a gum arc and a zigzag tooth
 * line per jaw), plus a spit particle system, all under one root object. Update is driven every
 * frame by the caller's closed flag and reacts to its edges. On closing it records shownTime,
 * plays a chomp or snap, starts a growl on a hit and emits a spit burst. On opening it records
 * hiddenTime, stops the growl and may play a fling. Between edges it turns elapsed time into a
 * gape angle for DrawJaws, which builds an aim-aligned frame and calls DrawJaw once per jaw.
 * Dispose must be called to stop the growl and destroy the root.
 */
using UnityEngine;

namespace AtomicBreathMod
{
    // Visual-only fanged jaws for the Bite skill, drawn with line renderers around the mouth:
    // the jaws snap shut when the bite closes and relax open again afterwards. Nothing collides.
    public class BiteEffect
    {
        /// <summary>
        /// The gum line gets one point per tooth (9), and the tooth line gets 17: those 9 arc
        /// points plus 8 tips placed between them.
        /// </summary>
        private const int TeethPerJaw = 9;
        private const float JawRadius = 0.5f;
        /// <summary>
        /// Each jaw arc sweeps sideways from -75 to +75 degrees, 150 degrees in all, so the 9 arc
        /// points sit 18.75 degrees apart.
        /// </summary>
        private const float JawHalfAngle = 75f;
        private const float JawLipOffset = 0.12f;
        private const float ToothLength = 0.16f;
        /// <summary>
        /// Multiplies the length of the teeth at indices 2 and 6 only, which sit at ±37.5 degrees
        /// on the arc.
        /// </summary>
        private const float FangBoost = 1.35f;
        private const float ToothWidth = 0.055f;
        private const float GumWidth = 0.085f;
        // hinge sits this far behind the mouth node, along the aim.
        private const float HingeBack = 0.15f;

        /// <summary>
        /// Shared by every instance and every line, created on first use by LineMaterial; Dispose
        /// destroys only the root, so the material outlives it.
        /// </summary>
        private static Material lineMaterial;

        private static readonly Color ToothColor = new Color(0.93f, 0.89f, 0.76f, 1f);
        private static readonly Color GumColor = new Color(0.32f, 0.04f, 0.05f, 1f);
        private static readonly Color[] SpitTint = new Color[]
        {
            new Color(0.8f, 0.85f, 0.8f, 0.75f),
            new Color(0.7f, 0.75f, 0.7f, 0.3f)
        };

        // 0.09s snap closed followed by a quiver, 0.18s relax open.
        private const float OpenAngle = 38f;
        /// <summary>
        /// The closed gape stays at 5 degrees, and the quiver only adds to it, so a held bite
        /// swings between 5 and 8 degrees.
        /// </summary>
        private const float ClosedAngle = 5f;
        private const float SnapSeconds = 0.09f;
        private const float OpenSeconds = 0.18f;
        private const float QuiverDegrees = 3f;
        /// <summary>
        /// Mathf.Abs on the sine doubles the visible rate, so a 9 Hz sine gives 18 small opening
        /// bumps per second.
        /// </summary>
        private const float QuiverHz = 9f;
        /// <summary>
        /// A release counts as a fling only if the jaws stayed closed longer than this.
        /// </summary>
        private const float ShortBiteSeconds = 0.35f;
        private const int SpitBurstCount = 22;
        /// <summary>
        /// Particles per second, applied through rateOverTime while the jaws are closed; the system
        /// is created with rate zero.
        /// </summary>
        private const float DroolRate = 5f;

        private readonly GameObject root;
        private readonly LineRenderer upperTeeth;
        private readonly LineRenderer lowerTeeth;
        private readonly LineRenderer upperGum;
        private readonly LineRenderer lowerGum;
        private readonly ParticleSystem spit;
        /// <summary>
        /// Even indices hold arc points and odd indices hold tooth tips. Both arrays are reused
        /// every frame and must match the positionCount given in the constructor.
        /// </summary>
        private readonly Vector3[] teethPoints = new Vector3[TeethPerJaw * 2 - 1];
        private readonly Vector3[] gumPoints = new Vector3[TeethPerJaw];

        /// <summary>
        /// shown is the logical closed state. visible mirrors whether the renderers are enabled, so
        /// SetVisible can skip redundant writes.
        /// </summary>
        private bool shown;
        private bool visible;
        /// <summary>
        /// Starting at -10 means that, for any non-negative time, the 0.18s open-animation window
        /// has already lapsed, so the jaws start hidden.
        /// </summary>
        private float hiddenTime = -10f;
        private float shownTime;
        // growl loop while a landed bite is held
        private LoopingSound growl;

        /// <summary>
        /// Unity's overloaded null check reports a destroyed object as null, so once Dispose's
        /// destroy takes effect, Update does nothing.
        /// </summary>
        public bool IsValid => root != null;
        public bool IsShown => shown;

        private static Material LineMaterial
        {
            get
            {
                if (lineMaterial == null)
                {
                    lineMaterial = MeshFx.NewAlpha(Texture2D.whiteTexture);
                }
                return lineMaterial;
            }
        }

        /// <summary>
        /// The root must exist before CreateJawLine runs, because each line is parented to it. The
        /// lines start disabled and spit has no steady emission, so nothing shows until Update
        /// turns them on.
        /// </summary>
        public BiteEffect()
        {
            root = new GameObject("AtomicBiteJaws");
            upperGum = CreateJawLine("UpperGum", TeethPerJaw, GumWidth, GumColor);
            lowerGum = CreateJawLine("LowerGum", TeethPerJaw, GumWidth, GumColor);
            upperTeeth = CreateJawLine("UpperTeeth", TeethPerJaw * 2 - 1, ToothWidth, ToothColor);
            lowerTeeth = CreateJawLine("LowerTeeth", TeethPerJaw * 2 - 1, ToothWidth, ToothColor);

            spit = VisualsPlus.Create(root.transform, "BiteSpit", ParticleFx.SmokePuffMaterial,
                new SystemSpec
                {
                    MinSize = 0.04f,
                    MaxSize = 0.11f,
                    Lifetime = 0.8f,
                    MinSpeed = 1.2f,
                    MaxSpeed = 4f,
                    Rate = 0f,
                    Shape = ParticleSystemShapeType.Cone,
                    ShapeRadius = 0.15f,
                    ConeAngle = 40f,
                    MaxScreenSize = 0.05f,
                    Gravity = 1f,
                    StartColor = Color.white,
                    MaxParticles = 150
                }, SpitTint, 0.05f);
            Visuals.SetPlaying(spit, true);
            SetVisible(false);
        }

        /// <summary>
        /// Stops and drops the growl, which was started on the root's transform, before the root
        /// itself is destroyed.
        /// </summary>
        public void Dispose()
        {
            if (growl != null)
            {
                growl.Stop();
            }
            growl = null;
            if (root != null)
            {
                Object.Destroy(root);
            }
        }

        /// <summary>
        /// Only the edges of closed matter. hit is read on the closing edge to pick chomp or snap,
        /// and on the opening edge to decide the fling. time must rise steadily, because every
        /// animation is measured against shownTime or hiddenTime.
        /// </summary>
        public void Update(bool closed, Vector3 mouth, Vector3 aim, float time, float scale,
            bool hit)
        {
            if (!IsValid)
            {
                return;
            }
            if (closed && !shown)
            {
                shown = true;
                shownTime = time;
                root.transform.position = mouth;
                if (hit)
                {
                    // chomp at the mouth; a jaw growl loop rides the held mouth until it opens
                    BiteAudio.PlayChomp(mouth);
                    // An existing growl is reused rather than stacked, and it is set to full level
                    // on every landed bite.
                    if (growl == null)
                    {
                        growl = BiteAudio.StartGrowl(root.transform);
                    }
                    growl.SetLevel(1f);
                }
                else
                {
                    BiteAudio.PlaySnap(mouth);
                }
                // one burst of spit the instant the jaws close
                spit.transform.position = mouth;
                // A near-zero aim, with squared length at or below 0.0001 (length 0.01), falls
                // back to world forward so LookRotation never gets a zero vector.
                spit.transform.rotation = Quaternion.LookRotation(
                    aim.sqrMagnitude > 0.0001f ? aim : Vector3.forward);
                // The burst fires even when the settings hide the jaws.
                spit.Emit(SpitBurstCount);
            }
            else if (!closed && shown)
            {
                // A growl is stopped and cleared on every opening edge, hit or miss.
                shown = false;
                hiddenTime = time;
                if (growl != null)
                {
                    growl.Stop();
                    growl = null;
                }
                // fling sound when a held bite lets go
                if (hit && time - shownTime > ShortBiteSeconds)
                {
                    // Example: closed at t=1.0 and opened at t=1.5 with hit, 0.5s exceeds 0.35s,
                    // so the fling plays. Opened at t=1.3, it stays silent.
                    BiteAudio.PlayFling(mouth);
                }
            }
            root.transform.position = mouth;
            // the setting hides the jaws only; the sounds still play
            bool on = BreathSettings.BiteJawsVisible.Value && (shown || time - hiddenTime < OpenSeconds);
            // After a release the jaws stay drawn for OpenSeconds so the open animation finishes.
            // Released at t=2.0, they vanish at t=2.18, just as the angle reaches OpenAngle.
            SetVisible(on);
            // drool only while the jaws are closed
            ParticleSystem.EmissionModule emission = spit.emission;
            // Written every frame, even while the jaws are hidden, so drool follows shown
            // regardless of the visibility setting.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(shown ? DroolRate : 0f);
            // While hidden the spit is not moved to the drool spot, so it keeps whatever transform
            // it last had.
            if (!on)
            {
                return;
            }
            float angle;
            if (shown)
            {
                // Example: 0.045s after closing, closing is 0.5 and the angle is halfway from 38
                // to 5, which is 21.5. From 0.09s on, closing is 1 and the quiver adds 0 to 3
                // degrees.
                float closing = Mathf.Clamp01((time - shownTime) / SnapSeconds);
                float quiver = closing >= 1f
                    ? Mathf.Sin(time * QuiverHz * Mathf.PI * 2f) * QuiverDegrees : 0f;
                angle = Mathf.Lerp(OpenAngle, ClosedAngle, closing) + Mathf.Abs(quiver);
            }
            else
            {
                // Example: 0.09s after release, opening is 0.5 and the angle is back at 21.5; by
                // 0.18s it reaches 38.
                float opening = Mathf.Clamp01((time - hiddenTime) / OpenSeconds);
                angle = Mathf.Lerp(ClosedAngle, OpenAngle, opening);
            }
            // The geometry scale is floored at 0.2, but the drool offset below uses the raw scale.
            DrawJaws(mouth, aim, angle, Mathf.Max(0.2f, scale));
            // the drool starts ahead of the mouth and falls straight down
            spit.transform.position = mouth + aim.normalized * (0.25f * scale);
            spit.transform.rotation = Quaternion.LookRotation(Vector3.down);
        }

        private void DrawJaws(Vector3 mouth, Vector3 aim, float angleDegrees, float scale)
        {
            // Builds an orthonormal frame from the aim. up is world up with its aim component
            // removed. When the aim is nearly vertical, so that this remainder has a squared
            // length under 0.001, world forward is used instead, so the frame never collapses.
            Vector3 axis = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector3.forward;
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, axis);
            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.ProjectOnPlane(Vector3.forward, axis);
            }
            up.Normalize();
            // side is perpendicular to both up and axis, giving the arc its sideways sweep.
            Vector3 side = Vector3.Cross(up, axis).normalized;
            // Both jaws rotate about a hinge set back from the mouth, scaled so larger heads keep
            // the same shape.
            Vector3 hinge = mouth - axis * (HingeBack * scale);

            // Sign +1 builds the upper jaw and -1 the lower one, mirrored across the plane spanned
            // by axis and side.
            DrawJaw(hinge, axis, up, side, angleDegrees, scale, 1f,
                upperGum, upperTeeth);
            DrawJaw(hinge, axis, up, side, angleDegrees, scale, -1f,
                lowerGum, lowerTeeth);
        }

        /// <summary>
        /// openDir is forward rotated by the gape angle toward up for the upper jaw or toward down
        /// for the lower one. normal is openDir's perpendicular in that plane. At 0 degrees,
        /// openDir equals forward and normal equals up.
        /// </summary>
        private void DrawJaw(Vector3 hinge, Vector3 forward, Vector3 up, Vector3 side,
            float angleDegrees, float scale, float sign, LineRenderer gum, LineRenderer teeth)
        {
            // a radius sweeping outward across the jaw at this jaw's gape angle
            float rad = angleDegrees * Mathf.Deg2Rad;
            Vector3 openDir = (forward * Mathf.Cos(rad) + up * (sign * Mathf.Sin(rad))).normalized;
            Vector3 normal = (up * Mathf.Cos(rad) - forward * (sign * Mathf.Sin(rad))).normalized;
            // teeth point back toward the other jaw
            Vector3 drop = -sign * normal;

            // Pushes each jaw 0.12*scale away from the hinge along ±normal, so even fully closed
            // the two arcs sit 0.24*scale apart.
            Vector3 lip = hinge + normal * (sign * JawLipOffset * scale);

            // the gum follows the arc; the teeth line zigzags between the arc and the tooth tips
            for (int t = 0; t < TeethPerJaw; t++)
            {
                // fraction runs 0 to 1 across the 9 teeth, so swing runs from -75 to +75 degrees
                // and t=4 is the centre at 0 degrees.
                float fraction = t / (float)(TeethPerJaw - 1);
                float swing = (Mathf.Lerp(-JawHalfAngle, JawHalfAngle, fraction)) * Mathf.Deg2Rad;
                // Each point lies on a circle of radius 0.5*scale centred on lip, in the plane of
                // openDir and side.
                Vector3 arc = lip + (openDir * Mathf.Cos(swing) + side * Mathf.Sin(swing))
                    * (JawRadius * scale);
                // Example lengths at scale 1: the centre tooth is 0.16. The end teeth at 75
                // degrees are about 0.118, since cos 75 ≈ 0.259 gives a factor of about 0.74. The
                // fangs at 37.5 degrees are about 0.20, a factor of about 0.93 times 1.35.
                bool fang = t == 2 || t == TeethPerJaw - 3;
                // fangs stick out further; side teeth are shorter
                float length = ToothLength * scale
                    * (0.65f + 0.35f * Mathf.Abs(Mathf.Cos(swing)))
                    * (fang ? FangBoost : 1f);
                gumPoints[t] = arc;
                teethPoints[t * 2] = arc;
                // The tip is placed at the half-step swing between this arc point and the next, so
                // each tooth is a V between neighbours. For t=0 the tip sits at -65.625 degrees.
                // The last arc point has no tip after it.
                if (t < TeethPerJaw - 1)
                {
                    float midSwing = (Mathf.Lerp(-JawHalfAngle, JawHalfAngle,
                        (t + 0.5f) / (TeethPerJaw - 1))) * Mathf.Deg2Rad;
                    Vector3 midArc = lip + (openDir * Mathf.Cos(midSwing) + side * Mathf.Sin(midSwing))
                        * (JawRadius * scale);
                    // The tip uses this tooth's length but the midpoint's position.
                    teethPoints[t * 2 + 1] = midArc + drop * length;
                }
            }
            gum.SetPositions(gumPoints);
            // Widths are rescaled each frame; the widths set in CreateJawLine only apply before
            // the first draw.
            gum.widthMultiplier = GumWidth * scale;
            teeth.SetPositions(teethPoints);
            teeth.widthMultiplier = ToothWidth * scale;
        }

        /// <summary>
        /// Toggles all four lines together. The spit system is left running, so drool and bursts
        /// are unaffected.
        /// </summary>
        private void SetVisible(bool on)
        {
            if (visible == on)
            {
                return;
            }
            visible = on;
            upperGum.enabled = on;
            lowerGum.enabled = on;
            upperTeeth.enabled = on;
            lowerTeeth.enabled = on;
        }

        /// <summary>
        /// Uses world space, so the child's transform has no effect on the drawn points; DrawJaw
        /// writes absolute positions. View alignment keeps the strips facing the camera. Lines are
        /// created disabled.
        /// </summary>
        private LineRenderer CreateJawLine(string name, int points, float width, Color color)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = points;
            line.material = LineMaterial;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 4;
            line.numCornerVertices = 3;
            line.startColor = color;
            line.endColor = color;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }
    }
}
