namespace ZALBENEX;

/// <summary>One sub-object of a <c>*.eff</c> file: the sheet it draws and the blend state.</summary>
public sealed record EffectPart(uint Obj, uint Texture, int SrcBlend, int DstBlend);

/// <summary>A <c>*.eff</c>'s sub-objects together with the file's own offsets, delay and looping.</summary>
public sealed record EffectDef(string Name, int Delay, int LoopTime, int FrameInterval,
    int LoopInterval, float OffsetX, float OffsetY, float OffsetZ, EffectPart[] Parts);
