namespace BelreTo.Vision
{
    /// <summary>已注册的显示画面（首页画面等）。</summary>
    public static class VisualFrameManager
    {
        private static readonly List<(string Key, string Caption, string Group)> _frames = new List<(string, string, string)>();

        public static IReadOnlyList<(string Key, string Caption, string Group)> Frames { get { lock (_frames) return _frames.ToArray(); } }

        public static void Clear() { lock (_frames) _frames.Clear(); }

        /// <summary>注册画面；同一 key 再次注册时替换。</summary>
        public static void Register(string key, string caption, string group)
        {
            lock (_frames)
            {
                _frames.RemoveAll(f => f.Key == key);
                _frames.Add((key, caption, group));
            }
        }
    }
}
