/*
 * Serializable callback that receives only the sender and returns nothing.
 */
using System;

namespace DaldeVia.Data
{
    [Serializable]
    public delegate void ListennerEvent(object sender);
}
