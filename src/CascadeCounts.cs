using UnityEngine;

namespace FenneLor;

/// counters holding the instance counts of one indirect draw: one per shadow cascade, and
/// one for the full count
internal sealed class CascadeCounts {
    public readonly ComputeBuffer[] Counters = new ComputeBuffer[Cascades.Count + 1];
    /// <summary>
    /// _set mirrors what each counter last received. It starts at zero to match SetCounterValue(0).
    /// </summary>
    private readonly int[] _set = new int[Cascades.Count + 1];
    /// instance count for each cascade, then the full count
    public readonly int[] Prefix = new int[Cascades.Count + 1];

    public CascadeCounts() {
        for (var i = 0; i <= Cascades.Count; i++) {
            // This is a one-element append buffer, used only for its counter, which
            // CopyCounterValue reads.
            Counters[i] = new ComputeBuffer(1, sizeof(uint), ComputeBufferType.Append);
            Counters[i].SetCounterValue(0);
        }
    }

    /// set only what moved. a fresh counter reads zero, so zeroes never travel either
    public void Upload() {
        for (var i = 0; i <= Cascades.Count; i++) {
            if (_set[i] == Prefix[i]) continue;
            Counters[i].SetCounterValue((uint)Prefix[i]);
            _set[i] = Prefix[i];
        }
    }

    public void Release() {
        // The counters hold GPU memory, freed only here.
        foreach (var buffer in Counters) buffer.Release();
    }
}
