/*
 * Checks the built-in ruleset catalogue: its fixed order, a few defaults, and the error for an
 * unknown id. It also round-trips a user ruleset through the JSON store, where the catalogue only
 * shows the saved profile after Refresh.
 */
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Rulesets;

namespace ZhouyiPro.Tests.Rulesets;

public class RulesetCatalogTests
{
    [Fact]
    public void BuiltInProfiles()
    {
        var catalog = new DefaultRulesetCatalog();

        // The five profiles must come back in exactly this order.
        Assert.Equal(
            new[] { ZhouyiRulesetIds.StandardCoin, ZhouyiRulesetIds.Honzei, ZhouyiRulesetIds.Ryakuzei, ZhouyiRulesetIds.Simple, ZhouyiRulesetIds.UserDefined },
            catalog.GetAll().Select(p => p.RulesetId));
        var standard = catalog.GetRequired(ZhouyiRulesetIds.StandardCoin);
        Assert.Equal((CastMethod.Coin, ChangingLineRuleSet.ZhuXi), (standard.DefaultCastMethod, standard.ChangingLineRuleSet));
        Assert.Equal(CastMethod.Ryakuzei, catalog.GetRequired(ZhouyiRulesetIds.Ryakuzei).DefaultCastMethod);
        Assert.Equal(DerivedHexagramDisplayMode.PrimaryAndTransformedOnly, catalog.GetRequired(ZhouyiRulesetIds.Simple).DisplayMode);
        // The test expects this literal not to be a registered id, and the exception message must
        // name the StandardCoin id.
        var error = Assert.Throws<InvalidOperationException>(() => catalog.GetRequired("standard_coin"));
        Assert.Contains(ZhouyiRulesetIds.StandardCoin, error.Message);
    }

    [Fact]
    public void UserRulesetIsSavedAndReadBack()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            // The "sub" folder does not exist yet, so the test passes only if Save creates it;
            // before any save, Load returns null.
            var store = new JsonUserRulesetStore(Path.Combine(folder.FullName, "sub", "user-ruleset.json"));
            Assert.Null(store.Load());
            var catalog = new DefaultRulesetCatalog(store);
            // The edit starts from a copy of the Honzei profile made with a with-expression,
            // changing three settings.
            var edited = catalog.GetRequired(ZhouyiRulesetIds.Honzei) with
            {
                DefaultCastMethod = CastMethod.Dice,
                ChangingLineRuleSet = ChangingLineRuleSet.TransformedPrimary,
                UseQianKunSpecialLines = false,
            };

            store.Save(edited);
            // Without Refresh the catalogue would not read the newly saved profile.
            catalog.Refresh();

            // The saved profile is served under the UserDefined id with its own display name, even
            // though it was copied from Honzei.
            var user = catalog.GetRequired(ZhouyiRulesetIds.UserDefined);
            Assert.Equal(("ユーザー定義", CastMethod.Dice, ChangingLineRuleSet.TransformedPrimary, false),
                (user.DisplayName, user.DefaultCastMethod, user.ChangingLineRuleSet, user.UseQianKunSpecialLines));
            // The count stays at five, so the saved profile fills the UserDefined slot instead of
            // adding a sixth.
            Assert.Equal(5, catalog.GetAll().Count);
            // The enum is written to JSON by its name, not its number.
            Assert.Contains("\"TransformedPrimary\"", File.ReadAllText(Path.Combine(folder.FullName, "sub", "user-ruleset.json")));

            // Malformed JSON makes Load return null rather than throw.
            File.WriteAllText(Path.Combine(folder.FullName, "sub", "user-ruleset.json"), "{ broken");
            Assert.Null(store.Load());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
