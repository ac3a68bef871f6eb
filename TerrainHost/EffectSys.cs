using System.Numerics;
using ZALBENEX;

namespace TerrainHost;

/// <summary>One running effect.</summary>
sealed class EffectRun
{
    public required EffectDef Def;
    public double Start;
    public (int X, int Y)? Ground;
    public Vector2? At;
    public bool Over, Keep;
    public int Status = -1;
    public string Name = "";
    /// <summary>
    /// Each key holds the pairs of a shape's two ends, one pair a step, in map pixels.
    /// </summary>
    public readonly Dictionary<(int, int), List<(Vector2 Near, Vector2 Far)>> Trails = [];
}

/// <summary>One shot in the air, from caster to target.</summary>
sealed class Flight
{
    public required EffectRun Run;
    public uint Caster, Target;        // actor ids
    public bool Straight;
    public Vector2 Pos, From, To;
    public double Start, End;
    public double LastStep;
    public float Turn;
    public int DropY;
    /// <summary>
    /// Speed and Accel start at 100 and 300 unless set.
    /// </summary>
    public float Speed = 100, Accel = 300;
    public double HitAt;
    /// <summary>The hits the flight lands: actor and label.</summary>
    public List<(uint Actor, string Label)> Hits = [];
}
