// Stand-in for Managed DirectX's math types: real work, handed on to System.Numerics (row vectors).
using System;
using N = System.Numerics;

namespace Microsoft.DirectX {
  public struct Vector2 {
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public float Length() => (float)Math.Sqrt(X * X + Y * Y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(float s, Vector2 v) => new Vector2(s * v.X, s * v.Y);
    public static Vector2 operator *(Vector2 v, float s) => s * v;
  }
  public struct Vector3 {
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    internal N.Vector3 N => new N.Vector3(X, Y, Z);
  }
  public struct Vector4 {
    public float X, Y, Z, W;
    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
  }
  public struct Plane {
    public float A, B, C, D;
    public Plane(float a, float b, float c, float d) { A = a; B = b; C = c; D = d; }
  }
  public struct Matrix {
    internal N.Matrix4x4 M;
    Matrix(N.Matrix4x4 m) { M = m; }
    public static Matrix operator *(Matrix a, Matrix b) => new Matrix(a.M * b.M);
    public static Matrix Translation(float x, float y, float z) => new Matrix(N.Matrix4x4.CreateTranslation(x, y, z));
    public static Matrix RotationAxis(Vector3 axis, float angle) => new Matrix(N.Matrix4x4.CreateFromAxisAngle(N.Vector3.Normalize(axis.N), angle));
    // left-handed: looks from eye toward at, so the right-handed view looks at the point mirrored through eye
    public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up) => new Matrix(N.Matrix4x4.CreateLookAt(eye.N, 2 * eye.N - at.N, up.N));
    public static Matrix PerspectiveFovLH(float fieldOfView, float aspect, float near, float far) {
      N.Matrix4x4 m = N.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspect, near, far);
      m.M33 = -m.M33; // z grows into the screen
      m.M34 = 1;
      return new Matrix(m);
    }
    // projects along light (w = 0: direction, else position) onto plane: d * I - plane x light
    public void Shadow(Vector4 light, Plane plane) {
      N.Plane p = N.Plane.Normalize(new N.Plane(plane.A, plane.B, plane.C, plane.D));
      float[] a = { p.Normal.X, p.Normal.Y, p.Normal.Z, p.D }, l = { light.X, light.Y, light.Z, light.W }, m = new float[16];
      float d = a[0] * l[0] + a[1] * l[1] + a[2] * l[2] + a[3] * l[3];
      for (int i = 0; i < 16; i++) m[i] = (i % 5 == 0 ? d : 0) - a[i / 4] * l[i % 4];
      M = new N.Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
    }
  }
}
