/*
 * Keeps an ordered, in-memory list of models matched by Id, giving any item without an Id a new
 * Nanoid and setting each added item's Parent to the list's parent. Calls that change the backing
 * list take _lock, while reads and enumeration go to the list without it. Load replaces the list
 * with the contents of a JSON file. PersisitIfDifferent serializes under the lock and rewrites the
 * file only when the new text's hash differs from the hash of the file's current text.
 */
using System.Text.Json;
using Cloud.Dralenex.Shared.Shared.Helpers;
using NanoidDotNet;

namespace Alessandria.Models.Context;

public class ContextList<T> : ContextList, IList<T> where T : BaseModel
{
    protected List<T> _list = new();
    private BaseModel? _parent;
    private string? _lastHash;

    public BaseModel? Parent
    {
        get => _parent;
        // Setting the parent also re-parents every item already held, so the list and its items
        // keep the same parent.
        set
        {
            _parent = value;
            foreach (var model in _list)
            {
                model.Parent = _parent;
            }
        }
    }

    public int Count => _list.Count;
    public bool IsReadOnly => false;
    public T this[int index]
    {
        get => _list[index];
        set => throw new InvalidOperationException(
            "Accessing a ContextItem by index for write is not yet supported.");
    }

    public virtual void Add(T item)
    {
        // A null or empty Id gets a fresh Nanoid, and an existing Id is kept as is; duplicate Ids
        // are not checked.
        if(string.IsNullOrEmpty(item.Id))
            item.Id = Nanoid.Generate();

        item.Parent = Parent;
        using (_lock.EnterScope())
            _list.Add(item);
    }

    public virtual void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            Add(item);
        }
    }

    public T? FindById(string id)
    {
        return this.FirstOrDefault(o => o.Id == id);
    }

    /// <summary>
    /// Replaces the first item with the same Id. An unknown Id changes nothing, and an empty Id
    /// throws.
    /// </summary>
    public virtual void Update(T item)
    {
        if(string.IsNullOrEmpty(item.Id))
            throw new ArgumentException(nameof(item.Id));

        var index = _list.FindIndex(o => o.Id == item?.Id);
        if(index != -1)
        {
            item.Parent = Parent;
            using (_lock.EnterScope())
                _list[index] = item;
        }
    }

    public virtual void RemoveById(string id)
    {
        Remove(FindById(id));
    }

    /// <summary>
    /// Matching is by Id, not by reference. A null item, as RemoveById passes for an unknown id,
    /// removes only an item whose Id is null.
    /// </summary>
    public void Remove(T item)
    {
        var index = _list.FindIndex(o => o.Id == item?.Id);
        if(index != -1)
            using (_lock.EnterScope())
                _list.RemoveAt(index);
    }

    public int IndexOf(T item)
    {
        return _list.IndexOf(item);
    }

    /// <summary>
    /// Unlike Add, the item is inserted without an Id or Parent being assigned.
    /// </summary>
    public virtual void Insert(int index, T item)
    {
        using (_lock.EnterScope())
            _list.Insert(index, item);
    }

    public void RemoveAt(int index)
    {
        var item = _list[index];
        using (_lock.EnterScope())
            _list.RemoveAt(index);
    }

    public void Clear()
    {
        using (_lock.EnterScope())
            _list.Clear();
    }

    /// <summary>
    /// Compares by Id, while IndexOf uses the list's own equality check.
    /// </summary>
    public bool Contains(T item)
    {
        return _list.Any(o => o.Id == item.Id);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        _list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Calls made through ICollection&lt;T&gt; throw, so callers must use the public Remove.
    /// </summary>
    bool ICollection<T>.Remove(T item)
    {
        throw new NotImplementedException("Use void Remove(T item) instead;");
    }

    public IEnumerator<T> GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    public ContextList()
    {
    }

    public ContextList(BaseModel parent, IEnumerable<T> from)
    {
        Parent = parent;
        foreach (T item in from)
        {
            Add(item);
        }
    }

    public override void Load(string path)
    {
        using var stream = File.OpenRead(path);
        // Replaces the whole list, so items loaded here do not have Parent set.
        _list = JsonSerializer.Deserialize<List<T>>(stream, _serializerOptions);
        _lastHash = StreamHelper.Hash(stream);
    }

    public override void PersisitIfDifferent(string path)
    {
        // A missing file gives a null hash and is compared like any other value.
        var currentHash = File.Exists(path)
            ? StringHelper.Hash(File.ReadAllText(path))
            : null;

        string output;
        using (_lock.EnterScope())
            output = JsonSerializer.Serialize(_list, _serializerOptions);
        var outputHash = StringHelper.Hash(output);

        if(currentHash != outputHash)
        {
            File.WriteAllText(path, output);
            _lastHash = outputHash;
        }
    }
}
