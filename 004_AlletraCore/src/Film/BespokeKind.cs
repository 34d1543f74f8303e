namespace Alletra.Core.Film;

/// <summary>Whether a designed screen shows the product or a concept visual.</summary>
public enum BespokeKind { Product, Concept }
