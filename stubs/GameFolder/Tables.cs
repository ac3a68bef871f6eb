namespace StubGameFolder;

/// <summary>The effect names the tables and maps use; each is an effect of the model index (Models.EffectNames).</summary>
static class Fx
{
    public const string MapFountain = "fountain", MapFire = "fire";
}
