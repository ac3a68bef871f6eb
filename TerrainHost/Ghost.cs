/*
 * Immutable record pairing a Role with action, frame, position, facing and Until values.
 */
using ZALBENEX;

namespace TerrainHost;

/// <summary>
/// Record equality compares all seven fields, including Until.
/// </summary>
internal sealed record Ghost(Role Role, int Action, int Frame, int X, int Y, int Facing, double Until);
