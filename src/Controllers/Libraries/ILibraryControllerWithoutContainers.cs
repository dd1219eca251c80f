/*
 * Adds per-item operations to ILibraryController for a single content type. These are paged
 * listing, details, removal, metadata re-inspection, marking as completed, property updates,
 * moving to another base path, download and share links.
 */
using Alessandria.Models;
using Alessandria.Models.Context.BaseItems;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Alessandria.Controllers.Libraries
{
    public interface ILibraryControllerWithoutContainers<TContent> : ILibraryController<TContent> where TContent : BaseItem
    {
        #region CONTENTS
        /// <summary>
        /// The parameters choose which page of content items comes back inside the Pageable.
        /// </summary>
        Pageable<TContent> ContentItemsList(GetElementsParameters parameters);
        TContent ContentItemDetails(string contentItemId);
        void ContentItemRemove(string contentItemId);
        Task ContentItemForceMetadataInspection(string contentItemId);

        void ContentItemMarkAs(string contentItemId, bool completed);
        void ContentItemUpdateProperty(string contentItemId, string fieldName, JsonElement newValue);
        void ContentItemMoveToBasePath(string contentItemId, string newBasePath);
        /// <summary>
        /// Unlike the other members, this returns an ASP.NET Core MVC result that serves the file
        /// from disk.
        /// </summary>
        PhysicalFileResult ContentItemDownload(string contentItemId);

        /// <summary>
        /// Returns the share-route (eg: /media/func/dl/basePath/path) of the given content.
        /// </summary>
        string ContentItemGetShareLink(string contentItemId);
        #endregion
    }
}
