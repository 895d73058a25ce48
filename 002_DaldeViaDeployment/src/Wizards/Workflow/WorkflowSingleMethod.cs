using System;
namespace DaldeVia.Deployment.Wizards.Workflow
{
    using InfoBox;

    using Pages;

    /// <summary>
    /// Représente un workflow à une seule méthode à appliquer.
    /// </summary>
    public class WorkflowSingleMethod : WorkflowSingleton, IFullyDescriptedWorkflowItem
    {
        private WorkflowHandlerMethod method;

        /// <summary>
        /// Obtient la méthode utilisée par le workflow innemployée.
        /// </summary>
        public virtual WorkflowHandlerMethod Method
        {
            get { return method; }
        }

        /// <summary>
        /// Construit un workflow à une seule méthode sans page associée.
        /// </summary>
        /// <param name="title">Titre du workflow</param>
        /// <param name="method">Méthode à appliquer lors de l'éxecution du workflow.</param>
        public WorkflowSingleMethod(string title, WorkflowHandlerMethod method)
            : this(title, "", method)
        {
        }
        /// <summary>
        /// Defaults to empty, which is what the two-argument constructor passes.
        /// </summary>
        private string description = "";

        /// <summary>
        /// Construit un workflow à une seule méthode sans page associée et avec description.
        /// </summary>
        /// <param name="title">Titre du workflow</param>
        /// <param name="description">Description du Workflow</param>
        /// <param name="method">Méthode à appliquer lors de l'éxecution du workflow.</param>
        public WorkflowSingleMethod(string title, string description, WorkflowHandlerMethod method)
            : base(title)
        {
            this.description = description;
            this.method = method;
            // Throws on a null method, so any instance that finishes construction always has a
            // delegate to call.
            ArgumentsHelper.CheckNullArg(method, "method");
        }


        /// <summary>
        /// Execute le workflow.
        /// </summary>
        /// <param name="lastWay">Résultat du chemin précédent.</param>
        public override WizardPageResult Execute(WizardPageResult lastWay)
        {
            // The delegate's result becomes the workflow result unchanged. Exceptions from it
            // propagate to the caller.
            return method(lastWay);
        }


        public virtual string Description
        {
            get
            {
                // A description set to null reads back as an empty string.
                return (description != null) ? description : "";
            }
            set
            {
                description = value;
            }
        }
    }

}
