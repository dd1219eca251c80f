/*
 * Lets an item expose its child content items as a settable ContextList.
 */
namespace Alessandria.Models.Context.BaseItems
{
    public interface IContainerItemOfT<TContentItem> where TContentItem : ContentItem
    {
        public ContextList<TContentItem> ContentItems { get; set; }
    }
}
