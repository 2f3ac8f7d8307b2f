using System;

namespace MelleDor.Items;

/// <summary>
/// Engine-free math behind the Donda Vest: how the shield splits a hit, and how the worn vest is
/// sized and placed on a torso measured in the mount's B space.
/// </summary>
internal static class DondaVestShieldMath
{
    /// <summary>
    /// Floor for column lengths, so callers can divide by them.
    /// </summary>
    private const float MinColumnMagnitude = 1.0e-6f;

    /// <summary>
    /// The vest's lower edge sits this share of the torso height above the hips.
    /// </summary>
    private const float VestBottomTorsoShare = 0.15f;

    /// <summary>
    /// The back never sits closer to the spine than this share of the front depth...
    /// </summary>
    private const float MinBackShareOfFront = 0.35f;

    /// <summary>
    /// ...nor further out than this share of the front depth or of the width, whichever is smaller.
    /// External suits get the looser width share, as their bodies are often bulkier behind.
    /// </summary>
    private const float MaxBackShareOfFront = 1.6f;
    private const float MaxBackShareOfWidth = 0.45f;
    private const float MaxBackShareOfWidthExternal = 0.55f;

    internal readonly struct DamageResult
    {
        internal readonly int NewShieldHp;
        internal readonly int RemainingHealthDamage;

        internal DamageResult(int newShieldHp, int remainingHealthDamage)
        {
            NewShieldHp = newShieldHp;
            RemainingHealthDamage = remainingHealthDamage;
        }
    }

    internal readonly struct Vec3
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;

        internal Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal readonly struct TorsoBasis
    {
        internal readonly Vec3 RightB;
        internal readonly Vec3 UpB;
        internal readonly Vec3 ForwardB;
        internal readonly float TorsoHeight;
        internal readonly float ArmSpan;

        internal TorsoBasis(Vec3 rightB, Vec3 upB, Vec3 forwardB, float torsoHeight, float armSpan)
        {
            RightB = rightB;
            UpB = upB;
            ForwardB = forwardB;
            TorsoHeight = torsoHeight;
            ArmSpan = armSpan;
        }
    }

    internal readonly struct VestFitSolution
    {
        internal readonly Vec3 VestCenterB;
        internal readonly Vec3 WorldScale;

        internal VestFitSolution(Vec3 vestCenterB, Vec3 worldScale)
        {
            VestCenterB = vestCenterB;
            WorldScale = worldScale;
        }
    }

    /// <summary>
    /// The shield takes as much of the hit as it has; only the overflow reaches health.
    /// </summary>
    internal static DamageResult ApplyDamage(int shieldHp, int damage)
    {
        int absorbed = Math.Min(Math.Max(0, shieldHp), Math.Max(0, damage));
        return new DamageResult(shieldHp - absorbed, damage - absorbed);
    }

    /// <summary>
    /// Up runs from the hips to the neck; right runs from the left to the right upper arm with its
    /// up component removed; forward completes Unity's left-handed frame (right × up) and turns
    /// round under a mirrored chain. A degenerate input falls back to the unit axes.
    /// </summary>
    internal static TorsoBasis BuildOrthonormalTorsoBasis(Vec3 hips, Vec3 neck, Vec3 leftArm, Vec3 rightArm, float mirrorFactor)
    {
        Vec3 torso = Sub(neck, hips);
        float torsoHeight = Length(torso);
        Vec3 up = torsoHeight > MinColumnMagnitude ? Scale(torso, 1f / torsoHeight) : new Vec3(0f, 1f, 0f);

        Vec3 across = Sub(rightArm, leftArm);
        Vec3 flat = Sub(across, Scale(up, Dot(across, up)));
        float armSpan = Length(flat);
        Vec3 right = armSpan > MinColumnMagnitude ? Scale(flat, 1f / armSpan) : Normalize(Cross(up, new Vec3(0f, 0f, 1f)), new Vec3(1f, 0f, 0f));

        Vec3 forward = Cross(right, up);
        if (mirrorFactor < 0f)
            forward = Scale(forward, -1f);

        return new TorsoBasis(right, up, forward, torsoHeight, armSpan);
    }

    /// <summary>
    /// Keeps the measured back depth between a share of the front depth and the smaller of a
    /// larger share of the front depth and a share of the width.
    /// </summary>
    internal static float ClampDorsalBackDepth(float back, float frontDepth, float width, bool isExternalSuit)
    {
        float min = MinBackShareOfFront * frontDepth;
        float widthShare = isExternalSuit ? MaxBackShareOfWidthExternal : MaxBackShareOfWidth;
        float max = Math.Max(min, Math.Min(MaxBackShareOfFront * frontDepth, widthShare * width));
        return Math.Min(Math.Max(back, min), max);
    }

    /// <summary>
    /// The vest fills the box between rMin..rMax (right), fMin..fFront (forward) and a low torso
    /// line up to the shoulders (up), all relative to the hips. Its centre is the box centre, and
    /// each axis is scaled against the worn mesh's one measured size, its height of twice
    /// wornHalfHeight.
    /// </summary>
    internal static VestFitSolution ComputeVestFit(
        Vec3 hipsB,
        in TorsoBasis basis,
        float rMin,
        float rMax,
        float fMin,
        float fFront,
        float shoulderUp,
        float wornHalfHeight)
    {
        float bottom = VestBottomTorsoShare * basis.TorsoHeight;
        float top = Math.Max(shoulderUp, bottom);

        Vec3 center = Add(hipsB, Add(
            Scale(basis.RightB, 0.5f * (rMin + rMax)),
            Add(Scale(basis.UpB, 0.5f * (bottom + top)), Scale(basis.ForwardB, 0.5f * (fMin + fFront)))));

        float meshHeight = 2f * Math.Max(wornHalfHeight, MinColumnMagnitude);
        var scale = new Vec3(
            Math.Max(rMax - rMin, MinColumnMagnitude) / meshHeight,
            Math.Max(top - bottom, MinColumnMagnitude) / meshHeight,
            Math.Max(fFront - fMin, MinColumnMagnitude) / meshHeight);
        return new VestFitSolution(center, scale);
    }

    /// <summary>
    /// The lengths of the three columns of a linear map, each floored to a small epsilon.
    /// </summary>
    internal static Vec3 ExtractColumnMagnitudes(Vec3 c0, Vec3 c1, Vec3 c2)
    {
        return new Vec3(
            Math.Max(Length(c0), MinColumnMagnitude),
            Math.Max(Length(c1), MinColumnMagnitude),
            Math.Max(Length(c2), MinColumnMagnitude));
    }

    private static Vec3 Add(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    private static Vec3 Sub(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static Vec3 Scale(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);

    private static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Vec3 Cross(Vec3 a, Vec3 b) =>
        new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static float Length(Vec3 a) => (float)Math.Sqrt(Dot(a, a));

    private static Vec3 Normalize(Vec3 a, Vec3 fallback)
    {
        float length = Length(a);
        return length > MinColumnMagnitude ? Scale(a, 1f / length) : fallback;
    }
}
