using AdProvisioningTool.Core.Mvvm;

namespace ADProvisioningTool.ViewModels
{
    /// <summary>
    /// Represents a selectable group with a Name and an IsSelected flag for UI binding.
    /// </summary>
    public  sealed class GroupItem : ObservableObject
    {
        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        public string Name{ get; }
        /// <summary>
        /// Raises change notification on toggle so checkbox bindings and listeners stay in sync
        /// with the selection.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// Gets or sets a value indicating whether this group is selected.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupItem"/> class.
        /// </summary>
        /// <param name="name">The name of the group.</param>
        public GroupItem(string name)
        {
            Name = name;
        }
    }
}
