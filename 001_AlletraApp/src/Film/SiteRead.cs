using Alletra.Core;

namespace Alletra.App.Film;

/// <summary>Bulunan site + (varsa) indirilmiş logo (bayt + uzantı şeması).</summary>
internal sealed record SiteRead(SiteBrand Brand, byte[] Logo, string LogoExtension);
