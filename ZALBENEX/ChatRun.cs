namespace ZALBENEX;

/// <summary>One stretch of a chat line: its text, its colour and an Icon index for a face drawn beside the text, -1 for coloured text.</summary>
public readonly record struct ChatRun(string Text, uint Rgb, int Icon = -1);
