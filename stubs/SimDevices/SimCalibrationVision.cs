// Stand-in for the vision engine's calibration-mark tool: finds the bright calibration block by threshold and centroid;
// its tool file is a small JSON holding the threshold; the simulated lens has no distortion.
using BelreTo;
using BelreTo.Camera.Models;
using BelreTo.Vision.Calibration.Interfaces;

namespace SimDevices
{
    /// <summary>The tool's settings, kept in the tool file.</summary>
    public class SimCalibMarkTool
    {
        public int Threshold { get; set; } = 120;
    }

    public class SimCalibrationVision : ICalibrationVisionProvider
    {
        private SimCalibMarkTool _tool;

        /// <summary>The settings object once a tool is loaded or saved, else null.</summary>
        public object CurrentTool => _tool;

        public void LoadTool(string path) => _tool = JsonFile.Load<SimCalibMarkTool>(path);

        public string SaveTool(string basePath)
        {
            _tool ??= new SimCalibMarkTool();
            string path = basePath + ".json";
            JsonFile.Save(path, _tool);
            return path;
        }

        public Task<ImageData> Undistort(ImageData image) => Task.FromResult(image);

        /// <summary>Centroid of the pixels at or above the threshold; fails when there are none.</summary>
        public Task<(bool success, double pixelX, double pixelY, double angle)> FindCalibPoint(ImageData image)
        {
            int threshold = (_tool ?? new SimCalibMarkTool()).Threshold;
            double sx = 0, sy = 0;
            long n = 0;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    if (image.Pixels[y * image.Width + x] >= threshold) { sx += x; sy += y; n++; }
            return Task.FromResult(n == 0 ? (false, 0.0, 0.0, 0.0) : (true, sx / n, sy / n, 0.0));
        }
    }
}
