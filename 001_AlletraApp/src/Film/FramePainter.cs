namespace Alletra.App.Film;

/// <summary>Paints frame <c>index</c> into its cleared 32-bit RGB pixels.</summary>
public delegate void FramePainter(int index, Span<byte> pixels);
