// TEMPORARY: the stand-in game folder writer (issue 7) is written here.
namespace StubGameFolder;
public static class Maker { public static void Write(string dir) => throw new NotImplementedException(); static int Main(string[] a) { Write(a[0]); return 0; } }
