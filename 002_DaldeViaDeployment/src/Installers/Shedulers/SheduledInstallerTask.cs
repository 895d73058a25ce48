/*
 * Installer task with a title and description that can be run and, through IComparable, sorted.
 */
namespace DaldeVia.Deployment.Installers.Shedulers
{
    using System;

    public interface SheduledInstallerTask : IComparable<SheduledInstallerTask>
    {
        void Execute();

        string TaskDescription { get; }

        string TaskTitle { get; }
    }
}
