namespace Copier.App.Services;

/// <summary>Where the island opens.</summary>
public enum IslandPositionMode
{
    /// <summary>A narrow vertical list next to the mouse cursor.</summary>
    FollowCursor,

    /// <summary>A wide bar of cards at the top centre of the screen.</summary>
    TopCenter,
}

/// <summary>How the island animates in and out.</summary>
public enum IslandMotionStyle
{
    TopMorph,
    Follow,
}
