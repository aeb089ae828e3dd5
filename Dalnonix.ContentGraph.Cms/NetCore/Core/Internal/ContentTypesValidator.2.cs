/*
 * Collects, for every property name, which content types declare it and with what type, then
 * reports names that occur with more than one distinct type. AddContentType must be called once
 * per content type before ValidateContentTypes. Adding the same type name twice throws. Warnings
 * go both to the local ILogger and through ILoggingSender, and only when the flag passed to
 * ValidateContentTypes is true. Collected state is never cleared, so one instance covers one
 * validation pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    /// <summary>
    /// One record per occurrence of a property name in a content type.
    /// </summary>
    internal class PropertyValidationInfo
    {
        public string ContentTypeName { get; set; }
        public string PropertyTypeName { get; set; }
    }

    internal class ContentTypesValidator
    {
        private readonly ILoggingSender _logSender;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards against adding the same content type name twice.
        /// </summary>
        private HashSet<string> _validatedContentTypeNames = new HashSet<string>();
        /// <summary>
        /// Maps a property name to all of its occurrences. Default string keys are case-sensitive,
        /// so "Title" and "title" are tracked separately.
        /// </summary>
        private Dictionary<string, List<PropertyValidationInfo>> _propertyMap = new Dictionary<string, List<PropertyValidationInfo>>();

        public ContentTypesValidator(ILoggingSender logSender, ILogger logger)
        {
            _logSender = logSender;
            _logger = logger;
        }

        /// <summary>
        /// The duplicate check runs before anything is recorded, so a rejected type leaves the map
        /// unchanged.
        /// </summary>
        public void AddContentType(Dalnonix.ContentGraph.Cms.Models.Internal.ContentTypeMetadata contentTypeMetaData)
        {
            var contentTypeName = contentTypeMetaData.Name;
            if (_validatedContentTypeNames.Contains(contentTypeName))
            {
                throw new InvalidOperationException($"Content type {contentTypeName} has already been added to ContentTypesValidator before."); // Not likely this would happene
            }

            _validatedContentTypeNames.Add(contentTypeName);

            contentTypeMetaData.Properties.ForEach(propertyMetadata =>
            {
                var propertyName = propertyMetadata.Name;
                if (!_propertyMap.ContainsKey(propertyName))
                {
                    _propertyMap[propertyName] = new List<PropertyValidationInfo>();
                }

                // Occurrences are appended, so a name declared in several content types collects
                // one entry per type.
                _propertyMap[propertyName].Add(new PropertyValidationInfo()
                {
                    ContentTypeName = contentTypeName,
                    PropertyTypeName = propertyMetadata.Type
                });
            });
        }

        /// <summary>
        /// With warningDiffType false the map is still scanned, but nothing is logged.
        /// </summary>
        public void ValidateContentTypes(bool warningDiffType)
        {
            WarnAboutFieldsWithSameNameButDifferentTypes(warningDiffType);
        }

        private void WarnAboutFieldsWithSameNameButDifferentTypes(bool warningDiffType)
        {
            foreach (var propertyName in _propertyMap.Keys)
            {
                var propValidationInfos = _propertyMap[propertyName];
                // Example: Title is String in A, String in B and Int32 in C; the distinct types
                // are String and Int32, a count of 2, so Title is reported.
                var types = propValidationInfos.Select(i => i.PropertyTypeName).Distinct().ToList();
                // A count of 1 means every occurrence agrees. Zero cannot occur, because each key
                // gets at least one entry when it is created.
                if (types.Count() != 1)
                {
                    if (warningDiffType)
                    {
                        WriteLocalLogsForPropsWithSameNameAndDiffTypes(propertyName, types, propValidationInfos);
                        WriteLogsToDorreRenForPropsWithSameNameAndDiffTypes(propValidationInfos, propertyName);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one message with all occurrences ordered by property type name. For the example
        /// above it yields "C (type Int32),A (type String),B (type String)"; A stays before B
        /// because OrderBy is stable.
        /// </summary>
        private void WriteLogsToDorreRenForPropsWithSameNameAndDiffTypes(List<PropertyValidationInfo> propValidationInfos, string propertyName)
        {
            var contentTypeNames = string.Join(",", propValidationInfos.OrderBy(i => i.PropertyTypeName)
                .Select(i => $"{i.ContentTypeName} (type {i.PropertyTypeName})"));
            // Sent with type ContentMappingWarning, an empty third argument and level Warning.
            _logSender.Send(LoggingType.ContentMappingWarning, "Properties with same name \"" + propertyName + "\" are in types: " + contentTypeNames, 
                "", LoggingLevel.Warning);
        }

        /// <summary>
        /// Writes three header lines, then one tab-indented line per occurrence in the same order
        /// as the sent message.
        /// </summary>
        private void WriteLocalLogsForPropsWithSameNameAndDiffTypes(string propertyName, List<string> propertyTypes, List<PropertyValidationInfo> propValidationInfos)
        {
            _logger.Warning("Properties with same name \"" + propertyName + "\" are of different types: ");
            _logger.Warning("- Types: " + string.Join(",", propertyTypes));
            _logger.Warning("- Content types:"); 

            propValidationInfos.OrderBy(i => i.PropertyTypeName)
                .Select(i => $"\t\t{i.ContentTypeName} (type {i.PropertyTypeName})")
                .ToList()
                .ForEach(msg => _logger.Warning(msg));
        }
    }
}
