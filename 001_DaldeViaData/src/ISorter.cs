/*
 * Sorting contract for T: a list overload returning void, and one- and two-dimensional array
 * overloads returning arrays.
 */
using System.Collections.Generic;

namespace DaldeVia.Data
{
    public interface ISorter<T>
    {
        void SortList(List<T> list);                                                
        T[] SortSimpleCollection(T[] list);                                         
        T[,] SortDoubleCollection(T[,] list);
    }
}
