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
    /// Each key holds pairs of previous and current positions.
    /// </summary>
    public readonly Dictionary<(int, int), List<(Vector2 Prev, Vector2 P)>> Trails = [];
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
