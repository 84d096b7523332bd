/*
 * Covers product storage and editing. The variable editor keeps Index equal to list position, and
 * ProductManager creates, renames and deletes products and saves their metadata and flows.
 * FlowRunner loads a product's variables into the Main registry. Each test that touches storage
 * starts from an empty temporary base folder, and the Serial collection keeps the shared
 * ProductManager and FlowRunner singletons to one test at a time.
 */
using BelreTo.Communication;
using BelreTo.Communication.Models;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.Execution;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.FlowEngine.Execution;
using BelreTo.ViewModels;

namespace BelreTo.Tests;
[Collection("Serial")]
public class ProductTests
{
    /// <summary>
    /// Every variable starts with Index 7, so any renumbering by the editor shows in the results.
    /// </summary>
    private static GlobalVariableModel Var(string name, string type, string value) =>
        new GlobalVariableModel { Name = name, DataType = type, Value = value, Index = 7 };

    [Fact]
    public void VariableEditorKeepsIndexEqualToPosition()
    {
        var vm = new GlobalVarEditorViewModel(VarScope.Product, new[] { Var("a", "int", "1"), Var("b", "int", "2") });
        // Adding with a type name appends a variable named after the type and the new list length,
        // double3 here, with value 0 and the editor's scope.
        vm.AddCommand.Execute("double");
        var added = vm.Items[2];
        Assert.Equal(("double3", "0", VarScope.Product), (added.Name, added.Value, added.Scope));
        // Delete is unavailable while nothing is selected.
        Assert.False(vm.DeleteCommand.CanExecute());

        // Trace from [a, b, double3]: up gives [a, double3, b], down restores [a, b, double3], and
        // a further down at the end does nothing. Then, with a selected, up at the top does
        // nothing and down gives [b, a, double3], renumbered 0, 1, 2.
        vm.Selected = added;
        vm.MoveUpCommand.Execute();
        vm.MoveDownCommand.Execute();
        vm.MoveDownCommand.Execute();
        vm.Selected = vm.Items[0];
        vm.MoveUpCommand.Execute();
        vm.MoveDownCommand.Execute();
        Assert.Equal(new[] { ("b", 0), ("a", 1), ("double3", 2) }, vm.Items.Select(v => (v.Name, v.Index)));

        // Deleting the selected a clears the selection and renumbers the rest.
        vm.DeleteCommand.Execute();
        Assert.Null(vm.Selected);
        Assert.Equal(new[] { ("b", 0), ("double3", 1) }, vm.Items.Select(v => (v.Name, v.Index)));
    }

    [Fact]
    public void ProductsCreateRenameDeleteAndRefuseBadNames()
    {
        TestEnv.UseTempBase();
        var pm = ProductManager.Instance;
        int changed = 0;
        Action onChanged = () => changed++;
        pm.ProductListChanged += onChanged;
        try
        {
            Assert.Empty(pm.GetProductList());
            // The list is sorted regardless of creation order. Duplicates, blank names and names
            // containing ':' or '/' are refused.
            Assert.True(pm.CreateProduct("B") && pm.CreateProduct("A"));
            Assert.False(pm.CreateProduct("A"));
            Assert.False(pm.CreateProduct(" "));
            Assert.False(pm.CreateProduct("a:b"));
            Assert.False(pm.CreateProduct("a/b"));
            Assert.Equal(new[] { "A", "B" }, pm.GetProductList());

            // Rename refuses a target that already exists and a source that does not.
            Assert.False(pm.RenameProduct("A", "B"));
            Assert.False(pm.RenameProduct("X", "Y"));
            Assert.True(pm.RenameProduct("A", "C"));
            Assert.False(pm.DeleteProduct("A"));
            Assert.True(pm.DeleteProduct("B"));
            Assert.Equal(new[] { "C" }, pm.GetProductList());
            // Only the four successful calls raise ProductListChanged: two creates, one rename and
            // one delete.
            Assert.Equal(4, changed);
        }
        finally { pm.ProductListChanged -= onChanged; }
    }

    [Fact]
    public void MetaSavedAndReadBackWithDefaultFrameNames()
    {
        TestEnv.UseTempBase();
        var pm = ProductManager.Instance;
        pm.CreateProduct("P");
        var meta = pm.GetHomeFrameConfig("P");
        Assert.Equal("P", meta.ProductName);
        // A frame with no configured name reads as 画面 followed by its 1-based index.
        Assert.Equal(("画面1", "画面3"), (meta.GetFrameName(0), meta.GetFrameName(2)));

        // The second frame has no Name, so it still reads as 画面2 after the round trip; the first
        // keeps ShowDot true without setting it.
        meta.HomeFrames = new List<HomeFrameInfo> { new HomeFrameInfo { Name = "上料" }, new HomeFrameInfo { ShowDot = false } };
        meta.HomeFrameArrange = HomeFrameArrange.Vertical;
        int changed = 0;
        Action onChanged = () => changed++;
        pm.HomeFrameConfigChanged += onChanged;
        // Saving raises HomeFrameConfigChanged exactly once.
        try { pm.SaveProductMeta(meta); } finally { pm.HomeFrameConfigChanged -= onChanged; }

        var back = pm.GetHomeFrameConfig("P");
        Assert.Equal(1, changed);
        Assert.Equal(HomeFrameArrange.Vertical, back.HomeFrameArrange);
        Assert.Equal(("上料", "画面2"), (back.GetFrameName(0), back.GetFrameName(1)));
        Assert.True(back.GetFrameShowDot(0));
        Assert.False(back.GetFrameShowDot(1));
    }

