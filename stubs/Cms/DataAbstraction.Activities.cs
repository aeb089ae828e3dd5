// Stand-in for the CMS host program: the EPiServer.DataAbstraction.Activities types that the module calls.
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction.Activities;

/// <summary>One entry of the change log: its id, when and by whom, and its kind.</summary>
public class Activity
{
    public long ID { get; set; }
    public string ActivityType { get; set; }
    public int Action { get; set; }
    public DateTime Created { get; set; }
    public string ChangedBy { get; set; }
}

/// <summary>The change log's actions; the module's services name some in two forms, which stand for one action.</summary>
public enum ContentActionType
{
    None, Create, Save, CheckOut, CheckIn, RequestApproval, Reject, Publish, Schedule, Move, Delete, DeleteLanguage, DeleteVersion, DeletedItems,
    Created = Create, CheckedOut = Save, CheckedIn = CheckIn, RequestedApproval = RequestApproval, Rejected = Reject, Published = Publish,
    DelayedPublish = Schedule, Moved = Move, Deleted = Delete
}

public class ContentActivity : Activity
{
    public ContentActivity() { ActivityType = "Content"; }
    public ContentActionType ActionType { get => (ContentActionType)Action; set => Action = (int)value; }
    public ContentReference ContentLink { get; set; }
    public Guid ContentGuid { get; set; }
    public CultureInfo Language { get; set; }
}

public class ContentPublishActivity : ContentActivity
{
    public VersionStatus? PreviousStatus { get; set; }
}

public class ContentMoveActivity : ContentActivity
{
    public ContentReference OldParent { get; set; }
    public ContentReference NewParent { get; set; }
}

public class ContentDeleteActivity : ContentActivity { }

public class ContentDeleteLanguageActivity : ContentActivity { }

public class ContentDeleteVersionActivity : ContentActivity { }

public class ContentDeletedItemsActivity : ContentActivity
{
    public IEnumerable<Guid> DeletedIdentities { get; set; } = [];
}

public class ContentTypeActivity : Activity
{
    public ContentTypeActivity() { ActivityType = "ContentType"; }
    public string Name { get; set; }
}

public enum ActivityOrder { ByID, OldestFirst, Descending }

public class ActivityQuery
{
    public long? FromActivity { get; set; }
    public DateTime? CreatedAfter { get; set; }
    public DateTime? CreatedBefore { get; set; }
    public string ActivityType { get; set; }
    public ActivityOrder Order { get; set; }
    public int MaxResults { get; set; } = 100;
}

public class ActivityOptions
{
    public bool TrackContentSaveEvents { get; set; }
}

public interface IActivityQueryService
{
    Task<IEnumerable<Activity>> ListActivitiesAsync(ActivityQuery query);
}

public interface IActivityRepository
{
    Task<long> SaveAsync(Activity activity);
}

/// <summary>Keeps the change log from being truncated past an activity id or date.</summary>
public interface ITruncateRestriction
{
    long? ActivityId { get; }
    DateTime? ActivityDate { get; }
}

/// <summary>The change log, kept in memory: activities get increasing ids as they are saved.</summary>
internal sealed class ActivityLog : IActivityQueryService, IActivityRepository
{
    private readonly List<Activity> _activities = [];

    public Task<long> SaveAsync(Activity activity)
    {
        lock (_activities)
        {
            // Ids here start at 1 for each new log and follow the list's length, while the CMS
            // keeps its change log in its database and takes ids from there.
            activity.ID = _activities.Count + 1;
            if (activity.Created == default) activity.Created = DateTime.UtcNow;
            _activities.Add(activity);
            return Task.FromResult(activity.ID);
        }
    }

    public Task<IEnumerable<Activity>> ListActivitiesAsync(ActivityQuery query)
    {
        lock (_activities)
        {
            var list = _activities.Where(a => (query.FromActivity == null || a.ID >= query.FromActivity)
                && (query.CreatedAfter == null || a.Created > query.CreatedAfter)
                && (query.CreatedBefore == null || a.Created < query.CreatedBefore)
                && (query.ActivityType == null || a.ActivityType == query.ActivityType));
            list = query.Order == ActivityOrder.Descending ? list.OrderByDescending(a => a.ID) : list.OrderBy(a => a.ID);
            return Task.FromResult<IEnumerable<Activity>>(list.Take(query.MaxResults).ToList());
        }
    }
}
