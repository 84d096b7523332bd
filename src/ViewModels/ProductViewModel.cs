/*
 * Runs a product management page: it keeps the product names from ProductManager, a selected
 * product, and a FlowEditorShellViewModel whose flow tabs are loaded when the selection changes
 * and saved back on command. A change to SelectedProduct first asks whether to save or discard
 * unsaved flow edits, then raises its dependent properties and starts an async load. The private
 * _isInitializing flag turns off that prompt and load; the constructor and rename use it. The
 * run-state properties compare the selection with the runner's last product and its running flag,
 * and RefreshRunState lets outside code raise them again.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using BelreTo.FlowEditor;
using BelreTo.FlowEditor.ProductModels;
using BelreTo.FlowEngine.Execution;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// 产品管理界面 ViewModel
    /// </summary>
    public class ProductViewModel : BindableBase
    {
        public ProductViewModel()
        {
            ShellVm = new FlowEditorShellViewModel();
            NewProductCommand = new DelegateCommand(NewProduct);
            DeleteProductCommand = new DelegateCommand(DeleteProduct);
            RenameProductCommand = new DelegateCommand(RenameProduct);
            SaveProductCommand = new DelegateCommand(SaveProduct);
            ToggleSidebarCommand = new DelegateCommand(() => IsSidebarCollapsed = !IsSidebarCollapsed);

            // The flag is raised before the default selection is made, so the setter neither
            // prompts nor loads; the load is started once, explicitly, after the flag is cleared.
            _isInitializing = true;
            RefreshProducts();

            // 默认选择当前产品
            var current = ProductManager.Instance.CurrentProductName;
            // A stored current name that is empty or no longer in the list falls back to the first
            // product; with no products at all, SelectedProduct stays "".
            if (!string.IsNullOrEmpty(current) && Products.Contains(current))
                SelectedProduct = current;
            else if (Products.Count > 0)
                SelectedProduct = Products.First();

            _isInitializing = false;

            // 初始化加载时手动触发一次（赋值被静默了）
            if (!string.IsNullOrEmpty(SelectedProduct))
                LoadProductAsync(SelectedProduct);
        }

        #region 属性

        /// <summary>产品列表</summary>
        public ObservableCollection<string> Products { get; } = new ObservableCollection<string>();

        /// <summary>当前选中的产品</summary>
        private string _selectedProduct = "";
        public string SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                // Assigning the same name returns before anything else, so reselecting the current
                // product never prompts or reloads.
                if (_selectedProduct == value) return;

                // 切换产品前，检查当前产品是否有未保存的流程修改
                if (!_isInitializing && !string.IsNullOrEmpty(_selectedProduct)
                    && !ConfirmDiscardOrSave())
                {
                    // On cancel the field keeps its old value, and raising the change makes bound
                    // controls read it back, which reverts their visible selection.
                    RaisePropertyChanged(nameof(SelectedProduct));
                    return;
                }

                // All five properties raised below are computed from SelectedProduct, so they must
                // be raised by hand for bindings to refresh.
                SetProperty(ref _selectedProduct, value);
                RaisePropertyChanged(nameof(IsProductSelected));
                RaisePropertyChanged(nameof(IsRunProduct));
                RaisePropertyChanged(nameof(IsEditorLocked));
                RaisePropertyChanged(nameof(ShowRunBadge));
                RaisePropertyChanged(nameof(FrameConfig));
                // The returned task is not awaited; LoadProductAsync catches its own exceptions
                // and reports them in a dialog.
                if (!_isInitializing)
                    LoadProductAsync(value);
            }
        }

        /// <summary>产品首页主窗口配置</summary>
        public ProductMeta FrameConfig => ProductManager.Instance.GetHomeFrameConfig(SelectedProduct);

        /// <summary>显示产品首页属性弹窗（可传入参数或使用侧边栏选中项）</summary>
        public void ShowProductProperties(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return;

            // Assigning here runs the setter's unsaved-changes check and load first; if the user
            // cancels that, the selection stays put but the properties dialog still opens for
            // productName.
            SelectedProduct = productName;
            var meta = ProductManager.Instance.GetHomeFrameConfig(productName);
            // The meta is saved only when the dialog returns true, and FrameConfig is raised again
            // so bound views reread it.
            if (DialogHelper.EditProperties(meta, $"产品属性 - {productName}"))
            {
                ProductManager.Instance.SaveProductMeta(meta);
                RaisePropertyChanged(nameof(FrameConfig));
            }
        }

        /// <summary>产品属性命令（CommandParameter 传产品名，为空则用 SelectedProduct）</summary>
        private DelegateCommand<string> _productPropertiesCommand;
        /// <summary>
        /// The command is created on first access; an empty parameter falls back to
        /// SelectedProduct, and ShowProductProperties returns at once if that is empty too.
        /// </summary>
        public DelegateCommand<string> ProductPropertiesCommand
            => _productPropertiesCommand ??= new DelegateCommand<string>(name =>
                ShowProductProperties(string.IsNullOrEmpty(name) ? SelectedProduct : name));

        /// <summary>显示产品全局变量编辑弹窗（可传入参数或使用侧边栏选中项）</summary>
        public void ShowProductGlobalVars(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return;

            var mgr = Communication.GlobalVariableManager.Instance;
            var path = ProductManager.Instance.GetGlobalVarsPath(productName);
            // Items are read from the named product's own path, so variables of a product that is
            // not loaded can be edited as well.
            var items = mgr.ReadSnapshotList(path);

            var vm = new BelreTo.ViewModels.GlobalVarEditorViewModel(Communication.Models.VarScope.Product, items);
            var view = new BelreTo.Views.GlobalVarEditorView { DataContext = vm };

            if (DialogHelper.ShowPluginView(view, $"全局变量 - {productName}"))
            {
                // 写回产品文件，不动 SystemConfig 的 ActiveProduct 等字段
                mgr.WriteSnapshotList(path, vm.Items);

                // 只有当编辑的是当前运行的产品时，才刷新内存缓存和清除执行快照
                // 否则保存其他产品的变量会粗暴清除正在执行的流程结果
                if (string.Equals(ProductManager.Instance.GlobalVarsOwnerProduct, productName, System.StringComparison.Ordinal))
                {
                    ProductManager.Instance.LoadProductGlobalVars(productName);
                    FlowEditor.Execution.ResultRegistry.RefreshGlobals();
                }
            }
        }

        private DelegateCommand<string> _productGlobalVarsCommand;
        public DelegateCommand<string> ProductGlobalVarsCommand
            => _productGlobalVarsCommand ??= new DelegateCommand<string>(name =>
                ShowProductGlobalVars(string.IsNullOrEmpty(name) ? SelectedProduct : name));

        /// <summary>当前选中的产品是否为 Runner 上次运行的产品</summary>
        public bool IsRunProduct => !string.IsNullOrEmpty(SelectedProduct)
            && string.Equals(ProductManager.Instance.RunProductName, SelectedProduct, System.StringComparison.Ordinal);

        /// <summary>流程正在运行且选中的是 Run 产品时，编辑器应锁定</summary>
        public bool IsEditorLocked => IsRunProduct && FlowEngine.Execution.FlowRunner.Instance.IsRunning;

        /// <summary>是否显示 Run 产品标记（选中 Run 产品且流程未运行时）</summary>
        public bool ShowRunBadge => IsRunProduct && !FlowEngine.Execution.FlowRunner.Instance.IsRunning;

        /// <summary>由外部调用刷新 Runner 状态相关 UI</summary>
        public void RefreshRunState()
        {
            // IsEditorLocked and ShowRunBadge read FlowRunner.IsRunning, which this class does not
            // observe, so they change in the UI only when this method is called.
            ShellVm.ApplyMonitorAvailability();
            RaisePropertyChanged(nameof(IsRunProduct));
            RaisePropertyChanged(nameof(IsEditorLocked));
            RaisePropertyChanged(nameof(ShowRunBadge));
        }

        public bool IsProductSelected => !string.IsNullOrEmpty(SelectedProduct);

        /// <summary>侧边栏是否收起</summary>
        private bool _isSidebarCollapsed;
        public bool IsSidebarCollapsed
        {
            get => _isSidebarCollapsed;
            set => SetProperty(ref _isSidebarCollapsed, value);
        }

        /// <summary>产品切换中（流程加载期间用于灰显页面）</summary>
        private bool _isProductLoading;
        public bool IsProductLoading
        {
            get => _isProductLoading;
            set => SetProperty(ref _isProductLoading, value);
        }

        /// <summary>标记为初始化阶段，抑制 SelectedProduct 的提示/加载</summary>
        private bool _isInitializing;

        #region 交给 FlowEditorShell 管理多流程

        /// <summary>多流程编辑器 Shell ViewModel（产品页内部托管）</summary>
        public FlowEditorShellViewModel ShellVm { get; }

        /// <summary>新建产品命令</summary>
        public DelegateCommand NewProductCommand { get; }

        /// <summary>删除产品命令</summary>
        public DelegateCommand DeleteProductCommand { get; }

        /// <summary>重命名产品命令</summary>
        public DelegateCommand RenameProductCommand { get; }

        /// <summary>保存产品命令</summary>
        public DelegateCommand SaveProductCommand { get; }

        /// <summary>收起/展开侧边栏命令</summary>
        public DelegateCommand ToggleSidebarCommand { get; }

        #endregion

        #endregion

        #region 产品列表管理

        /// <summary>刷新产品列表</summary>
        public void RefreshProducts()
        {
            // Clearing and refilling the same collection keeps existing bindings to Products; the
            // selection field is not touched, so callers reassign SelectedProduct afterwards.
            Products.Clear();
            var names = ProductManager.Instance.GetProductList();
            foreach (var name in names)
                Products.Add(name);
        }

        /// <summary>使用 ProductManager 加载/切换产品，更新 Shell ViewModel</summary>
        private async Task LoadProductAsync(string productName)
        {
            // While one load is in progress, any further request returns at once without
            // switching.
            if (IsProductLoading) return;
            IsProductLoading = true;
            try
            {
                // Yielding hands control back to the caller before the switch begins, so the
                // setter can finish and the loading state can show first.
                await Task.Yield();
                await ProductManager.Instance.SwitchProductAsync(productName, ShellVm);
            }
            catch (System.Exception ex)
            {
                DialogHelper.ShowError($"产品 \"{productName}\" 加载失败", ex);
            }
            finally
            {
                // Reset in finally so a failed switch does not block later loads.
                IsProductLoading = false;
            }
        }

        /// <summary>
        /// 切换产品前检查当前产品是否有未保存的流程修改。
        /// 弹出对话框让用户选择：保存 / 不保存 / 取消。
        /// </summary>
        /// <returns>true = 允许切换，false = 取消切换</returns>
        private bool ConfirmDiscardOrSave()
        {
            // Without unsaved changes the switch goes ahead with no dialog.
            if (!ShellVm.HasUnsavedChanges)
                return true;

            var choice = DialogHelper.ConfirmYesNoCancel(
                $"产品 \"{SelectedProduct}\" 的流程有未保存的修改，是否保存？\n\n" +
                $"是 = 保存后切换    否 = 不保存直接切换    取消 = 不切换",
                "保存更改");

            // A null choice means the user pressed Cancel, which keeps the current product.
            if (!choice.HasValue)
                return false;

            // Yes saves first; a failed save leaves the flows unsaved and keeps the current product.
            // No switches without saving.
            if (choice.Value)
            {
                SaveProduct();
                if (ShellVm.HasUnsavedChanges) return false;
            }

            return true;
        }

        /// <summary>新建产品命令</summary>
        private void NewProduct()
        {
            var name = DialogHelper.Input("产品名称", "新建产品", "", "请输入...");
            if (string.IsNullOrWhiteSpace(name)) return;

            // Trimming comes after the blank check, so the name passed on is never empty.
            name = name.Trim();
            if (ProductManager.Instance.CreateProduct(name))
            {
                RefreshProducts();
                // This goes through the setter: the previous product's unsaved changes are checked
                // first, and if the user cancels, the new product exists but is not selected.
                SelectedProduct = name;
            }
            else
            {
                DialogHelper.ShowError("创建产品失败，名称可能已存在或无效。", "错误");
            }
        }

        /// <summary>删除产品命令</summary>
        private void DeleteProduct()
        {
            if (string.IsNullOrEmpty(SelectedProduct)) return;
            if (!DialogHelper.ConfirmYesNo(
                $"确认删除产品 \"{SelectedProduct}\" 吗？\n该产品的所有流程配置将被删除！",
                "确认删除")) return;

            if (ProductManager.Instance.DeleteProduct(SelectedProduct))
            {
                // Clearing the dirty state first keeps the setter from offering to save flows of
                // the deleted product, whose name is still in the field.
                ShellVm.MarkAllClean();
                RefreshProducts();
                // SelectedProduct setter 会自动触发 LoadProductAsync
                if (Products.Count > 0)
                    SelectedProduct = Products.First();
                else
                    SelectedProduct = "";
            }
        }

        /// <summary>重命名产品命令</summary>
        private void RenameProduct()
        {
            if (string.IsNullOrEmpty(SelectedProduct)) return;

            var newName = DialogHelper.Input("新名称", "重命名产品", SelectedProduct, "请输入...");
            if (string.IsNullOrWhiteSpace(newName)) return;

            newName = newName.Trim();
            // ProductManager decides whether the name is valid or already taken; on false nothing
            // here changes.
            if (ProductManager.Instance.RenameProduct(SelectedProduct, newName))
            {
                RefreshProducts();
                // Same product under a new name: selected silently (no prompt, no reload), so unsaved
                // flows stay in the editor and are saved under the new name.
                _isInitializing = true;
                SelectedProduct = newName;
                _isInitializing = false;
                ShellVm.ProductName = newName;
            }
            else
            {
                DialogHelper.ShowError("重命名失败，名称可能已存在或无效。", "错误");
            }
        }

        /// <summary>保存产品全部流程和元数据命令</summary>
        private void SaveProduct()
        {
            if (string.IsNullOrEmpty(SelectedProduct)) return;

            // When there is nothing to save, the user gets an info message and the dirty state is
            // left as it is.
            if (!ShellVm.HasUnsavedChanges)
            {
                DialogHelper.Info($"产品 \"{SelectedProduct}\" 没有需要保存的更改");
                return;
            }

            // 保存全部流程到产品
            bool ok = ProductManager.Instance.SaveAllFlows(
                SelectedProduct,
                ShellVm.FlowTabs);

            // Flows are marked clean only on success, so after a failure HasUnsavedChanges stays
            // true, and ConfirmDiscardOrSave reads that to cancel the switch.
            if (ok)
            {
                ShellVm.MarkAllClean();
                DialogHelper.Success($"产品 \"{SelectedProduct}\" 已保存");
            }
            else
            {
                DialogHelper.ShowError(
                    $"产品 \"{SelectedProduct}\" 保存失败，请查看日志", "错误");
            }
        }

        #endregion
    }
}
