/*
 * Holds two process-wide name-to-value maps: Main receives global variables and flow outputs,
 * Debug receives per-step status; RefreshGlobals wipes both and reseeds Main from the current
 * global variables.
 */
using System.Collections.Concurrent;
using BelreTo.Communication;

namespace BelreTo.FlowEditor.Execution
{
    /// <summary>结果区：名称 → 值（调试窗口直接显示 _store）。</summary>
    public class ResultStore
    {
        public ConcurrentDictionary<string, object> _store = new ConcurrentDictionary<string, object>();
    }

    /// <summary>工序结果区：Main 存变量与流程结果（"流程名.X"），Debug 存每一步的执行情况。</summary>
    public static class ResultRegistry
    {
        public static ResultStore Main { get; } = new ResultStore();
        public static ResultStore Debug { get; } = new ResultStore();

        public static void Initialize() => RefreshGlobals();

        /// <summary>清空两个结果区，并把当前生效的全局变量按名称放入 Main。</summary>
        public static void RefreshGlobals()
        {
            Main._store.Clear();
            Debug._store.Clear();
            // Clearing first keeps values from a previous product or run from surviving; a later
            // variable with a repeated name overwrites the earlier one.
            foreach (var v in GlobalVariableManager.Instance.CurrentVariables)
                Main._store[v.Name] = v.GetTypedValue();
        }
    }
}
