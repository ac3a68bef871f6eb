/*
 * Lists the naming styles used for players, NPCs and monsters.
 */
namespace TerrainHost;

internal enum NameStyle
{
    Player = 0,
    Npc = 1,
    Monster = 2,
    PlayerRed = 3,
    PlayerBlack = 4,
    PlayerBlue = 5,
}
