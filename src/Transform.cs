using System;
using System.Collections.Generic;

namespace Northwoods.Go;

/// <summary>
/// A 2D affine transformation matrix.
/// </summary>
internal class Transform
{
  /// <summary>
  /// A global list of transformations
  /// </summary>
  public static IList<Transform> _CachedTransforms = new List<Transform>();

  /// <summary>
  /// Gets or sets the 'Row 1, Col 1' value of the TransformMatrix.
  /// </summary>
  public double M11 { get; set; }

  /// <summary>
  /// Gets or sets the 'Row 1, Col 2' value of the TransformMatrix.
  /// </summary>
  public double M12 { get; set; }

  /// <summary>
  /// Gets or sets the 'Row 2, Col 1' value of the TransformMatrix.
  /// </summary>
  public double M21 { get; set; }

  /// <summary>
  /// Gets or sets the 'Row 2, Col 2' value of the TransformMatrix.
  /// </summary>
  public double M22 { get; set; }

  /// <summary>
  /// Gets or sets the 'Row 3, Col 1' value of the TransformMatrix.
  /// </summary>
  public double Dx { get; set; }

  /// <summary>
  /// Gets or sets the 'Row 3, Col 2' value of the TransformMatrix.
  /// </summary>
  public double Dy { get; set; }

  /// <summary>
  /// Creates a TransformMatrix identity transformation object.
  /// </summary>
  /// <remarks>
  /// Translation can be applied.
  /// </remarks>
  public Transform()
  {
    // this is the same as Identity
    M11 = 1;
    M12 = 0;
    M21 = 0;
    M22 = 1;
    Dx = 0;
    Dy = 0;
  }

  /// <summary>
  /// Sets all elements of the matrix.
  /// </summary>
  /// <param name="m11">
  /// The 'Row 1, Col 1' value of the TransformMatrix.
  /// </param>
  /// <param name="m12">
  /// The 'Row 1, Col 2' value of the TransformMatrix.
  /// </param>
  /// <param name="m21">
  /// The 'Row 2, Col 1' value of the TransformMatrix.
  /// </param>
  /// <param name="m22">
  /// The 'Row 2, Col 2' value of the TransformMatrix.
  /// </param>
  /// <param name="dx">
  /// The 'Row 3, Col 1' value of the TransformMatrix.
  /// </param>
  /// <param name="dy">
  /// The 'Row 3, Col 2' value of the TransformMatrix.
  /// </param>
  /// <remarks>
  /// Translation can be applied.
  /// </remarks>
  public Transform Set(double m11, double m12, double m21, double m22, double dx, double dy)
  {
    M11 = m11;
    M12 = m12;
    M21 = m21;
    M22 = m22;
    Dx = dx;
    Dy = dy;
    return this;
  }

  /// <summary>
  /// Sets all elements of the matrix to other matrix values.
  /// </summary>
  /// <param name="t">
  /// The other Transform object
  /// </param>
  /// <remarks>
  /// Translation can be applied.
  /// </remarks>
  public Transform Set(Transform t)
  {
    M11 = t.M11;
    M12 = t.M12;
    M21 = t.M21;
    M22 = t.M22;
    Dx = t.Dx;
    Dy = t.Dy;
    return this;
  }

  /// <summary>
  /// Returns a new TransformMatrix that has the same elements as this one.
  /// </summary>
  public Transform Copy() => new()
  {
    M11 = M11,
    M12 = M12,
    M21 = M21,
    M22 = M22,
    Dx = Dx,
    Dy = Dy
  };

  /// <summary>
  /// Returns a string that represents this instance.
  /// </summary>
  public override string ToString() => "Transform(" + M11 + "," + M12 + "," + M21 + "," + M22 + "," + Dx + "," + Dy + ")";

  /// <summary>
  /// Value equality: true when both are null or when all six entries match exactly. An entry that
  /// is NaN never compares equal.
  /// </summary>
  public static bool operator ==(Transform? left, Transform? right)
  {
    if (left is not null && right is not null)
      return left.M11 == right.M11 && left.M12 == right.M12 && left.M21 == right.M21 && left.M22 == right.M22 && left.Dx == right.Dx && left.Dy == right.Dy;
    return right is null && left is null ? true: false;
  }

  public static bool operator !=(Transform? left, Transform? right)
  {
    return !(left == right);
  }

  public override bool Equals(object? obj)
  {
    var t = obj as Transform;
    return t is not null && this == t;
  }

  /// <summary>
  /// Returns whether this TransformMatrix is the default identity matrix
  /// that has no effect on any coordinates.  Its M11 and M22 properties are each 1.0;
  /// its M12, M21, Dx and Dy properties are each 0.0.
  /// </summary>
  [Undocumented]
  public bool IsIdentity()
  {
    return Dx == 0 && Dy == 0 && M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1;
  }

  /// <summary>
  ///  Sets this matrix to identity.
  /// </summary>
  public Transform Reset()
  {
    M11 = 1;
    M12 = 0;
    M21 = 0;
    M22 = 1;
    Dx = 0;
    Dy = 0;
    return this;
  }

