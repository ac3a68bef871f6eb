// TEMPORARY compile shim: replaced by the real C3File/C3Key/ModelIndex/Dds.Block (issue 3, 4). Delete when written.
namespace ZALBENEX;
public class C3File { public List<C3Phy> Phys = new(); public List<C3Motion> Motions = new(); public static C3File Parse(byte[] b) => throw new NotImplementedException(); }
public record C3Key(int Frame, float Alpha, int Draw, int Cell);
public class ModelIndex { public ModelIndex(byte[] b) => throw new NotImplementedException(); public Dictionary<string,int> Counts = new(); public string? Path(string t, long id) => null; public static long MotionKey(int a, int b, int c) => 0; public Dictionary<uint,(uint,uint)[]> SimpleObjects = new(); public (uint,uint)[]? Parts(string t, uint k) => null; public Dictionary<string, EffectDef> Effects = new();}
