/*
 * Defines the variable-table row, its scope and the selectable type names, plus a manager that
 * holds two lists: system variables from GlobalVars.json in the configuration folder, and product
 * variables from a given path. Values are stored as text. GetTypedValue converts the text by
 * DataType using the invariant culture and falls back to the text itself, so "1.5" with DataType
 * int stays the string "1.5". Each Load call replaces its list wholesale, and CurrentVariables
 * builds a new list on every read.
 */
using System.Globalization;

namespace BelreTo.Communication.Models
{
    /// <summary>变量作用域：全局（系统）或产品。</summary>
    public enum VarScope
    {
        Global,
        Product,
    }

    /// <summary>变量表中的一行。</summary>
    public class GlobalVariableModel : BindableBase
    {
        private string _name = "";
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private string _dataType = "string";
        public string DataType { get => _dataType; set => SetProperty(ref _dataType, value); }

        private string _value = "";
        public string Value { get => _value; set => SetProperty(ref _value, value); }

        private VarScope _scope;
        public VarScope Scope { get => _scope; set => SetProperty(ref _scope, value); }

        private int _index;
        public int Index { get => _index; set => SetProperty(ref _index, value); }

        /// <summary>默认名为 类型+序号（如 int1），值为该类型的零值。</summary>
        public static GlobalVariableModel Create(string dataType, VarScope scope, int index) => new GlobalVariableModel
        {
            Name = $"{dataType}{index + 1}",
            DataType = dataType,
            Value = dataType switch { "int" => "0", "double" => "0", "bool" => "False", _ => "" },
            Scope = scope,
            Index = index,
        };

        /// <summary>按 DataType 解析出的值；解析不了时返回原文本。</summary>
        public object GetTypedValue() => DataType switch
        {
            "int" when int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
            "double" when double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            "bool" when bool.TryParse(Value, out var b) => b,
            _ => Value,
        };
    }

    /// <summary>变量编辑器可选的数据类型。</summary>
    public static class GlobalVariableTypes
    {
        /// <summary>
        /// The elements are the exact DataType strings that Create and GetTypedValue recognize; any
        /// other type string gets an empty default value and is always returned as text.
        /// </summary>
        public static Array AllTypes { get; } = new[] { "int", "double", "bool", "string" };
    }
}

namespace BelreTo.Communication
{
    using BelreTo.Communication.Models;

    /// <summary>全局变量管理：系统变量（Configuration/GlobalVars.json）与运行产品的变量。</summary>
    public class GlobalVariableManager
    {
        public static GlobalVariableManager Instance { get; } = new GlobalVariableManager();

        /// <summary>
        /// LoadGlobalScoped replaces this list rather than changing it, and CurrentVariables places
        /// it ahead of the product list.
        /// </summary>
        private List<GlobalVariableModel> _global = new List<GlobalVariableModel>();
        private List<GlobalVariableModel> _product = new List<GlobalVariableModel>();

        public void LoadGlobalScoped() => _global = ReadSnapshotList(PathHelper.ConfigurationFile("GlobalVars.json"));

        /// <summary>
        /// Replaces only the product list; the system list stays loaded.
        /// </summary>
        public void LoadProductScoped(string path) => _product = ReadSnapshotList(path);

        /// <summary>当前生效的变量：系统变量在前，产品变量在后。</summary>
        public List<GlobalVariableModel> CurrentVariables => _global.Concat(_product).ToList();

        /// <summary>文件不存在时为空表。</summary>
        public List<GlobalVariableModel> ReadSnapshotList(string path) => JsonFile.Load<List<GlobalVariableModel>>(path);

        /// <summary>
        /// Materializes the sequence before saving, so a lazy query is evaluated exactly once.
        /// </summary>
        public void WriteSnapshotList(string path, IEnumerable<GlobalVariableModel> items) => JsonFile.Save(path, items.ToList());
    }
}
