// Stand-in for the physical robot cell (the hardware is not here): one robot flange pose, a calibration block that the
// robot's gripper output holds under the tool (and that stays where it is let go), and a fixed camera over the table.
// SimRobot, SimCamera and the other Sim devices all act on this one shared cell.
using BelreTo.Camera.Models;
using BelreTo.Robot.Models;

namespace SimDevices
{
    public static class SimCell
    {
        /// <summary>Block centre relative to the flange at U = 0, in mm; it turns with U.</summary>
        public const double ToolX = 12, ToolY = -7;
        /// <summary>Camera: pixels per mm, and the angle (deg) of the pixel x-axis in robot axes.</summary>
        public const double PixelsPerMm = 4, CameraRotationDeg = 1.5;
        /// <summary>Robot X/Y (mm) seen at the image centre.</summary>
        public const double ViewCenterX = 250, ViewCenterY = 50;
        public const int ImageWidth = 800, ImageHeight = 600;
        public const double BlockRadiusMm = 5;
        private const byte Background = 40, BlockLevel = 200;

        private static readonly object Sync = new object();
        private static RPoint _flange = new RPoint { X = ViewCenterX, Y = ViewCenterY, Z = 0, U = 0 };
        private static bool _holding;
        private static double _blockX = ViewCenterX, _blockY = ViewCenterY;

        public static RPoint Flange
        {
            get { lock (Sync) return new RPoint { X = _flange.X, Y = _flange.Y, Z = _flange.Z, U = _flange.U }; }
        }

        public static bool Holding { get { lock (Sync) return _holding; } }

        public static (double X, double Y) Block { get { lock (Sync) return (_blockX, _blockY); } }

        public static void MoveFlange(RPoint target)
        {
            lock (Sync)
            {
                _flange = new RPoint { X = target.X, Y = target.Y, Z = target.Z, U = target.U };
                if (_holding) PlaceBlockUnderTool();
            }
        }

        /// <summary>On: the block is held under the tool. Off: it is let go and stays where it is.</summary>
        public static void SetGripper(bool on)
        {
            lock (Sync)
            {
                _holding = on;
                if (on) PlaceBlockUnderTool();
            }
        }

        private static void PlaceBlockUnderTool()
        {
            double a = _flange.U * Math.PI / 180;
            _blockX = _flange.X + ToolX * Math.Cos(a) - ToolY * Math.Sin(a);
            _blockY = _flange.Y + ToolX * Math.Sin(a) + ToolY * Math.Cos(a);
        }

        /// <summary>Where robot X/Y (mm) appears in the image (pixels).</summary>
        public static (double Px, double Py) ToPixel(double x, double y)
        {
            double a = -CameraRotationDeg * Math.PI / 180, dx = x - ViewCenterX, dy = y - ViewCenterY;
            return (ImageWidth / 2.0 + PixelsPerMm * (dx * Math.Cos(a) - dy * Math.Sin(a)),
                    ImageHeight / 2.0 + PixelsPerMm * (dx * Math.Sin(a) + dy * Math.Cos(a)));
        }

        /// <summary>The camera's view: the block as a bright disc on a grey table; exposure (µs) and gain (dB) scale brightness.</summary>
        public static ImageData Render(double exposureTime, double gain)
        {
            var (bx, by) = Block;
            var (cx, cy) = ToPixel(bx, by);
            double r = BlockRadiusMm * PixelsPerMm, k = exposureTime / 5000.0 * Math.Pow(10, gain / 20);
            var pixels = new byte[ImageWidth * ImageHeight];
            for (int y = 0; y < ImageHeight; y++)
                for (int x = 0; x < ImageWidth; x++)
                {
                    // Coverage of the pixel by the disc, from the distance of its centre to the edge.
                    double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    double cover = Math.Clamp(r - d + 0.5, 0, 1);
                    double level = (Background + (BlockLevel - Background) * cover) * k;
                    pixels[y * ImageWidth + x] = (byte)Math.Clamp(Math.Round(level), 0, 255);
                }
            return new ImageData { Width = ImageWidth, Height = ImageHeight, Pixels = pixels };
        }
    }
}
