using BelreTo.Core;

namespace BelreTo.Tests
{
    /// <summary>Tests that change PathHelper.BaseDir or drive the shared simulated cell run one at a time.</summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection { }

    public static class TestEnv
    {
        /// <summary>Points PathHelper.BaseDir at a new empty temporary folder and returns it.</summary>
        public static string UseTempBase()
        {
            string dir = Path.Combine(Path.GetTempPath(), "belreto-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            PathHelper.BaseDir = dir;
            return dir;
        }

        /// <summary>Loads the stand-in plugins the way the program does, from Runtime/Plugins beside the test assembly.</summary>
        public static void LoadPlugins() =>
            PluginLoader.Instance.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Runtime", "Plugins"));
    }
}
