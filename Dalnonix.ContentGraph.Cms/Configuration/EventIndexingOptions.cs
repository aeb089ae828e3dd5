/*
 * Holds the event-driven indexing settings, bound as options, together with the enum and built-in
 * type lists that choose which referencing property types trigger reindexing. When
 * ReferenceTypesToReIndex is left empty, PostConfigureReferencingTypes fills it from
 * ReferencingPropertyTypesInstances according to IndexReferencingContent. MakeSame copies another
 * instance's values onto this one and returns this one.
 */
using EPiServer.SpecializedProperties;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    [Options]
    public class EventIndexingOptions
    {
        public bool Enable { get; set; } = true;

        public bool SyncContentsInParallelTaskAndForget { get; set; } = true;

        public bool SyncContentTypesOnInit { get; set; } = false;

        /// <summary>
        /// When not configured this is All, because All is the enum's first member.
        /// </summary>
        public ReferencingPropertyTypes IndexReferencingContent { get; set; }

        public IList<Type> ReferenceTypesToReIndex { get; set; } = new List<Type>();

        public int MaxWorkers { get; set; } = 5;

        public int MaxBatchSize { get; set; } = 100;

        /// <summary>
        /// Makes the current options instance the same as the source options instance deeply, including ReferenceTypesToReIndex
        /// </summary>
        public EventIndexingOptions MakeSame(EventIndexingOptions source)
        {
            Enable = source.Enable;
            SyncContentTypesOnInit = source.SyncContentTypesOnInit;
            SyncContentsInParallelTaskAndForget = source.SyncContentsInParallelTaskAndForget;
            IndexReferencingContent = source.IndexReferencingContent;
            // The list is copied so later changes to the source list do not affect this instance;
            // the Type objects inside are shared.
            ReferenceTypesToReIndex = new List<Type>(source.ReferenceTypesToReIndex);
            MaxWorkers = source.MaxWorkers;
            MaxBatchSize = source.MaxBatchSize;

            return this;
        }
    }

    public enum ReferencingPropertyTypes
    {
        All,
        None,
        Inlined
    }

    /// <summary>
    /// Each getter builds a new list on every read, so a caller can change the result without
    /// affecting later reads. All is an empty list, and None holds only the NoReferencingProperty
    /// marker type.
    /// </summary>
    internal static class ReferencingPropertyTypesInstances
    {
        public static List<Type> All { get { return new List<Type>(); } }
        public static List<Type> None { get { return [typeof(NoReferencingProperty)]; } }
        /// <summary>
        /// Inlined lists the content area property type and the content area item property type.
        /// </summary>
        public static List<Type> Inlined
        {
            get
            {
                return
                [
                    typeof(PropertyContentArea),
                    typeof(PropertyContentAreaItem)
                ];
            }
        }
    }
}
