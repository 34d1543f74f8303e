namespace Alletra.Core;

/// <summary>A release note's heading in the appcast; notes before any heading are Plain.</summary>
public enum ReleaseNoteKind { Plain, New, Improved, Changed, Fixed, Security, Added }

/// <summary>Where the updater is: nothing to offer, a newer version found, or one downloaded.</summary>
public enum UpdateStage { None, Available, Ready }
