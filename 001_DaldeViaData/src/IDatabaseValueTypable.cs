/*
 * Converts values of one reported type to and from a stream object, untyped.
 */
using System;
using DaldeVia.Data.Implementations.Luna.Streams;


namespace DaldeVia.Data
{
    public interface IDatabaseValueTypable
    {
        Type GetValueType();
        object FromStream_Obj(IStreamObject Source);
        void ToStream_Obj(IStreamObject Target, object Obj);
    }
}
