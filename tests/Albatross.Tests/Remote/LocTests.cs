using System.Text.Json;
using Albatross.Core;

namespace Albatross.Tests.Remote;

/// <summary>Loc.Language is global and other tests expect French: these run alone.</summary>
[CollectionDefinition(nameof(LocTests), DisableParallelization = true)]
public class LocCollection { }

/// <summary>The shipped translations, read through Loc as the program reads them.</summary>
[Collection(nameof(LocTests))]
public class LocTests
{
    [Fact]
    public void Messages_follow_the_chosen_language()
    {
        // Language is global, so it is put back in finally for the tests that follow.
        var before = Loc.Language;
        try
        {
            Loc.Language = "en";
            // The French text is the key; each table holds its translation.
            Assert.Equal("Connect", Loc.L("Se connecter"));
            Assert.Equal("Too many attempts. Try again in an hour.", ControlService.Explain(new RelayRefusedException(429, new Exception())));
            // A message sent by the peer is translated while its trailing detail stays as
            // received.
            Assert.Equal("The device being helped could not share its screen: no {GPU}",
                Loc.PeerText("L'appareil aidé n'a pas pu partager son écran : no {GPU}"));
            Assert.Equal("Call declined.", Loc.PeerText("Appel refusé."));

            Loc.Language = "es";
            Assert.Equal("No se puede contactar con el relé de Albatross. Comprueba la conexión a Internet.",
                ControlService.Explain(new RelayRefusedException(503, new Exception())));

            Loc.Language = "fr";
            // French is the key language, so the key comes back unchanged.
            Assert.Equal("Se connecter", Loc.L("Se connecter"));
        }
        finally { Loc.Language = before; }
    }

    [Fact]
    public void Both_tables_hold_the_same_keys_and_placeholders()
    {
        Dictionary<string, string> Table(string language)
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"Albatross.Core.Strings.{language}.json");
            Assert.NotNull(stream);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }
        var en = Table("en");
        var es = Table("es");
        // Both tables must translate exactly the same keys.
        Assert.Equal(en.Keys.Order(), es.Keys.Order());
        // A translation that drops or adds a {n} would throw or lose text in string.Format.
        static string Holes(string s) => string.Join(",", System.Text.RegularExpressions.Regex.Matches(s, @"\{(\d)").Select(m => m.Groups[1].Value).Distinct().Order());
        // Keys are checked too, since a French key is also the format string used in French.
        foreach (var (key, text) in en.Concat(es))
            Assert.True(Holes(key) == Holes(text), key + " → " + text);
    }
}
