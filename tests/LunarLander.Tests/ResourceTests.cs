using LunarLander.Core3D;
using LunarLander.Game;
using LunarLander.Moon3D;

namespace LunarLander.Tests;

/// <summary>The res:// files the game ships: the tutorial page and the feature catalogue.</summary>
public class ResourceTests
{
    [Fact]
    public void TutorialButtonFindsItsPage()
    {
        string status = Launcher.OpenTutorial();
        Assert.DoesNotContain("missing", status);
    }

    [Fact]
    public void ShippedCatalogueFindsAnApolloSiteByName()
    {
        FeatureCatalog catalog = MoonScene.LoadFeatures();
        Assert.NotNull(catalog);
        Assert.Equal(FeatureKind.Apollo, catalog.Find("Apollo 11")?.Kind);
    }
}
