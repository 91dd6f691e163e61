namespace WinClient.Models.FeatureShortcuts
{
    /// <summary>
    /// Colour of a shortcut tile's status mark.
    /// </summary>
    public enum FeatureStatusColor
    {
        None,
        Active,
        Inactive,
        Warning
    }

    /// <summary>
    /// Status text of a shortcut tile (the texts Enabled, Disabled, Active, Inactive, NotConfigured).
    /// </summary>
    public enum FeatureTextType
    {
        Unknown,
        Enabled,
        Disabled,
        Active,
        Inactive,
        NotConfigured
    }
}
