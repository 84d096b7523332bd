using System;
using MahApps.Metro.IconPacks;

namespace BelreTo.Views
{
    /// <summary>导航辅助。</summary>
    public static class TabNavigator
    {
        /// <summary>图标名称 → Material 图标种类；未知名称得默认值。</summary>
        public static class IconKindConverter
        {
            public static PackIconMaterialKind ToKind(string name) =>
                Enum.TryParse(name, out PackIconMaterialKind kind) ? kind : default;
        }
    }
}
