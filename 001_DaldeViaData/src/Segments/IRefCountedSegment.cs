/*
 * Reference count; decreasing takes a flag asking to unload when no references remain.
 */
namespace DaldeVia.Data.Segments
{
  public interface IRefCountedSegment
  {
    void IncreaseRefCount();
    void DeCreaseRefCount(bool unloadIfNoMore);
    int RefCount { get; }
  }
}
