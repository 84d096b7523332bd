using System;
using Prism.Commands;
using Prism.Mvvm;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// SDK 状态项
    /// </summary>
    public class SdkStatusItem
    {
        /// <summary>SDK 名称</summary>
        public string Name { get; set; }

        /// <summary>是否已安装</summary>
        public bool Installed { get; set; }

        /// <summary>版本号</summary>
        public string Version { get; set; }
    }
}
