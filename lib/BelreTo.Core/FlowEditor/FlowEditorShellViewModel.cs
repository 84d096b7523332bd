/*
 * Tracks unsaved edits to a product's flows. Each FlowTab holds a flow's steps in an observable
 * collection and sets IsDirty on a rename, on an added or removed step, or on a property change of
 * any contained step. The shell subscribes to each tab and recomputes HasUnsavedChanges when a
 * tab's IsDirty changes or when tabs are added or removed. LoadFlows rebuilds the tabs and then
 * clears every flag.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Prism.Commands;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.FlowEditor
{
    /// <summary>编辑器中的一个流程页签：增删改步骤即标记为已修改。</summary>
    public class FlowTab : BindableBase
    {
        public FlowTab(string name, IEnumerable<FlowStep> steps)
        {
            _name = name;
            // A null step sequence, as AddFlow passes, gives an empty flow.
            Steps = new ObservableCollection<FlowStep>(steps ?? Enumerable.Empty<FlowStep>());
            // The initial steps arrive through the constructor rather than through Add, so a new
            // tab starts clean.
            foreach (var s in Steps) s.PropertyChanged += OnStepChanged;
            Steps.CollectionChanged += OnStepsChanged;
        }

        private string _name;
        public string Name
        {
            get => _name;
            set { if (SetProperty(ref _name, value)) IsDirty = true; }
        }

        public ObservableCollection<FlowStep> Steps { get; }

        private bool _isDirty;
        public bool IsDirty { get => _isDirty; set => SetProperty(ref _isDirty, value); }

        private void OnStepsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Unhooking removed steps keeps a step taken out of this tab from marking it dirty
            // later.
            if (e.OldItems != null) foreach (FlowStep s in e.OldItems) s.PropertyChanged -= OnStepChanged;
            if (e.NewItems != null) foreach (FlowStep s in e.NewItems) s.PropertyChanged += OnStepChanged;
            IsDirty = true;
        }

        private void OnStepChanged(object sender, PropertyChangedEventArgs e) => IsDirty = true;
    }

    /// <summary>产品页内的多流程编辑器。</summary>
    public class FlowEditorShellViewModel : BindableBase
    {
        public FlowEditorShellViewModel()
        {
            FlowTabs.CollectionChanged += OnTabsChanged;
            AddFlowCommand = new DelegateCommand(AddFlow);
            RemoveFlowCommand = new DelegateCommand(RemoveFlow);
        }

        public ObservableCollection<FlowTab> FlowTabs { get; } = new ObservableCollection<FlowTab>();

        private FlowTab _selectedTab;
        public FlowTab SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }

        private string _productName = "";
        public string ProductName { get => _productName; set => SetProperty(ref _productName, value); }

        /// <summary>增删过流程。</summary>
        private bool _tabsChanged;

        /// <summary>
        /// True when tabs have been added or removed since the last MarkAllClean, or while any tab
        /// is dirty.
        /// </summary>
        public bool HasUnsavedChanges => _tabsChanged || FlowTabs.Any(t => t.IsDirty);

        private bool _isMonitorAvailable;
        public bool IsMonitorAvailable { get => _isMonitorAvailable; private set => SetProperty(ref _isMonitorAvailable, value); }

        public DelegateCommand AddFlowCommand { get; }
        public DelegateCommand RemoveFlowCommand { get; }

        public void MarkAllClean()
        {
            _tabsChanged = false;
            foreach (var t in FlowTabs) t.IsDirty = false;
            // Needed because resetting _tabsChanged raises no notification of its own; changes to
            // tab flags also raise it through OnTabChanged.
            RaisePropertyChanged(nameof(HasUnsavedChanges));
        }

        public void ApplyMonitorAvailability()
        {
            var runner = FlowRunner.Instance;
            // Monitoring is offered only while the runner is running this same product, compared
            // case-sensitively; an empty product name never matches.
            IsMonitorAvailable = runner.IsRunning && !string.IsNullOrEmpty(ProductName)
                && string.Equals(runner.RunProductName, ProductName, StringComparison.Ordinal);
        }

        public void LoadFlows(string productName, IEnumerable<FlowModel> flows)
        {
            FlowTabs.Clear();
            foreach (var f in flows) FlowTabs.Add(new FlowTab(f.Name, f.Steps));
            SelectedTab = FlowTabs.FirstOrDefault();
            ProductName = productName;
            // Clear and the Add calls above set _tabsChanged through OnTabsChanged, so the freshly
            // loaded flows must be marked clean afterwards.
            MarkAllClean();
            ApplyMonitorAvailability();
        }

        private void AddFlow()
        {
            // Starts at the tab count plus one and skips names already in use: with tabs 流程1 and
            // 流程2 the new tab is 流程3, and with tabs 流程1 and 流程3 it is 流程4.
            int n = FlowTabs.Count + 1;
            while (FlowTabs.Any(t => t.Name == $"流程{n}")) n++;
            var tab = new FlowTab($"流程{n}", null);
            FlowTabs.Add(tab);
            SelectedTab = tab;
        }

        private void RemoveFlow()
        {
            FlowTabs.Remove(SelectedTab);
            // After removal the last remaining tab is selected, or null when no tabs remain.
            SelectedTab = FlowTabs.LastOrDefault();
        }

        private void OnTabsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null) foreach (FlowTab t in e.OldItems) t.PropertyChanged -= OnTabChanged;
            if (e.NewItems != null) foreach (FlowTab t in e.NewItems) t.PropertyChanged += OnTabChanged;
            _tabsChanged = true;
            RaisePropertyChanged(nameof(HasUnsavedChanges));
        }

        private void OnTabChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FlowTab.IsDirty)) RaisePropertyChanged(nameof(HasUnsavedChanges));
        }
    }
}