  /// <summary>
  /// Multiplies this affine transform with a matrix
  /// </summary>
  public Transform Multiply(Transform matrix)
  {
    // Composes this with matrix so that matrix is applied to a point first. Temporaries hold the
    // new entries because each one needs the old values.
    var zm11 = M11 * matrix.M11 + M21 * matrix.M12;
    var zm12 = M12 * matrix.M11 + M22 * matrix.M12;
    var zm21 = M11 * matrix.M21 + M21 * matrix.M22;
    var zm22 = M12 * matrix.M21 + M22 * matrix.M22;
    // Dx and Dy are set before M11..M22 are overwritten, because they must use the old linear
    // part.
    Dx = M11 * matrix.Dx + M21 * matrix.Dy + Dx;
    Dy = M12 * matrix.Dx + M22 * matrix.Dy + Dy;
    M11 = zm11;
    M12 = zm12;
    M21 = zm21;
    M22 = zm22;
    return this;
  }

  /// <summary>
  /// Multiplies this affine transform by the inverse of another (passed as arg <paramref name="t"/>);
  /// the result is stored in this object.
  /// </summary>
  /// <param name="t">the transform whose inverse is multiplied</param>
  public Transform MultiplyInverted(Transform t)
  {
    // A singular t (determinant 0) makes d infinite instead of throwing, so the result fills with
    // infinities or NaN.
    var d = 1 / (t.M11 * t.M22 - t.M12 * t.M21);
    var tm11 = t.M22 * d;
    var tm21 = -t.M21 * d;
    var tm12 = -t.M12 * d;
    var tm22 = t.M11 * d;
    // These two are the translation of t's inverse.
    var tm12Dy = d * (t.M21 * t.Dy - t.M22 * t.Dx);
    var tm21Dx = d * (t.M12 * t.Dx - t.M11 * t.Dy);
    var zm11 = M11 * tm11 + M21 * tm12;
    var zm12 = M12 * tm11 + M22 * tm12;
    var zm21 = M11 * tm21 + M21 * tm22;
    var zm22 = M12 * tm21 + M22 * tm22;
    Dx = M11 * tm12Dy + M21 * tm21Dx + Dx;
    Dy = M12 * tm12Dy + M22 * tm21Dx + Dy;
    M11 = zm11;
    M12 = zm12;
    M21 = zm21;
    M22 = zm22;
    return this;
  }

  /// <summary>
  /// Inverts this object in place.
  /// </summary>
  public Transform Invert()
  {
    // Example: M11 = M22 = 2 and Dx = 10 gives d = 0.25, M11 = M22 = 0.5 and Dx = -5, so 2x + 10
    // maps back to x. A zero determinant yields infinities or NaN and does not throw.
    var d = 1 / (M11 * M22 - M12 * M21);
    var m0 = M22 * d;
    var m1 = -M12 * d;
    var m2 = -M21 * d;
    var m3 = M11 * d;
    var m4 = d * (M21 * Dy - M22 * Dx);
    var m5 = d * (M12 * Dx - M11 * Dy);
    M11 = m0;
    M12 = m1;
    M21 = m2;
    M22 = m3;
    Dx = m4;
    Dy = m5;
    return this;
  }

  /// <summary>
  /// Rotation using degrees
  /// </summary>
  /// <param name="angle">Angle in degrees</param>
  /// <param name="rx">Offset of Rotator X, 0 by default</param>
  /// <param name="ry">Offset of Rotator Y, 0 by default</param>
  public Transform Rotate(double angle, double rx = 0, double ry = 0)
  {
    // Shifts by only one turn. An angle such as 720 or -400 stays out of range and takes the
    // general trig path.
    if (angle >= 360)
      angle -= 360;
    else if (angle < 0)
      angle += 360;
    if (angle == 0)
      return this;

    // Rotating about (rx, ry) means moving the origin there, rotating, then moving it back. This
    // bracket order is required.
    Translate(rx, ry);

    double cos;
    double sin;
    // Exact values for right angles avoid rounding residue from Math.Cos and Math.Sin. That keeps
    // the matrix exactly axis-aligned, so exact equality and IsIdentity still hold.
    if (angle == 90)
    {
      cos = 0;
      sin = 1;
    }
    else if (angle == 180)
    {
      cos = -1;
      sin = 0;
    }
    else if (angle == 270)
    {
      cos = 0;
      sin = -1;
    }
    else
    {
      var inRadians = angle * 3.1415926535897932 / 180;
      cos = Math.Cos(inRadians);
      sin = Math.Sin(inRadians);
    }

    var zm11 = M11 * cos + M21 * sin;
    var zm12 = M12 * cos + M22 * sin;
    var zm21 = M11 * -sin + M21 * cos;
    var zm22 = M12 * -sin + M22 * cos;
    M11 = zm11;
    M12 = zm12;
    M21 = zm21;
    M22 = zm22;
    Translate(-rx, -ry);
    return this;
  }

