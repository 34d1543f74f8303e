namespace Alletra.App.UI.Editor;

/// <summary>What the top bar's Export button shows about the current export.</summary>
internal enum ExportBadge { Idle, Running, Done, Failed }
