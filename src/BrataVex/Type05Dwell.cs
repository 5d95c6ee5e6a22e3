namespace BrataVex
{
    /// <summary>How long one key has been held without a change, such as the body a player is near.</summary>
    internal struct Type05Dwell
    {
        private bool _held;
        private int _key;
        private double _since;

        /// <summary>True once the same key has been held for at least seconds.</summary>
        public bool Hold(int key, double now, double seconds)
        {
            if (!_held || key != _key)
            {
                _held = true;
                _key = key;
                _since = now;
            }
            return now - _since >= seconds;
        }

        public void Clear()
        {
            _held = false;
        }
    }
}
