/*
 * Passes an exception raised during rollback to a listener.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using System;

    public delegate void RollBackErrorEvent(Exception ex);
}
