/*
 * Reports current GPU 3D utilization from the Windows "GPU Engine" performance counters. It sums
 * "Utilization Percentage" over every instance whose name contains engtype_3D. The constructor
 * builds and primes the counter list, and each GetGpuLoad call first syncs that list with the live
 * instance names, then reads and clamps the sum. A failure gives 0 instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace GarraDor
{
    public sealed class GpuMonitor : IDisposable
    {
        /// <summary>
        /// Set only in the constructor. If no 3D instance existed then, GetGpuLoad returns 0 for
        /// this object's lifetime, even if instances appear later.
        /// </summary>
        private bool _initialized;

        // ← 保存多個引擎的 counter
        private readonly List<PerformanceCounter> _counters =
            new List<PerformanceCounter>();

        public GpuMonitor()
        {
            try
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                var names = cat.GetInstanceNames();

                // 篩出所有 engtype_3D instance
                foreach (var name in names)
                {
                    if (name.IndexOf("engtype_3D",
                                     StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _counters.Add(
                            new PerformanceCounter("GPU Engine",
                                                   "Utilization Percentage",
                                                   name,
                                                   readOnly: true));
                    }
                }

                // 把每個 counter 預熱 (第一次 NextValue() 會丟 0)
                foreach (var c in _counters)
                    c.NextValue();

                // Any exception while enumerating or creating counters leaves the monitor
                // uninitialized.
                _initialized = _counters.Count > 0;
            }
            catch
            {
                _initialized = false;
            }
        }

        /// <summary>
        /// 回傳 0.0 ~ 100.0；如果系統不支援就回 0
        /// </summary>
        public float GetGpuLoad()
        {
            if (!_initialized) return 0f;

            try
            {
                // Syncs the counter list first, so engines that appeared or vanished since the
                // last call are accounted for.
                RefreshCounters();
                float total = 0f;
                foreach (var c in _counters)
                {
                    try { total += c.NextValue(); } catch { }
                }

                // The per-engine values are summed and then clamped, so two engines at 60 and 70
                // report 100.
                if (total < 0)  total = 0;
                if (total > 100) total = 100;
                return total;
            }
            catch
            {
                // If the instance list cannot be read, the whole reading is 0 rather than throwing;
                // a single counter whose instance has gone away is skipped above.
                return 0f;
            }
        }

        private void RefreshCounters()
        {
            var names = new HashSet<string>(
                new PerformanceCounterCategory("GPU Engine").GetInstanceNames());

            // Walks backward so that RemoveAt does not shift an unvisited counter into the current
            // slot.
            for (int i = _counters.Count - 1; i >= 0; i--)
            {
                if (!names.Contains(_counters[i].InstanceName))
                {
                    try { _counters[i].Dispose(); } catch { }
                    _counters.RemoveAt(i);
                }
            }

            var known = new HashSet<string>();
            foreach (var c in _counters)
                known.Add(c.InstanceName);

            foreach (var name in names)
            {
                if (name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0 ||
                    known.Contains(name))
                    continue;

                var c = new PerformanceCounter("GPU Engine", "Utilization Percentage",
                                               name, readOnly: true);
                try
                {
                    // A new counter is primed before it joins the list, and a counter that cannot
                    // be read is disposed instead of added.
                    c.NextValue();
                    _counters.Add(c);
                }
                catch
                {
                    try { c.Dispose(); } catch { }
                }
            }
        }

        public void Dispose()
        {
            // Disposal errors are swallowed so that every counter gets its turn.
            foreach (var c in _counters)
            {
                try { c.Dispose(); } catch { }
            }
            _counters.Clear();
        }
    }
}
