/*
 * Persists calibrations in Calibrations.json: LoadAll replaces the in-memory list from disk,
 * GetAllCalibrations hands out a copy, and AddOrUpdateCalibration replaces by Id or appends, then
 * rewrites the whole file.
 */
using BelreTo.Vision.Calibration.Interfaces;
using BelreTo.Vision.Calibration.Models;

namespace BelreTo.Vision.Calibration.Services
{
    /// <summary>标定的持久化：Configuration/Calibrations.json，按 Id 替换。</summary>
    public class CalibrationStore : ICalibrationService
    {
        private List<CalibrationInfo> _items = new List<CalibrationInfo>();

        private static string FilePath => PathHelper.ConfigurationFile("Calibrations.json");

        /// <summary>
        /// Must run before GetAllCalibrations returns anything; a fresh store starts empty.
        /// </summary>
        public void LoadAll() => _items = JsonFile.Load<List<CalibrationInfo>>(FilePath);

        public List<CalibrationInfo> GetAllCalibrations() => _items.ToList();

        public void AddOrUpdateCalibration(CalibrationInfo calibration)
        {
            int i = _items.FindIndex(c => c.Id == calibration.Id);
            if (i >= 0) _items[i] = calibration;
            else _items.Add(calibration);
            JsonFile.Save(FilePath, _items);
        }
    }
}
