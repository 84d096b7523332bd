using BelreTo.Communication;
using BelreTo.FlowEditor.ProductModels;

namespace BelreTo.FlowEditor
{
    /// <summary>产品管理：Products/&lt;产品名&gt;/ 下的 Meta.json、Flows.json、GlobalVars.json。</summary>
    public class ProductManager
    {
        public static ProductManager Instance { get; } = new ProductManager();

        /// <summary>产品名中不允许的字符（按 Windows 文件名规则）。</summary>
        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray();

        public event Action ProductListChanged;
        public event Action HomeFrameConfigChanged;

        /// <summary>产品页正在编辑的产品。</summary>
        public string CurrentProductName { get; set; } = "";

        /// <summary>运行器加载的产品（由 FlowRunner.LoadRunProduct 设置）。</summary>
        public string RunProductName { get; internal set; } = "";

        /// <summary>当前内存中产品变量所属的产品。</summary>
        public string GlobalVarsOwnerProduct { get; private set; } = "";

        private static string ProductDir(string name) => Path.Combine(PathHelper.ProductsDir, name);

        public List<string> GetProductList()
        {
            if (!Directory.Exists(PathHelper.ProductsDir)) return new List<string>();
            return Directory.GetDirectories(PathHelper.ProductsDir).Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>名称非空、不含非法字符、且未被占用。</summary>
        private static bool IsFreeName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(InvalidNameChars) < 0 && !Directory.Exists(ProductDir(name));

        private static bool Exists(string name) => !string.IsNullOrEmpty(name) && Directory.Exists(ProductDir(name));

        public bool CreateProduct(string name)
        {
            if (!IsFreeName(name)) return false;
            Directory.CreateDirectory(ProductDir(name));
            AppLogger.Info($"新建产品: {name}", nameof(ProductManager));
            ProductListChanged?.Invoke();
            return true;
        }

        public bool RenameProduct(string oldName, string newName)
        {
            if (!Exists(oldName) || !IsFreeName(newName)) return false;
            Directory.Move(ProductDir(oldName), ProductDir(newName));
            if (CurrentProductName == oldName) CurrentProductName = newName;
            if (RunProductName == oldName) RunProductName = newName;
            if (GlobalVarsOwnerProduct == oldName) GlobalVarsOwnerProduct = newName;
            AppLogger.Info($"产品重命名: {oldName} -> {newName}", nameof(ProductManager));
            ProductListChanged?.Invoke();
            return true;
        }

        public bool DeleteProduct(string name)
        {
            if (!Exists(name)) return false;
            Directory.Delete(ProductDir(name), true);
            if (CurrentProductName == name) CurrentProductName = "";
            AppLogger.Info($"删除产品: {name}", nameof(ProductManager));
            ProductListChanged?.Invoke();
            return true;
        }

        /// <summary>产品的首页画面配置；没有 Meta.json 时为默认配置。</summary>
        public ProductMeta GetHomeFrameConfig(string name)
        {
            var meta = string.IsNullOrEmpty(name) ? new ProductMeta() : JsonFile.Load<ProductMeta>(Path.Combine(ProductDir(name), "Meta.json"));
            meta.ProductName = name ?? "";
            return meta;
        }

        public void SaveProductMeta(ProductMeta meta)
        {
            JsonFile.Save(Path.Combine(ProductDir(meta.ProductName), "Meta.json"), meta);
            HomeFrameConfigChanged?.Invoke();
        }

        public string GetGlobalVarsPath(string name) => Path.Combine(ProductDir(name), "GlobalVars.json");

        /// <summary>把产品的变量读入内存（作为当前生效的产品变量）。</summary>
        public void LoadProductGlobalVars(string name)
        {
            GlobalVariableManager.Instance.LoadProductScoped(GetGlobalVarsPath(name));
            GlobalVarsOwnerProduct = name;
        }

        /// <summary>把编辑器中的全部流程写入 Flows.json；失败时写日志并返回 false。</summary>
        public bool SaveAllFlows(string name, IEnumerable<FlowTab> tabs)
        {
            if (!Exists(name)) return false;
            try
            {
                var flows = tabs.Select(t => new FlowModel { Name = t.Name, Steps = t.Steps.ToList() }).ToList();
                JsonFile.Save(Path.Combine(ProductDir(name), "Flows.json"), flows);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"保存产品流程失败: {name}", ex, nameof(ProductManager));
                return false;
            }
        }

        /// <summary>读取产品的全部流程；没有 Flows.json 时为空。</summary>
        public List<FlowModel> LoadFlows(string name) =>
            Exists(name) ? JsonFile.Load<List<FlowModel>>(Path.Combine(ProductDir(name), "Flows.json")) : new List<FlowModel>();

        /// <summary>切换编辑器中的产品：读取流程装入 Shell（未修改状态）。</summary>
        public async Task SwitchProductAsync(string name, FlowEditorShellViewModel shell)
        {
            var flows = await Task.Run(() => LoadFlows(name));
            shell.LoadFlows(name ?? "", flows);
            CurrentProductName = name ?? "";
        }
    }
}
