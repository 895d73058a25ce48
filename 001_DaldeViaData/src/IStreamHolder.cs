/*
 * Stream object that can report and be moved into a cached state.
 */
using System.Windows.Forms;
using DaldeVia.Data.Models;

namespace DaldeVia.Data
{
    public interface IStreamHolder : IStreamObject
    {
        bool IsCache { get; }
        void MoveToCache();
    }
}
