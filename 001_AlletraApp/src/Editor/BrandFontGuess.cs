/*
 * Maps a font family name to a FontChoice role by looking for telling substrings in its lowercased
 * name. It tests the groups in a fixed order and returns the first that hits; a name matching none
 * falls to Sans.
 */
using System;
using System.Linq;
using Alletra.Core;

namespace Alletra.App.Editor;

internal static class BrandFontGuess
{
    /// Guess a ROLE from a family name. Only the unambiguous words count; everything else is
    /// Sans, which already is the default.
    public static FontChoice Choice(string family)
    {
        var f = family.ToLowerInvariant();
        bool Any(params string[] words) => words.Any(f.Contains);
        if (Any("mono", "code", "courier", "consolas", "menlo")) return FontChoice.Mono;
        if (Any("condensed", "narrow", "oswald", "bebas")) return FontChoice.Condensed;
        // Order settles overlaps: "Playfair Display" hits "playfair" here as Didone before the
        // later "display" test is reached.
        if (Any("didot", "bodoni", "playfair", "didone")) return FontChoice.Didone;
        if (Any("slab", "rockwell", "roboto slab")) return FontChoice.Slab;
        if (Any("serif", "georgia", "times", "garamond", "merriweather", "lora", "cormorant",
                "instrument serif", "tiempos", "freight")) return FontChoice.Serif;
        if (Any("rounded", "nunito", "quicksand", "varela", "comfortaa")) return FontChoice.Rounded;
        if (Any("futura", "avenir", "gotham", "montserrat", "poppins")) return FontChoice.Futura;
        if (Any("grotesk", "grotesque", "helvetica", "neue", "archivo", "space")) return FontChoice.Grotesk;
        // Any family containing "black", such as a weight name, lands here unless an earlier group
        // matched.
        if (Any("display", "anton", "impact", "black")) return FontChoice.Display;
        return FontChoice.Sans;
    }
}
