namespace WinClient.Common.Enums;

/// <summary>
/// Server chosen on auto-connect. The settings and the server list name the same four choices
/// differently, so each choice has several names with one value.
/// </summary>
public enum AutoConnectType
{
    RecommendedCountry = 0,
    Recommended = RecommendedCountry,
    BestLocation = RecommendedCountry,
    Last = 1,
    PreviouslySelectedServer = Last,
    Random = 2,
    RandomServer = Random,
    Favorites = 3,
    FavoriteServer = Favorites
}
