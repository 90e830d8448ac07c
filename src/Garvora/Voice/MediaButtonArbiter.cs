namespace Garvora.Voice;

/// <summary>Hands the media Play/Pause key to one holder at a time: the one with the highest
/// priority (the latest of equals) gets it, the one it replaces is revoked.</summary>
public sealed class MediaButtonArbiter
{
    public interface IHolder
    {
        void OnGranted();
        void OnRevoked();
    }

    public static MediaButtonArbiter Shared { get; } = new();

    private readonly Lock _gate = new();
    private readonly List<(IHolder Holder, int Priority)> _holders = [];
    private IHolder? _granted;

    public void Acquire(IHolder holder, int priority)
    {
        lock (_gate)
        {
            _holders.RemoveAll(h => ReferenceEquals(h.Holder, holder));
            _holders.Add((holder, priority));
            Regrant();
        }
    }

    public void Release(IHolder holder)
    {
        lock (_gate)
        {
            _holders.RemoveAll(h => ReferenceEquals(h.Holder, holder));
            if (ReferenceEquals(_granted, holder)) { _granted = null; holder.OnRevoked(); }
            Regrant();
        }
    }

    private void Regrant()
    {
        var top = _holders.Count == 0 ? null : _holders.OrderBy(h => h.Priority).Last().Holder;
        if (ReferenceEquals(top, _granted)) return;
        _granted?.OnRevoked();
        _granted = top;
        top?.OnGranted();
    }
}
