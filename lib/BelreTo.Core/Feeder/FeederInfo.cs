/*
 * Describes a configured feeder: its network address and one set of vibration parameters for each
 * direction. Clone makes a deep copy, so edits to a copy's direction settings do not reach the
 * original.
 */
using System.ComponentModel;

namespace BelreTo.Feeder
{
    /// <summary>已配置的供料器（SystemConfig.json 的 Feeders 中的一项）。</summary>
    public class FeederInfo
    {
        public string Name { get; set; } = "";
        public string IP { get; set; } = "";
        public int Port { get; set; }

        /// <summary>四个方向的振动参数。</summary>
        public VibrationSettings Up { get; set; } = new VibrationSettings();
        public VibrationSettings Down { get; set; } = new VibrationSettings();
        public VibrationSettings Left { get; set; } = new VibrationSettings();
        public VibrationSettings Right { get; set; } = new VibrationSettings();

        /// <summary>深拷贝（编辑对话框改的是副本）。</summary>
        public FeederInfo Clone()
        {
            // MemberwiseClone copies the strings and Port directly; the four settings objects are
            // then replaced by their own copies, since otherwise both feeders would share them.
            var c = (FeederInfo)MemberwiseClone();
            c.Up = Up.Clone();
            c.Down = Down.Clone();
            c.Left = Left.Clone();
            c.Right = Right.Clone();
            return c;
        }
    }

    /// <summary>单个方向的振动参数：频率（Hz）、幅度（%）、时长（ms）。</summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class VibrationSettings
    {
        public double Frequency { get; set; }
        public double Amplitude { get; set; }
        public int Duration { get; set; }

        public VibrationSettings Clone() => (VibrationSettings)MemberwiseClone();

        /// <summary>
        /// For example, Frequency 50, Amplitude 80 and Duration 200 display as "50 Hz / 80 % / 200
        /// ms".
        /// </summary>
        public override string ToString() => $"{Frequency} Hz / {Amplitude} % / {Duration} ms";
    }
}
