/*
 * Manages products as subfolders of the products directory, each holding Meta.json, Flows.json and
 * GlobalVars.json. Create, rename and delete validate the name and change the folder. Rename and
 * delete also keep the current, running and variable-owner names in step, then raise
 * ProductListChanged. Flows are saved from editor tabs and loaded back as FlowModel lists;
 * SwitchProductAsync reads them off the calling thread and hands them to the editor shell.
 */
using BelreTo.Communication;
using BelreTo.FlowEditor.ProductModels;

namespace BelreTo.FlowEditor
{
    /// <summary>产品管理：Products/&lt;产品名&gt;/ 下的 Meta.json、Flows.json、GlobalVars.json。</summary>
    public class ProductManager
    {
        public static ProductManager Instance { get; } = new ProductManager();

        /// <summary>按 Windows 文件名规则。</summary>
        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|").ToArray();

        public event Action ProductListChanged;
        public event Action HomeFrameConfigChanged;

        public string CurrentProductName { get; set; } = "";

        /// <summary>由 FlowRunner.LoadRunProduct 设置。</summary>
        public string RunProductName { get; internal set; } = "";

        public string GlobalVarsOwnerProduct { get; private set; } = "";

        private static string ProductDir(string name) => Path.Combine(PathHelper.ProductsDir, name);

        public List<string> GetProductList()
        {
            if (!Directory.Exists(PathHelper.ProductsDir)) return new List<string>();
            // Product names are the folder names, sorted ordinally, so uppercase letters sort
            // before lowercase.
            return Directory.GetDirectories(PathHelper.ProductsDir).Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A name is free only when it is not blank, contains no invalid character, and no folder
        /// of that name exists yet.
        /// </summary>
        private static bool IsFreeName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(InvalidNameChars) < 0 && !Directory.Exists(ProductDir(name));

        private static bool Exists(string name) => !string.IsNullOrEmpty(name) && Directory.Exists(ProductDir(name));

        public bool CreateProduct(string name)
        {
            if (!IsFreeName(name)) return false;
            Directory.CreateDirectory(ProductDir(name));
            ProductListChanged?.Invoke();
            return true;
        }

        public bool RenameProduct(string oldName, string newName)
        {
            // Returns false without changing anything when the old folder is missing or the new
            // name is invalid or already taken.
            if (!Exists(oldName) || !IsFreeName(newName)) return false;
            Directory.Move(ProductDir(oldName), ProductDir(newName));
            if (CurrentProductName == oldName) CurrentProductName = newName;
            if (RunProductName == oldName) RunProductName = newName;
            if (GlobalVarsOwnerProduct == oldName) GlobalVarsOwnerProduct = newName;
            ProductListChanged?.Invoke();
            return true;
        }

        public bool DeleteProduct(string name)
        {
            if (!Exists(name)) return false;
            // Deletes the folder recursively, including its flows, meta and variables.
            Directory.Delete(ProductDir(name), true);
            if (CurrentProductName == name) CurrentProductName = "";
            if (RunProductName == name) RunProductName = "";
            if (GlobalVarsOwnerProduct == name) GlobalVarsOwnerProduct = "";
            ProductListChanged?.Invoke();
            return true;
        }

        /// <summary>没有 Meta.json 时为默认配置。</summary>
        public ProductMeta GetHomeFrameConfig(string name)
        {
            // An empty or null name gives a fresh default meta with one home frame, without
            // reading any file.
            var meta = string.IsNullOrEmpty(name) ? new ProductMeta() : JsonFile.Load<ProductMeta>(Path.Combine(ProductDir(name), "Meta.json"));
            // The name always comes from the argument and overrides whatever Meta.json stored.
            meta.ProductName = name ?? "";
            return meta;
        }

        public void SaveProductMeta(ProductMeta meta)
        {
            // The file location is taken from meta.ProductName, so the meta must carry the
            // product's name.
            JsonFile.Save(Path.Combine(ProductDir(meta.ProductName), "Meta.json"), meta);
            HomeFrameConfigChanged?.Invoke();
        }

        public string GetGlobalVarsPath(string name) => Path.Combine(ProductDir(name), "GlobalVars.json");

        public void LoadProductGlobalVars(string name)
        {
            GlobalVariableManager.Instance.LoadProductScoped(GetGlobalVarsPath(name));
            // Records which product the loaded product variables belong to, so that rename and
            // delete can update or clear it.
            GlobalVarsOwnerProduct = name;
        }

        public bool SaveAllFlows(string name, IEnumerable<FlowTab> tabs)
        {
            if (!Exists(name)) return false;
            try
            {
                // Copies each tab's steps into a new list; the FlowStep objects themselves stay
                // shared with the editor.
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

        /// <summary>
        /// An unknown or empty name gives an empty list instead of reading a file.
        /// </summary>
        public List<FlowModel> LoadFlows(string name) =>
            Exists(name) ? JsonFile.Load<List<FlowModel>>(Path.Combine(ProductDir(name), "Flows.json")) : new List<FlowModel>();

        public async Task SwitchProductAsync(string name, FlowEditorShellViewModel shell)
        {
            // The file is read on a pool thread, and the shell is updated after the await.
            var flows = await Task.Run(() => LoadFlows(name));
            shell.LoadFlows(name ?? "", flows);
            // CurrentProductName changes only after the shell has loaded the flows.
            CurrentProductName = name ?? "";
        }
    }
}