  /// <summary>
  /// Basic translating of the Transformation, like moving items around with offset
  /// </summary>
  public Transform Translate(double x, double y)
  {
    // The offset is in local coordinates and goes through the current linear part. After Scale(2),
    // Translate(5, 0) adds 10 to Dx.
    Dx += M11 * x + M21 * y;
    Dy += M12 * x + M22 * y;
    return this;
  }

  /// <summary>
  /// Scale with specified factor both in X and Y axises.
  /// </summary>
  public Transform Scale(double scale)
  {
    // Dx and Dy are left alone, so scaling acts in local coordinates, inside the existing
    // translation.
    M11 = M11 * scale;
    M12 = M12 * scale;
    M21 = M21 * scale;
    M22 = M22 * scale;
    return this;
  }

  /// <summary>
  /// Scale with specified factors in X and Y axises.
  /// </summary>
  public Transform Scale(double sx, double sy)
  {
    M11 = M11 * sx;
    M12 = M12 * sx;
    M21 = M21 * sy;
    M22 = M22 * sy;
    return this;
  }

  /// <summary>
  /// Returns the rotation angle, normalized to 0 through 360 degrees, based upon the 11 and 12 entries.
  /// </summary>
  /// <remarks>
  /// It may not actually be the angle in which the items are rotated by, if there are any skews included.
  /// </remarks>
  public double GetAngle()
  {
    // Math.Atan2 returns -180 to 180 degrees. Negative results are shifted to give 0 up to, but
    // not including, 360.
    if (M11 == 1 && M12 == 0)
      return 0;
    var inDegree = Math.Atan2(M12, M11) * 180 / 3.1415926535897932;
    if (inDegree < 0)
      inDegree += 360;
    return inDegree;
  }

  /// <summary>
  /// Transforms a point by this object and returns the new point.
  /// </summary>
  public Point TransformPoint(Point p)
  {
    var x = p.X;
    var y = p.Y;
    return new Point(x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy);
  }

  /// <summary>
  /// Transforms a point by the inverse of this object and returns the new point.
  /// </summary>
  public Point InvertedTransformPoint(Point p)
  {
    // Same math as Invert, but this matrix is left unchanged.
    var d = 1 / (M11 * M22 - M12 * M21);
    var m0 = M22 * d;
    var m1 = -M12 * d;
    var m2 = -M21 * d;
    var m3 = M11 * d;
    var m4 = d * (M21 * Dy - M22 * Dx);
    var m5 = d * (M12 * Dx - M11 * Dy);
    var x = p.X;
    var y = p.Y;
    return new Point(x * m0 + y * m2 + m4, x * m1 + y * m3 + m5);
  }

  /// <summary>
  /// Returns the axis-aligned bounds of all four mapped corners. A rotated rectangle grows: a 90
  /// degree rotation maps (0, 0, 10, 5) to (-5, 0, 5, 10).
  /// </summary>
  public Rect TransformRect(Rect rect)
  {
    var left = rect.X;
    var top = rect.Y;
    var right = left + rect.Width;
    var bottom = top + rect.Height;

    // Successive multiplication
    var m0 = M11;
    var m1 = M12;
    var m2 = M21;
    var m3 = M22;
    var m4 = Dx;
    var m5 = Dy;
    var a00 = left * m0 + top * m2 + m4;
    var a01 = left * m1 + top * m3 + m5;
    var a10 = right * m0 + top * m2 + m4;
    var a11 = right * m1 + top * m3 + m5;
    var a20 = left * m0 + bottom * m2 + m4;
    var a21 = left * m1 + bottom * m3 + m5;
    var a30 = right * m0 + bottom * m2 + m4;
    var a31 = right * m1 + bottom * m3 + m5;
    var x1 = a00;
    var x2 = a00;
    var y1 = a01;
    var y2 = a01;
    x1 = Math.Min(x1, a10);
    x2 = Math.Max(x2, a10);
    y1 = Math.Min(y1, a11);
    y2 = Math.Max(y2, a11);
    x1 = Math.Min(x1, a20);
    x2 = Math.Max(x2, a20);
    y1 = Math.Min(y1, a21);
    y2 = Math.Max(y2, a21);
    x1 = Math.Min(x1, a30);
    x2 = Math.Max(x2, a30);
    y1 = Math.Min(y1, a31);
    y2 = Math.Max(y2, a31);
    return new Rect(x1, y1, x2 - x1, y2 - y1);
  }

  /// <summary>
  /// Built from the same six entries as ==, so equal transforms hash alike. The entries are
  /// mutable, so changing one while the instance is a dictionary key or in a set loses it.
  /// </summary>
  public override int GetHashCode()
  {
    var hashCode = -358893015;
    hashCode = hashCode * -1521134295 + M11.GetHashCode();
    hashCode = hashCode * -1521134295 + M12.GetHashCode();
    hashCode = hashCode * -1521134295 + M21.GetHashCode();
    hashCode = hashCode * -1521134295 + M22.GetHashCode();
    hashCode = hashCode * -1521134295 + Dx.GetHashCode();
    hashCode = hashCode * -1521134295 + Dy.GetHashCode();
    return hashCode;
  }
}
