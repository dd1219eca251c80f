/*
 * Adds operations for container items on top of the content-item contract. Each container member
 * mirrors the content member of the same name but takes a containerItemId.
 */
using Alessandria.Models;
using Alessandria.Models.Context.BaseItems;
using System.Text.Json;

namespace Alessandria.Controllers.Libraries
{
    public interface ILibraryControllerWithContainers<TContainer, TContent> : ILibraryControllerWithoutContainers<TContent> where TContainer : BaseItem where TContent : BaseItem
    {
        #region CONTAINERS
        Pageable<TContainer> ContainerItemsList(GetElementsParameters parameters);
        TContainer ContainerItemDetails(string containerItemId);
        void ContainerItemRemove(string containerItemId);
        /// <summary>
        /// Returns a Task, unlike the other container members, so the inspection can be awaited.
        /// </summary>
        Task ContainerItemForceMetadataInspection(string containerItemId);

        void ContainerItemMarkAs(string containerItemId, bool completed);
        /// <summary>
        /// JsonElement lets the new value be any JSON kind, such as a string, number, object or
        /// array.
        /// </summary>
        void ContainerItemUpdateProperty(string containerItemId, string fieldName, JsonElement newValue);
        void ContainerItemMoveToBasePath(string containerItemId, string newBasePath);
        #endregion
    }
}
