/*
 * Collects the property names and property types of each content type passed in, then reports
 * names declared with more than one distinct type. AddContentType is called once per content type
 * before ValidateContentTypes. The registries are never cleared, so adding the same type name
 * twice throws. When reporting is enabled, each conflict goes to three places: the running
 * indexing job's context as content-type warnings, the local logger, and the logging sender.
 */
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

/// <summary>
/// One occurrence of a property: the content type declaring it and the type name of that property.
/// </summary>
internal sealed class PropertyValidationInfo
{
    public string ContentTypeName { get; set; }

    public string PropertyTypeName { get; set; }
}

internal sealed class ContentTypesValidator : IContentTypesValidator
{
    private readonly ILoggingSender _logSender;
    private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ILogger<ContentTypesValidator> _logger;

    // A registry of content types added to the validator
    private readonly HashSet<string> _validatedContentTypeNames = [];

    // A registry of all properties and their content types and property types.
    // Key: property name
    // Value: A list of content types and property types containing the property
    private readonly Dictionary<string, List<PropertyValidationInfo>> _propertyMap = [];

    public ContentTypesValidator(
        ILoggingSender logSender,
        IGraphSynchronizationContextAccessor synchronizationContextAccessor,
        IContentTypeRepository contentTypeRepository,
        ILogger<ContentTypesValidator> logger)
    {
        _logSender = logSender;
        _synchronizationContextAccessor = synchronizationContextAccessor;
        _contentTypeRepository = contentTypeRepository;
        _logger = logger;
    }

    public void AddContentType(ContentTypeMetadata contentTypeMetaData)
    {
        var contentTypeName = contentTypeMetaData.Name;

        // If a validator ever validates the same content type twice, then something is wrong
        if (!_validatedContentTypeNames.Add(contentTypeName))
        {
            throw new InvalidOperationException(
                $"Content type {contentTypeName} has already been added to {nameof(ContentTypesValidator)} before.");
        }

        foreach (var propertyMetadata in contentTypeMetaData.Properties)
        {
            var propertyName = propertyMetadata.Name;

            if (!_propertyMap.ContainsKey(propertyName))
            {
                // An empty list is created the first time a name is seen. Names compare
                // case-sensitively, since the dictionary uses the default comparer.
                _propertyMap[propertyName] = [];
            }

            _propertyMap[propertyName].Add(
                new PropertyValidationInfo { ContentTypeName = contentTypeName, PropertyTypeName = propertyMetadata.Type });
        }
    }

    /// <summary>
    /// The flag decides whether conflicts are reported at all. With false, the map is only
    /// iterated.
    /// </summary>
    public void ValidateContentTypes(bool warningDiffType)
    {
        WarnAboutFieldsWithSameNameButDifferentTypes(warningDiffType);
    }

    private void WarnAboutFieldsWithSameNameButDifferentTypes(bool warningDiffType)
    {
        // Check if a property with the same name is declared multiple times and with different types
        foreach (var propertyName in _propertyMap.Keys)
        {
            var infos = _propertyMap[propertyName];
            // Example: Title as String on ArticlePage and NewsPage but as Number on StartPage
            // gives two distinct types, so Title is reported. A name with one type everywhere is
            // skipped.
            var propertyTypes = infos.Select(i => i.PropertyTypeName).Distinct().ToList();

            // property appears in multiple types but with different type (text, number, array, object etc.)
            if (propertyTypes.Count != 1)
            {
                if (!warningDiffType)
                {
                    // Without logging warning/error, users can´t check their data
                    continue;
                }

                // The indexing context gets one warning per occurrence, while each logger gets one
                // message per property name.
                WriteLogsToIndexingContext(propertyName, infos);

                WriteLocalLogsForPropsWithSameNameAndDiffTypes(propertyName, propertyTypes, infos);

                WriteLogsToOptiGraphForPropsWithSameNameAndDiffTypes(infos, propertyName);
            }
        }
    }

    private void WriteLogsToOptiGraphForPropsWithSameNameAndDiffTypes(
        List<PropertyValidationInfo> propValidationInfos,
        string propertyName)
    {
        // Ordering by property type groups occurrences of the same type, for example "StartPage
        // (type Number),ArticlePage (type String),NewsPage (type String)".
        var contentTypesString = string.Join(
            ",",
            propValidationInfos.OrderBy(i => i.PropertyTypeName)
                .Select(i => i.ContentTypeName + " (type " + i.PropertyTypeName + ")"));
        _logSender.Send(
            Dalnonix.Query.Base.LoggingType.Index,
            $"Properties with same name \"{propertyName}\" are in types: " + contentTypesString,
            "",
            Dalnonix.Query.Base.LoggingLevel.Warning);
    }

    private void WriteLogsToIndexingContext(string propertyName, List<PropertyValidationInfo> propValidationInfos)
    {
        var indexingContext = _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>();

        // Context is not set if indexing job is not running
        if (indexingContext is null)
        {
            return;
        }

        foreach (var info in propValidationInfos.OrderBy(i => i.PropertyTypeName))
        {
            // If the content type can't be loaded by name, a new ContentType carrying only the
            // name is used so the warning is still recorded.
            var ct = _contentTypeRepository.Load(info.ContentTypeName) ?? new ContentType { Name = info.ContentTypeName };

            // Logged at Warning so the detection is visible to end users
            indexingContext.AddContentTypeWarning(
                ct,
                GraphSynchronizationErrorType.Warning,
                $"Property \"{propertyName}\" skipped since it exists on multiple content types but of different type. Enable 'PreventFieldCollision' option, use a unique name on each type, or change them to the same type");
        }
    }

    private void WriteLocalLogsForPropsWithSameNameAndDiffTypes(
        string propertyName,
        List<string> propertyTypes,
        List<PropertyValidationInfo> propValidationInfos)
    {
        // Returns early when warnings would be discarded by the logger.
        if (!_logger.IsEnabled(LogLevel.Warning))
        {
            return;
        }
        var contentTypesString = propValidationInfos
            .OrderBy(i => i.PropertyTypeName)
            .Select(i => i.ContentTypeName + " (type " + i.PropertyTypeName + ")");

        _logger.PropsWithSameNameAndDiffTypes(propertyName, propertyTypes, contentTypesString);
    }
}

internal static partial class ContentTypesValidatorLoggingExtensions
{
    /// <summary>
    /// A source-generated logging method. The property types and content type lists are passed as
    /// structured values.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Properties with same name \"{PropertyName}\" are of different types. Types: {PropertyTypes}. Content types: {ContentTypes}")]
    public static partial void PropsWithSameNameAndDiffTypes(
        this ILogger logger,
        string propertyName,
        List<string> propertyTypes,
        IEnumerable<string> contentTypes);
}
