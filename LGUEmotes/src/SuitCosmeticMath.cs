/*
 * Near-identity rotation tests, treating q and -q alike, and near-zero scale tests with small
 * tolerances.
 */
using UnityEngine;

namespace LGUEmotes;

internal static class SuitCosmeticMath
{
    internal static bool IsIdentityRotation(Quaternion q) =>
        Mathf.Abs(Mathf.Abs(Quaternion.Dot(q, Quaternion.identity)) - 1f) < 0.0001f;

    internal static bool IsZeroScale(Vector3 s) => s.sqrMagnitude < 1e-8f;
}
