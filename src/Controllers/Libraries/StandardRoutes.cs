/*
 * Route template constants shared by the library controllers. Names in braces are route parameters
 * that bind to action arguments with the same name. For example,
 * "contentitems/{contentItemId}/download" turns "contentitems/42/download" into contentItemId
 * "42".
 */
namespace Alessandria.Controllers.Libraries
{
    static class StandardRoutes
    {
        public const string Recent = "recent";
        public const string Search = "search";
        public const string Statistics = "statistics";
        public const string Authors = "authors";
        public const string BasePaths = "basepaths";
        /// <summary>
        /// Binds itemId and deviceId, the same argument names used by AddToDevice and
        /// RemoveFromDevice.
        /// </summary>
        public const string ToDevice = "{itemId}/toDevice/{deviceId}";

        public const string ForceMetadataInspection = "forcemetadatainspection";
        public const string AddDirectDownload = "directdownloads";

        #region CONTENTS
        public const string ContentItemsList = "contentitems";
        public const string ContentItemDetails = "contentitems/{contentItemId}";
        /// <summary>
        /// Uses the same template as ContentItemDetails, so the two actions must differ by HTTP
        /// method or routing finds two matches.
        /// </summary>
        public const string ContentItemRemove = "contentitems/{contentItemId}";
        public const string ContentItemClearCache = "contentitems/{contentItemId}/cache";
        public const string ContentItemForceMetadataInspection = "contentitems/{contentItemId}/forcemetadatainspection";

        /// <summary>
        /// For example, "contentitems/42/completed/true" supplies completed = true for
        /// ContentItemMarkAs.
        /// </summary>
        public const string ContentItemMarkAs = "contentitems/{contentItemId}/completed/{completed}";
        public const string ContentItemUpdateProperty = "contentitems/{contentItemId}/properties/{fieldName}";
        /// <summary>
        /// {newBasePath} covers a single path segment, so a raw value containing '/' spans more
        /// segments and does not match.
        /// </summary>
        public const string ContentItemMoveToBasePath = "contentitems/{contentItemId}/basepath/{newBasePath}";

        public const string ContentItemDownload = "contentitems/{contentItemId}/download";
        public const string ContentItemGetShareLink = "contentitems/{contentItemId}/sharelink";
        #endregion

        #region CONTAINERS

        public const string ContainerItemsList = "containeritems";
        public const string ContainerItemDetails = "containeritems/{containerItemId}";
        /// <summary>
        /// Uses the same template as ContainerItemDetails, so the HTTP method must tell the two
        /// apart.
        /// </summary>
        public const string ContainerItemRemove = "containeritems/{containerItemId}";
        public const string ContainerItemForceMetadataInspection = "containeritems/{containerItemId}/forcemetadatainspection";

        public const string ContainerItemMarkAs = "containeritems/{containerItemId}/completed/{completed}";
        public const string ContainerItemUpdateProperty = "containeritems/{containerItemId}/properties/{fieldName}";
        public const string ContainerItemMoveToBasePath = "containeritems/{containerItemId}/basepath/{newBasePath}";
        #endregion
    }
}
