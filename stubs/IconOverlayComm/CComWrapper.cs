// Stand-in for IconOverlayComm (the COM component that shares each file's overlay icon state with
// the Windows shell extension): CComWrapper. There is no shell here, so the state is a table of
// path -> status kept in memory and saved to the state file given at start.
using System;
using System.Collections.Generic;
using System.IO;

namespace IconOverlayComm
{
    public class CComWrapper
    {
        private readonly string _stateFilePath;
        private readonly Dictionary<string, int> _states = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private bool _bStopped;

        public CComWrapper(string stateFilePath)
        {
            _stateFilePath = stateFilePath;
            if (!string.IsNullOrEmpty(stateFilePath) && File.Exists(stateFilePath))
            {
                foreach (string line in File.ReadAllLines(stateFilePath))
                {
                    int tab = line.IndexOf('\t');
                    int status;
                    if (tab > 0 && int.TryParse(line.Substring(0, tab), out status))
                        _states[line.Substring(tab + 1)] = status;
                }
            }
        }

        public void UpdateFileStatus(string path, int status)
        {
            lock (_lock)
            {
                CheckRunning();
                _states[path] = status;
            }
        }

        public void RemoveFileInfo(string path)
        {
            lock (_lock)
            {
                CheckRunning();
                _states.Remove(path);
            }
        }

        // Throws KeyNotFoundException for a path that has no state.
        public int GetFileStatus(string path)
        {
            lock (_lock)
            {
                CheckRunning();
                return _states[path];
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                CheckRunning();
                _states.Clear();
            }
        }

        public void SaveOverlayToDisk()
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(_stateFilePath))
                    return;
                List<string> lines = new List<string>(_states.Count);
                foreach (KeyValuePair<string, int> state in _states)
                    lines.Add(state.Value + "\t" + state.Key);
                File.WriteAllLines(_stateFilePath, lines);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                SaveOverlayToDisk();
                _bStopped = true;
            }
        }

        private void CheckRunning()
        {
            if (_bStopped)
                throw new InvalidOperationException("The overlay engine is stopped.");
        }
    }
}
