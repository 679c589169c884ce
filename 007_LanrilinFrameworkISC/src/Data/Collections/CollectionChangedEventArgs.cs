/*
 * Defines three event-argument classes that describe a change to a partitioned collection: a
 * cancelable one for a local change that is about to happen, and two for a change that has
 * happened. Each public constructor sets the operation and stores the affected item as NewItem,
 * OldItem or both. Each also throws WrongCollectionArgumentsException for operation kinds that
 * don't match its argument shape. Authorship metadata comes either from explicit arguments or from
 * the item cast to IAuthoredItem, and author names are cut at their last '@'. The two Local
 * classes also keep the text after that cut in an internal Relevance value.
 */
using System;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Data.Collections
{
  /// <summary>
  /// Inherits the Cancel flag from CancelEventArgs so handlers can set it. Unlike the two changed
  /// classes, its two-item constructors refuse Reset as well as Remove.
  /// </summary>
  public class LocalCollectionChangingEventArgs<T> : System.ComponentModel.CancelEventArgs
  {
    public LocalCollectionOperations Operation { get; private set; }
    public T NewItem { get; private set; }
    public T OldItem { get; private set; }

    /// <summary>
    /// Partition and the authorship values have internal setters, so code in this assembly can
    /// overwrite them after construction.
    /// </summary>
    public string Partition { get; internal set; }
    public DateTime Created { get; internal set; }
    public string CreatedBy { get; internal set; }
    public DateTime LastUpdated { get; internal set; }
    public string LastUpdatedBy { get; internal set; }
    public int Changes { get; internal set; }

    /// <summary>
    /// Holds what follows the trimmed name in the raw lastUpdatedBy. For example, "u1@hostA" gives
    /// LastUpdatedBy "u1" and Relevance "hostA", and "u1@a@hostA" gives "u1@a" and "hostA". A value
    /// with no '@' yields the whole value, and null yields an empty string.
    /// </summary>
    internal string Relevance { get; set; }

    private LocalCollectionChangingEventArgs(DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
    {
      // A missing creator falls back to the last updater before trimming, so CreatedBy is null
      // only when both arguments are null.
      createdBy = createdBy ?? lastUpdatedBy;
      Created = created;
      // Keeps the part before the last '@', so "u1@hostA" becomes "u1". Names without '@' pass
      // through unchanged.
      CreatedBy = createdBy != null && createdBy.Contains("@") ? createdBy.Remove(createdBy.LastIndexOf('@')) : createdBy;
      LastUpdated = lastUpdated;
      LastUpdatedBy = lastUpdatedBy != null && lastUpdatedBy.Contains("@") ? lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')) : lastUpdatedBy;
      Changes = changes;
      // Built from the raw argument, not the trimmed property, by deleting the trimmed name
      // followed by '@'.
      Relevance = lastUpdatedBy != null ? lastUpdatedBy.Replace(LastUpdatedBy + "@", "") : "";
    }

    /// <summary>
    /// Pulls metadata from the item. The cast throws InvalidCastException when the value isn't an
    /// IAuthoredItem, and a null item fails with NullReferenceException on the first property read.
    /// </summary>
    private LocalCollectionChangingEventArgs(IAuthoredItem changedItem) : this(changedItem.Created, changedItem.CreatedBy, changedItem.LastUpdated, changedItem.LastUpdatedBy, changedItem.Changes) { }
    /// <summary>
    /// Reset-only constructor. It doesn't chain to the metadata constructor, so Created and
    /// LastUpdated stay default(DateTime), CreatedBy stays null and Changes stays 0. Any other
    /// operation throws, but only after the fields have been set.
    /// </summary>
    public LocalCollectionChangingEventArgs(string partition, LocalCollectionOperations operation, string lastUpdatedBy = null)
    {
      Partition = partition;
      Operation = operation;

      LastUpdatedBy = lastUpdatedBy != null && lastUpdatedBy.Contains("@") ? lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')) : lastUpdatedBy;
      Relevance = lastUpdatedBy != null ? lastUpdatedBy.Replace(LastUpdatedBy + "@", "") : "";

      if (operation != LocalCollectionOperations.Reset)
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Single-item form: Remove stores the item as OldItem, Add stores it as NewItem, and every
    /// other operation throws. Metadata is read from the item itself.
    /// </summary>
    public LocalCollectionChangingEventArgs(string partition, LocalCollectionOperations operation, T changedItem) : this((IAuthoredItem)changedItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation == LocalCollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == LocalCollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Same operation rules as the item-based form, but metadata comes from explicit arguments, so
    /// the item need not implement IAuthoredItem and may be null.
    /// </summary>
    public LocalCollectionChangingEventArgs(string partition, LocalCollectionOperations operation, T changedItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
        : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
    {
      Operation = operation;
      Partition = partition;

      if (operation == LocalCollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == LocalCollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Two-item form for operations other than Remove and Reset. Metadata is read from newItem
    /// only, so newItem must be a non-null IAuthoredItem, while oldItem is stored as given.
    /// </summary>
    public LocalCollectionChangingEventArgs(string partition, LocalCollectionOperations operation, T newItem, T oldItem) : this((IAuthoredItem)newItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation != LocalCollectionOperations.Remove && operation != LocalCollectionOperations.Reset)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Explicit-metadata variant of the two-item form with the same rejected operations; neither
    /// item is cast.
    /// </summary>
    public LocalCollectionChangingEventArgs(string partition, LocalCollectionOperations operation, T newItem, T oldItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
        : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
    {
      Operation = operation;
      Partition = partition;

      if (operation != LocalCollectionOperations.Remove && operation != LocalCollectionOperations.Reset)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
  }

  /// <summary>
  /// Notification for a completed change. It has no Changes count, no Relevance and no creator
  /// fallback, so a null createdBy stays null.
  /// </summary>
  public class CollectionChangedEventArgs<T> : EventArgs
  {
    public CollectionOperations Operation { get; private set; }
    public T NewItem { get; private set; }
    public T OldItem { get; private set; }

    public string Partition { get; internal set; }
    public DateTime Created { get; internal set; }
    public string CreatedBy { get; internal set; }
    public DateTime LastUpdated { get; internal set; }
    public string LastUpdatedBy { get; internal set; }

    private CollectionChangedEventArgs(DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy)
    {
      Created = created;
      CreatedBy = createdBy != null && createdBy.Contains("@") ? createdBy.Remove(createdBy.LastIndexOf('@')) : createdBy;
      LastUpdated = lastUpdated;
      LastUpdatedBy = lastUpdatedBy != null && lastUpdatedBy.Contains("@") ? lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')) : lastUpdatedBy;
    }
    /// <summary>
    /// Reads the item directly instead of chaining, with the same trimming; the cast and null rules
    /// of the item-based constructors apply.
    /// </summary>
    private CollectionChangedEventArgs(IAuthoredItem changedItem)
    {
      Created = changedItem.Created;
      CreatedBy = changedItem.CreatedBy != null && changedItem.CreatedBy.Contains("@") ? changedItem.CreatedBy.Remove(changedItem.CreatedBy.LastIndexOf('@')) : changedItem.CreatedBy;
      LastUpdated = changedItem.LastUpdated;
      LastUpdatedBy = changedItem.LastUpdatedBy != null && changedItem.LastUpdatedBy.Contains("@") ? changedItem.LastUpdatedBy.Remove(changedItem.LastUpdatedBy.LastIndexOf('@')) : changedItem.LastUpdatedBy;
    }

    /// <summary>
    /// Reset-only and takes no author, so all metadata stays at its defaults.
    /// </summary>
    public CollectionChangedEventArgs(string partition, CollectionOperations operation)
    {
      Operation = operation;
      Partition = partition;

      if (operation != CollectionOperations.Reset)
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Remove fills OldItem, Add fills NewItem, and anything else throws. Metadata is read from the
    /// item.
    /// </summary>
    public CollectionChangedEventArgs(string partition, CollectionOperations operation, T changedItem) : this((IAuthoredItem)changedItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation == CollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == CollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    public CollectionChangedEventArgs(string partition, CollectionOperations operation, T changedItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy)
        : this(created, createdBy, lastUpdated, lastUpdatedBy)
    {
      Operation = operation;
      Partition = partition;

      if (operation == CollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == CollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Rejects only Remove, so Reset with two items is accepted here, unlike the changing class's
    /// two-item form. Metadata still comes from newItem.
    /// </summary>
    public CollectionChangedEventArgs(string partition, CollectionOperations operation, T newItem, T oldItem) : this((IAuthoredItem)newItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation != CollectionOperations.Remove)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Explicit-metadata variant; neither item is cast, so both may be null.
    /// </summary>
    public CollectionChangedEventArgs(string partition, CollectionOperations operation, T newItem, T oldItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy)
        : this(created, createdBy, lastUpdated, lastUpdatedBy)
    {
      Operation = operation;
      Partition = partition;

      if (operation != CollectionOperations.Remove)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }

  }

  /// <summary>
  /// Completed-change counterpart of the changing class, with the same Changes and Relevance
  /// handling.
  /// </summary>
  public class LocalCollectionChangedEventArgs<T> : EventArgs
  {
    public LocalCollectionOperations Operation { get; private set; }
    public T NewItem { get; private set; }
    public T OldItem { get; private set; }

    public string Partition { get; internal set; }
    public DateTime Created { get; internal set; }
    public string CreatedBy { get; internal set; }
    public DateTime LastUpdated { get; internal set; }
    public string LastUpdatedBy { get; internal set; }
    public int Changes { get; internal set; }

    /// <summary>
    /// None of these constructors set Incoming, so it starts false until assembly code assigns it.
    /// </summary>
    internal bool Incoming { get; set; }
    internal string Relevance { get; set; }

    /// <summary>
    /// Unlike the changing class, a null createdBy is kept rather than replaced by lastUpdatedBy.
    /// </summary>
    private LocalCollectionChangedEventArgs(DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
    {
      Created = created;
      CreatedBy = createdBy != null && createdBy.Contains("@") ? createdBy.Remove(createdBy.LastIndexOf('@')) : createdBy;
      LastUpdated = lastUpdated;
      LastUpdatedBy = lastUpdatedBy != null && lastUpdatedBy.Contains("@") ? lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')) : lastUpdatedBy;
      Changes = changes;
      // Uses the same derivation as the changing class, so "u1@hostA" yields Relevance "hostA" and
      // null yields "".
      Relevance = lastUpdatedBy != null ? lastUpdatedBy.Replace(LastUpdatedBy + "@", "") : "";
    }

    private LocalCollectionChangedEventArgs(IAuthoredItem changedItem) : this(changedItem.Created, changedItem.CreatedBy, changedItem.LastUpdated, changedItem.LastUpdatedBy, changedItem.Changes) {}

    /// <summary>
    /// Reset-only. LastUpdatedBy and Relevance are derived from the optional author, while dates
    /// stay default and Changes stays 0. Other operations throw after these fields are set.
    /// </summary>
    public LocalCollectionChangedEventArgs(string partition, LocalCollectionOperations operation, string lastUpdatedBy = null)
    {
      Operation = operation;
      Partition = partition;

      LastUpdatedBy = lastUpdatedBy != null && lastUpdatedBy.Contains("@") ? lastUpdatedBy.Remove(lastUpdatedBy.LastIndexOf('@')) : lastUpdatedBy;
      Relevance = lastUpdatedBy != null ? lastUpdatedBy.Replace(LastUpdatedBy + "@", "") : "";

      if (operation != LocalCollectionOperations.Reset)
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Item-based single-item form: Remove goes to OldItem, Add goes to NewItem, and others throw.
    /// </summary>
    public LocalCollectionChangedEventArgs(string partition, LocalCollectionOperations operation, T changedItem) : this((IAuthoredItem)changedItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation == LocalCollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == LocalCollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Explicit metadata, so the item is never cast and may be null.
    /// </summary>
    public LocalCollectionChangedEventArgs(string partition, LocalCollectionOperations operation, T changedItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
        : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
    {
      Operation = operation;
      Partition = partition;

      if (operation == LocalCollectionOperations.Remove)
        OldItem = changedItem;
      else if (operation == LocalCollectionOperations.Add)
        NewItem = changedItem;
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Accepts every operation except Remove, including Reset. Metadata comes from newItem, which
    /// must therefore be a non-null IAuthoredItem.
    /// </summary>
    public LocalCollectionChangedEventArgs(string partition, LocalCollectionOperations operation, T newItem, T oldItem) : this((IAuthoredItem)newItem)
    {
      Operation = operation;
      Partition = partition;

      if (operation != LocalCollectionOperations.Remove)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
    /// <summary>
    /// Explicit-metadata two-item form with the same Remove-only rejection.
    /// </summary>
    public LocalCollectionChangedEventArgs(string partition, LocalCollectionOperations operation, T newItem, T oldItem, DateTime created, string createdBy, DateTime lastUpdated, string lastUpdatedBy, int changes)
        : this(created, createdBy, lastUpdated, lastUpdatedBy, changes)
    {
      Operation = operation;
      Partition = partition;

      if (operation != LocalCollectionOperations.Remove)
      {
        NewItem = newItem;
        OldItem = oldItem;
      }
      else
        throw new WrongCollectionArgumentsException(operation.ToString());
    }
  }
}
