/*
 * Delayed load and unload for segments, plus an immediate unload and a delay-unload event.
 */
namespace DaldeVia.Data.Segments
{
    public interface IExternalDeleyable
    {
        event DelayUnloadHandler OnDelayUnload;

        bool CanDelay { get; }
        void DelayLoad();
        void DelayUnload();

        void Unload();
    }
}
