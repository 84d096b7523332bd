using System.Collections.Generic;
using System.Linq;
using BelreTo.Core;
using BelreTo.FlowEngine.Execution;
using BelreTo.Vision.Calibration.Interfaces;

namespace BelreTo.Vision
{
    /// <summary>视觉引擎管理：从插件发现引擎并选定当前引擎。</summary>
    public class VisualEngineManager
    {
        public static VisualEngineManager Instance { get; } = new VisualEngineManager();

        private List<IVisualEngine> _engines = new List<IVisualEngine>();

        public IVisualEngine Current { get; private set; }

        public void Discover()
        {
            _engines = PluginLoader.Instance.CreateInstances<IVisualEngine>();
            AppLogger.Info($"发现视觉引擎: {string.Join(", ", _engines.Select(e => e.EngineName))}", "Vision");
        }

        /// <summary>空名称：当前引擎，否则第一个发现的引擎；否则按名称查找（找不到为 null）。</summary>
        public IVisualEngine GetOrLoad(string name)
        {
            if (string.IsNullOrEmpty(name)) return Current ?? _engines.FirstOrDefault();
            return _engines.FirstOrDefault(e => e.EngineName == name);
        }

        /// <summary>选定当前引擎（空名称 = 第一个发现的引擎），并把其标定取点能力交给 FlowRunner。</summary>
        public void SetCurrent(string name)
        {
            Current = string.IsNullOrEmpty(name) ? _engines.FirstOrDefault() : _engines.FirstOrDefault(e => e.EngineName == name);
            if (Current is ICalibrationVisionProvider provider)
                FlowRunner.Instance.Vision = provider;
        }
    }
}
