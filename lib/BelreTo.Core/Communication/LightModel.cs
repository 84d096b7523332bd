/*
 * Lists three light-controller working modes: constant, strobe and digital.
 */
namespace BelreTo.Communication.LightSources
{
    /// <summary>光源控制器型号（工作方式）。</summary>
    public enum LightModel
    {
        Constant,
        Strobe,
        Digital,
    }
}
