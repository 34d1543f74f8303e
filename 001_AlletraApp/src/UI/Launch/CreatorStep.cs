namespace Alletra.App.UI.Launch;

/// <summary>The Launch Film creator's steps, in order (Back goes to the one before).</summary>
internal enum CreatorStep { Brand, Story, Product, Style }
