/*
 * Groups the filter items of one Control Tower category behind a single tick. The constructor
 * takes the name, description and icon from the first item and subscribes to every item's
 * PropertyChanged, so a tick change on any item makes the group raise IsChecked again. Setting
 * IsChecked flips only the items that differ, then sends one request through the update delegate
 * with their group ids. If the backend refuses, the callback undoes those items.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// A Control Tower category with its filter groups; ticking it switches all of them at once.
    /// </summary>
    public class ThreatCategoryGroup : ObservableObject
    {
        private readonly Action<bool, Action<bool, bool>, string[]> _update;

        public ThreatCategoryGroup(Action<bool, Action<bool, bool>, string[]> update, NetworkIconStorage networkIconStorage,
            ThreatCategoryGroupItem[] items)
        {
            _update = update;
            Items = items;
            var first = items.FirstOrDefault()?.Value;
            Name = first?.CategoryNameTranslated;
            Description = first?.CategoryDescription;
            IconLink = new IconLink(networkIconStorage, first?.IconName);

            foreach (var item in items)
            {
                item.PropertyChanged += ItemPropertyChanged;
            }
        }

        public ThreatCategoryGroupItem[] Items { get; }

        public string Name { get; }

        public string Description { get; }

        public IconLink IconLink { get; }

        public bool IsChecked
        {
            // A group with no items reads as unticked, because All alone would be true on an empty
            // array.
            get => Items.Length > 0 && Items.All(i => i.IsChecked);
            set
            {
                // Only the items that differ are changed and sent. Ticking a group that already
                // has 2 of 3 items ticked sends just the third id.
                var changed = Items.Where(i => i.IsChecked != value).ToArray();
                if (changed.Length == 0)
                {
                    return;
                }

                foreach (var item in changed)
                {
                    // SetChecked changes the item without it making its own backend call, so the
                    // whole group goes out as one request.
                    item.SetChecked(value);
                }

                _update(value, (backendResult, adds) =>
                {
                    if (!backendResult)
                    {
                        foreach (var item in changed)
                        {
                            // Turns each changed item back to the opposite of the requested state.
                            item.SetChecked(!adds);
                        }
                    }
                }, changed.Select(i => i.GroupId).ToArray());
            }
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ThreatCategoryGroupItem.IsChecked))
            {
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
