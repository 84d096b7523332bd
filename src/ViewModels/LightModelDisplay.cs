/*
 * Pairs a light source model with display text, which ToString returns so list controls show it.
 */
using BelreTo.Communication.LightSources;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// 光源型号的可显示包装:ToString 返回 Display(可本地化)。
    /// </summary>
    public class LightModelDisplay
    {
        public LightModel Model { get; set; }
        public string Display { get; set; }
        public override string ToString() => Display;
    }
}
