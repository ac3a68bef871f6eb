/*
 * Maps eight direction indices to unit steps and back, snapping any offset to one of them.
 */
namespace ZALBENEX;

public static class Dir
{
    public static readonly int[] X = { 0, -1, -1, -1, 0, 1, 1, 1 };
    public static readonly int[] Y = { 1, 1, 0, -1, -1, -1, 0, 1 };
    public static int Of(int dx, int dy)
    {
        for (var i = 0; i < 8; i++)
            if (X[i] == dx && Y[i] == dy) return i;
        return -1;
    }
    /// <summary>
    /// An axis counts unless the other exceeds 2.414 times it: (5,1) gives index 6, and (0,0) gives
    /// -1.
    /// </summary>
    public static int Toward(int dx, int dy) =>
        Of((Math.Abs(dx) * 2.414) >= Math.Abs(dy) ? Math.Sign(dx) : 0,
           (Math.Abs(dy) * 2.414) >= Math.Abs(dx) ? Math.Sign(dy) : 0);

    // angle in degrees
    public static float Facing(int d) =>
        MathF.Atan2(X[d & 7] - Y[d & 7], -(X[d & 7] + Y[d & 7])) * 180f / MathF.PI;
}
