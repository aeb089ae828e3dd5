// Stand-in for the CMS host program: the EPiServer.Shell.UI.Messaging.Internal types that the module calls.
namespace EPiServer.Shell.UI.Messaging.Internal;

public class PushMessage
{
    public PushMessage(string topic, object data, IEnumerable<string> recipients)
    {
        Topic = topic;
        Data = data;
        Recipients = recipients?.ToList() ?? [];
    }

    public string Topic { get; }
    public object Data { get; }
    public IReadOnlyList<string> Recipients { get; }
}

/// <summary>Sends messages to edit-interface users; the stand-in keeps the sent messages.</summary>
public class PushMessenger
{
    private readonly List<PushMessage> _sent = [];

    public IReadOnlyList<PushMessage> Sent { get { lock (_sent) return _sent.ToList(); } }

    public virtual Task SendAsync(PushMessage message)
    {
        lock (_sent) _sent.Add(message);
        return Task.CompletedTask;
    }
}
