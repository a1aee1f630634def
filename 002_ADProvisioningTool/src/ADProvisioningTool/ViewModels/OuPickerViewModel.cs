/*
 * Builds a lazily loaded OU tree for picking a distinguished name. Each real node starts with one
 * "Loading..." placeholder child so the tree can show an expander, and EnsureChildrenLoadedAsync
 * swaps that placeholder for children fetched from IDirectoryOuService on first expansion.
 * Choosing a node mirrors its distinguished name into SelectedDistinguishedName.
 */
using System.Collections.ObjectModel;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models.Directory;
using AdProvisioningTool.Core.Mvvm;

namespace ADProvisioningTool.ViewModels;

public sealed class OuPickerViewModel : ObservableObject
{
    public sealed class OuNodeViewModel : ObservableObject
    {
        public ObservableCollection<OuNodeViewModel> Children { get; } = new();

        public OuNodeViewModel(DirectoryOuNode node, bool isPlaceholder = false)
        {
            Name = node.Name;
            DistinguishedName = node.DistinguishedName;
            HasChildren = node.HasChildren;
            IsPlaceholder = isPlaceholder;

            // A placeholder is added even when HasChildren is false; only the load on expansion
            // clears it.
            if (!IsPlaceholder)
                Children.Add(CreatePlaceholder());
        }

        public string Name { get; }
        public string DistinguishedName { get; }
        public bool HasChildren { get; }
        public bool IsPlaceholder { get; }
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// True only while the single child is the placeholder, i.e. before a load has replaced it.
        /// </summary>
        public bool HasPlaceholderChild =>
            Children.Count == 1 && Children[0].IsPlaceholder;

        private static OuNodeViewModel CreatePlaceholder()
        {
            return new OuNodeViewModel(new DirectoryOuNode
            {
                Name = "Loading...",
                DistinguishedName = string.Empty,
                HasChildren = false
            }, isPlaceholder: true);
        }

        /// <summary>
        /// Replaces whatever children exist and marks the node loaded, so later
        /// EnsureChildrenLoadedAsync calls skip the fetch.
        /// </summary>
        public void SetChildren(IReadOnlyList<DirectoryOuNode> children)
        {
            Children.Clear();

            foreach (var child in children)
                Children.Add(new OuNodeViewModel(child));

            IsLoaded = true;
        }
    }

    private readonly IDirectoryOuService _ouService;
    private readonly IDirectoryContext _directoryContext;

    public OuPickerViewModel(
        IDirectoryOuService ouService,
        IDirectoryContext directoryContext)
    {
        _ouService = ouService;
        _directoryContext = directoryContext;
    }

    public ObservableCollection<OuNodeViewModel> RootNodes { get; } = new();

    private OuNodeViewModel? _selectedNode;
    public OuNodeViewModel? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // SetProperty returns true only on a real change; clearing the selection sets an empty
            // name rather than null.
            if (SetProperty(ref _selectedNode, value))
                SelectedDistinguishedName = value?.DistinguishedName ?? string.Empty;
        }
    }

    private string _selectedDistinguishedName = string.Empty;

    public string SelectedDistinguishedName
    {
        get => _selectedDistinguishedName;
        private set => SetProperty(ref _selectedDistinguishedName, value);

    }
    public string BaseDn => _directoryContext.ConnectionOptions.BaseDn ?? string.Empty;
    public async Task LoadRootsAsync(CancellationToken ct = default)
    {
        // Roots are cleared before the await, so the tree is empty while the fetch runs.
        RootNodes.Clear();

        var roots = await _ouService.GetRootNodesAsync(ct);

        foreach (var root in roots)
            RootNodes.Add(new OuNodeViewModel(root));
    }

    public async Task EnsureChildrenLoadedAsync(OuNodeViewModel parentNode, CancellationToken ct = default)
    {
        // Placeholders have an empty distinguished name and nothing to load.
        if (parentNode is null || parentNode.IsPlaceholder)
            return;

        if (parentNode.IsLoaded)
            return;

        // The "Loading..." row disappears before the fetch; if GetChildrenAsync throws, the node
        // stays unloaded with no children and a later call fetches again.
        if (parentNode.HasPlaceholderChild)
            parentNode.Children.Clear();

        var children = await _ouService.GetChildrenAsync(parentNode.DistinguishedName, ct);

        parentNode.SetChildren(children);
    }

}
