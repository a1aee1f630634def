/*
 * Editable row model for one home-folder ACL rule, converting to and from HomeFolderAclRule.
 * Principal type, applies-to and status can be changed and raise change notifications, while
 * rights are fixed to Full Control. Status maps to the model's Enabled flag.
 */
using AdProvisioningTool.Core.Mvvm;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.ViewModels
{
    /// <summary>
    /// Represents one ACL rule row in the Home Folder window.
    /// </summary>
    public sealed class HomeFolderAclRuleItemViewModel : ObservableObject
    {
        private HomeFolderAclPrincipalType _principalType;
        private HomeFolderAclAppliesToPreset _appliesTo;
        private HomeFolderAclRuleStatus _status;

        public HomeFolderAclPrincipalType PrincipalType
        {
            get => _principalType;
            set => SetProperty(ref _principalType, value);
        }

        /// <summary>
        /// Fixed value, so ToModel writes FullControl whatever rights the source rule held.
        /// </summary>
        public HomeFolderAclRightsPreset Rights => HomeFolderAclRightsPreset.FullControl;

        public string RightsDisplay => "Full Control";

        public HomeFolderAclAppliesToPreset AppliesTo
        {
            get => _appliesTo;
            set => SetProperty(ref _appliesTo, value);
        }

        public HomeFolderAclRuleStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }


        /// <summary>
        /// Any Status other than Enabled is saved as Enabled = false.
        /// </summary>
        public HomeFolderAclRule ToModel() => new()
        {
            PrincipalType = PrincipalType,
            Rights = Rights,
            AppliesTo = AppliesTo,
            Enabled = Status == HomeFolderAclRuleStatus.Enabled
        };

        /// <summary>
        /// The rule's Rights are not read, so a round trip through this row resets them to
        /// FullControl.
        /// </summary>
        public static HomeFolderAclRuleItemViewModel FromModel(HomeFolderAclRule rule) => new()
        {
            PrincipalType = rule.PrincipalType,
            AppliesTo = rule.AppliesTo,
            Status = rule.Enabled ? HomeFolderAclRuleStatus.Enabled : HomeFolderAclRuleStatus.Disabled
        };
    }
}
