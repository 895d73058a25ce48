using System.Windows.Forms;

namespace DaldeVia.Deployment.Media
{
    /// <summary>
    /// Event Handler to disply a missing cd prompt to the user
    /// </summary>
    /// <param name="descriptor">
    /// The <see cref="InstallationCDDescriptor"/> containing informations about the asked CD
    /// </param>
    /// <param name="result_dlg">
    /// The button clicked by the user, set by reference so the handler should set it to its actual value
    /// </param>
    /// <example>
    /// Implementation example for a MissingCDPromptHandler 
    /// 
    /// <code>
    ///        /// <summary>
    ///         /// Displays a prompt to the user to ask him to insert a specified CD, since it wasn't in the local environment.
    ///         /// </summary>
    ///         /// <param name="descriptor">The CD that was requested to be inserted</param>
    ///         /// <param name="result_dlg">The DialogResult that the</param>
    ///         void OnMissingCD(InstallationCDDescriptor descriptor, ref DialogResult result_dlg)
    ///         {
    ///             // Handle the event.
    ///            Form1 _f = new Form1();
    ///            _f.DescId.Text = descriptor.CD_Number.ToString() + " " + descriptor.Description;
    ///            _f.StartPosition = FormStartPosition.CenterScreen;
    ///            _f.ShowDialog();
    ///            result_dlg = _f.DialogResult;
    ///         }
    /// </code>
    /// </example>
    public delegate void MissingCDPromptHandler(InstallationCDDescriptor descriptor, ref DialogResult result_dlg);
}
