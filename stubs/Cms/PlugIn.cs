// Stand-in for the CMS host program: the EPiServer.PlugIn types that the module calls.
namespace EPiServer.PlugIn;

[AttributeUsage(AttributeTargets.Class)]
public class ScheduledPlugInAttribute : Attribute
{
    public string GUID { get; set; }

    public string DisplayName { get; set; }

    public string Description { get; set; }

    public bool DefaultEnabled { get; set; }

    public ScheduledIntervalType IntervalType { get; set; }

    public int IntervalLength { get; set; }

    public bool Restartable { get; set; }
}

public enum ScheduledIntervalType { None, Minutes, Hours, Days, Weeks, Months, Years }