    [Fact]
    public async Task FlowsSavedFromShellSwitchBackClean()
    {
        TestEnv.UseTempBase();
        var pm = ProductManager.Instance;
        pm.CreateProduct("P");
        var shell = new FlowEditorShellViewModel();
        await pm.SwitchProductAsync("P", shell);
        Assert.Equal(("P", "P", 0), (shell.ProductName, pm.CurrentProductName, shell.FlowTabs.Count));

        // Adding a flow marks the shell dirty. After MarkAllClean, both editing a step's Value and
        // removing a tab mark it dirty again.
        shell.AddFlowCommand.Execute();
        Assert.True(shell.HasUnsavedChanges);
        shell.SelectedTab.Steps.Add(new FlowStep { Kind = FlowStepKind.Delay, Value = 5 });
        shell.MarkAllClean();
        shell.SelectedTab.Steps[0].Value = 10;
        Assert.True(shell.HasUnsavedChanges);
        shell.AddFlowCommand.Execute();
        shell.MarkAllClean();
        shell.RemoveFlowCommand.Execute();
        Assert.True(shell.HasUnsavedChanges);

        Assert.True(pm.SaveAllFlows("P", shell.FlowTabs));
        // Saving to a product that does not exist fails.
        Assert.False(pm.SaveAllFlows("Q", shell.FlowTabs));
        var other = new FlowEditorShellViewModel();
        // A fresh shell switched to P loads the saved flow clean: one tab named 流程1 whose Delay
        // step kept the edited value 10.
        await pm.SwitchProductAsync("P", other);
        Assert.False(other.HasUnsavedChanges);
        var tab = Assert.Single(other.FlowTabs);
        Assert.Equal("流程1", tab.Name);
        Assert.Equal((FlowStepKind.Delay, 10.0), (tab.Steps[0].Kind, tab.Steps[0].Value));
    }

    [Fact]
    public void ProductVariablesReachMainOnLoadRunProduct()
    {
        TestEnv.UseTempBase();
        var pm = ProductManager.Instance;
        var gv = GlobalVariableManager.Instance;
        // Global-scope variables come from GlobalVars.json in the configuration folder;
        // product-scope ones come from the product's own file, which starts empty.
        gv.WriteSnapshotList(PathHelper.ConfigurationFile("GlobalVars.json"), new[] { Var("Line", "string", "L1") });
        gv.LoadGlobalScoped();
        pm.CreateProduct("P");
        Assert.Empty(gv.ReadSnapshotList(pm.GetGlobalVarsPath("P")));
        gv.WriteSnapshotList(pm.GetGlobalVarsPath("P"), new[] { Var("Count", "int", "3"), Var("Gain", "double", "1.5") });
        Assert.Equal(new[] { ("Count", "3"), ("Gain", "1.5") }, gv.ReadSnapshotList(pm.GetGlobalVarsPath("P")).Select(v => (v.Name, v.Value)));

        // Loading an unknown product fails.
        Assert.False(FlowRunner.Instance.LoadRunProduct("Q"));
        int raised = 0;
        Action onRun = () => raised++;
        FlowRunner.Instance.RunStateChanged += onRun;
        // A successful load raises RunStateChanged once. It also records P as the run product in
        // both the runner and the manager, and as the owner of the product-scope variables.
        try { Assert.True(FlowRunner.Instance.LoadRunProduct("P")); }
        finally { FlowRunner.Instance.RunStateChanged -= onRun; }
        Assert.Equal(1, raised);
        Assert.Equal(("P", "P", "P"), (FlowRunner.Instance.RunProductName, pm.RunProductName, pm.GlobalVarsOwnerProduct));
        var main = ResultRegistry.Main._store;
        // Values land in Main converted to their declared types (int 3, double 1.5), with the
        // string left as text.
        Assert.Equal(("L1", 3, 1.5), (main["Line"], main["Count"], main["Gain"]));
    }

    [Fact]
    public async Task DeletingTheRunProductUnloadsItFromTheRunner()
    {
        TestEnv.UseTempBase();
        var pm = ProductManager.Instance;
        pm.CreateProduct("P");
        pm.SaveAllFlows("P", new[] { new FlowTab("F", new[] { new FlowStep { Kind = FlowStepKind.Delay, Value = 1 } }) });
        Assert.True(FlowRunner.Instance.LoadRunProduct("P"));
        RunStatistics.Instance.Reset();

        // Deleting the loaded product clears the runner's run product and the variable owner. The
        // loop started afterward then ends on its own within 2 seconds without counting a cycle.
        Assert.True(pm.DeleteProduct("P"));
        Assert.Equal(("", ""), (FlowRunner.Instance.RunProductName, pm.GlobalVarsOwnerProduct));
        var run = FlowRunner.Instance.RunLoopAsync();
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(2000)));
        Assert.Equal(0, RunStatistics.Instance.Total);
    }
}
