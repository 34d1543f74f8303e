namespace Alletra.App.UI;

/// <summary>The pages of the Settings window, in sidebar order; General is where it opens.</summary>
internal enum SettingsSection { General, Account, PlanUsage, People, Integrations, Links, Library, Storage }
