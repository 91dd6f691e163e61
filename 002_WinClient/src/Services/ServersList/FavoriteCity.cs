using System;

namespace WinClient.Services.ServersList
{
    /// <summary>
    /// A favourite city of one plan's list, kept as JSON in the config; equal by value.
    /// </summary>
    public class FavoriteCity : IEquatable<FavoriteCity>
    {
        public string City { get; set; }

        public bool IsPremium { get; set; }

        public bool Equals(FavoriteCity other)
        {
            return other != null && City == other.City && IsPremium == other.IsPremium;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FavoriteCity);
        }

        public override int GetHashCode()
        {
            return ((City?.GetHashCode() ?? 0) * 397) ^ IsPremium.GetHashCode();
        }
    }
}
