/*
 * Contract for keying an item as a string and comparing two items for sameness.
 */
namespace ZalraRia.Magpie.Items;

public interface IItemIdentityKey<T>
{
    string Key(T item);

    bool Same(T left, T right);
}
