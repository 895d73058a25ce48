namespace DaldeVia.Deployment.Wizards
{
    /// <summary>
    /// Indicates the result of a wizard step
    /// </summary>
    public enum WizardPageResult : int
    {
        /// <summary>
        /// The wizard has ended the step without specifying any result
        /// </summary>
        None = 0,
        /// <summary>
        /// The wizard has failed the previous step and have ended up in the current step with an error
        /// </summary>
        Error = 1,
        /// <summary>
        /// The wizard have ended the step in a successful manner, and itds ggod to go to te next step.
        /// </summary>
        Success = 2,
        /// <summary>
        /// The wizard has choosed to cancel under the current step
        /// </summary>
        Cancel = 3,
        /// <summary>
        /// The wizard has choosed to go back to the last step
        /// </summary>
        GoBack = 4,
        /// <summary>
        /// The wizard has choosed to go next to the current step
        /// </summary>
        GoNext = 5,
        /// <summary>
        /// Noms de la génération Sequencer/Bootstrapper : <see cref="GoNext"/> et <see cref="Cancel"/>
        /// </summary>
        Next = GoNext,
        NextPage = GoNext,
        Exit = Cancel
    }
}
