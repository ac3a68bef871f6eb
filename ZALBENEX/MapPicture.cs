/*
 * Orders a picture whose BaseW by BaseH footprint ends at X, Y against a tile; Covers breaks ties
 * by X + Y.
 */
namespace ZALBENEX;

public sealed record MapPicture(string Ani, string Section, int X, int Y, int BaseW, int BaseH, int OffX, int OffY, int FrameMs)
{
    public bool Behind(int x, int y) => X < x || Y < y;
    public bool InFront(int x, int y) => X - BaseW + 1 > x || Y - BaseH + 1 > y;
    public bool Covers(int x, int y) => InFront(x, y) != Behind(x, y) ? InFront(x, y) : X + Y > x + y;
}
