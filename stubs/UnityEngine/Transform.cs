// Stand-in for Unity's Transform and vector math, written for this project: real vector and
// quaternion arithmetic in plain C#. See README.md.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform parentValue;

    internal Transform() { }

    public Vector3 localPosition { get; set; }
    internal Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    /// <summary>
    /// Read-only in this stub. Unity's Transform also has a parent setter, which keeps the world
    /// position, rotation and scale, as SetParent does with worldPositionStays true.
    /// </summary>
    public Transform parent => parentValue;

    public Vector3 position
    {
        get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
        set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
        set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentValue == null ? local : parentValue.TransformPoint(local);
    }

    internal Vector3 InverseTransformPoint(Vector3 point)
    {
        if (parentValue != null)
            point = parentValue.InverseTransformPoint(point);
        Vector3 unrotated = Quaternion.Inverse(localRotation) * (point - localPosition);
        return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
    }

    public bool IsChildOf(Transform ancestor)
    {
        for (Transform node = this; node != null; node = node.parentValue)
            if (node == ancestor)
                return true;
        return false;
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        SetParentRaw(newParent);
        // Only the world position and rotation are restored here, and localScale is left as it
        // was. Unity also adjusts the local scale so that the world scale stays the same.
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
        // In this stub a null parent moves the object to the active scene. Unity instead leaves an
        // unparented object in the scene it was already in.
        gameObject.MoveToScene(newParent != null ? newParent.gameObject.scene : SceneManagement.SceneManager.GetActiveScene());
    }

    internal void SetParentRaw(Transform newParent)
    {
        parentValue?.Children.Remove(this);
        parentValue = newParent;
        newParent?.Children.Add(this);
    }
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    internal static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    internal static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    internal Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public void Normalize() => this = normalized;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object other) => other is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");

    internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    internal static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
    {
        float sqr = planeNormal.sqrMagnitude;
        return sqr < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
    }

    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        if (denominator < 1e-15f)
            return 0f;
        float angle = MathF.Acos(Math.Clamp(Dot(from, to) / denominator, -1f, 1f)) * 180f / MathF.PI;
        return Dot(axis, Cross(from, to)) < 0f ? -angle : angle;
    }
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }

    internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        float half = angle * MathF.PI / 360f;
        float s = MathF.Sin(half);
        return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        Vector3 r = Vector3.Cross(upwards, f).normalized;
        Vector3 u = Vector3.Cross(f, r);
        // Rotation matrix with columns r, u, f, converted to a quaternion.
        float trace = r.x + u.y + f.z;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
        }
        if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
            return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        if (u.y > f.z)
        {
            float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
            return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
        return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
    }
}

/// <summary>
/// An empty struct in this stub, unlike Unity's Matrix4x4, which holds sixteen float elements and
/// matrix operations.
/// </summary>
public struct Matrix4x4 { }

public static class Mathf
{
    public const float PI = MathF.PI;

    public static float Sin(float f) => MathF.Sin(f);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
}
