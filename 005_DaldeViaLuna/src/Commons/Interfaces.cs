using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Empty parameter called method delegate
    /// </summary>
    public delegate void ParameterLessDelegate();
}
