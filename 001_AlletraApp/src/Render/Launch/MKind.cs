namespace Alletra.App.Render.Launch;

/// <summary>What an MNode draws: static art, live art, kinetic text, a nested group or an image.</summary>
internal enum MKind { Art, Live, Text, Group, Image }
