/*
 * Declares opening, closing and an open-state check for an item browser.
 */
namespace VisualItemSpawner.UI
{
    public interface IItemBrowser
    {
        void Open();
        void Close();
        bool IsOpen { get; }
    }
}
