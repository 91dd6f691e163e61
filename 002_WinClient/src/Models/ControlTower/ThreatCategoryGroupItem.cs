/*
 * Holds the tick of one filter group of a Control Tower category. Setting IsChecked first changes
 * the local value, and only if it changed does it call the update delegate with this group's id.
 * The callback undoes the change when the backend result is false. SetChecked lets the owning
 * category group and that callback move the tick without sending another request.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using WinClient.Common.Entities.ControlTower;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// One filter group of a Control Tower category. Ticking it asks the backend; a refused
    /// change is undone.
    /// </summary>
    public class ThreatCategoryGroupItem : ObservableObject
    {
        private readonly Action<bool, Action<bool, bool>, string[]> _update;
        private bool _isChecked;

        public ThreatCategoryGroupItem(Action<bool, Action<bool, bool>, string[]> update, NetworkIconStorage networkIconStorage,
            string groupId, ThreatCategory value, bool isChecked)
        {
            _update = update;
            GroupId = groupId;
            Value = value;
            _isChecked = isChecked;
            IconLink = new IconLink(networkIconStorage, value.IconName);
        }

        public string GroupId { get; }

        public ThreatCategory Value { get; }

        public string Name => Value.ThreatNameTranslated;

        public string Description => Value.Description;

        public IconLink IconLink { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // A repeated set of the same value returns false and sends nothing.
                if (SetChecked(value))
                {
                    _update(value, (backendResult, adds) =>
                    {
                        if (!backendResult)
                        {
                            // Going back through SetChecked keeps the undo from asking the backend
                            // again.
                            SetChecked(!adds);
                        }
                    }, new[] { GroupId });
                }
            }
        }

        /// <summary>
        /// Sets the tick without asking the backend.
        /// </summary>
        internal bool SetChecked(bool value)
        {
            // Raises PropertyChanged under the IsChecked name, which is what ThreatCategoryGroup
            // listens for.
            return SetProperty(ref _isChecked, value, nameof(IsChecked));
        }
    }
}
