using System;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Represent un objet d'appel du workflow d'un asistant de configuration (WizardPage)
    /// </summary>
    public class WorkflowSingleton : MarshalByRefObject, IWorkflowSingleton
    {
        /// <summary>
        /// Never null by default: the parameterless constructor passes an empty title.
        /// </summary>
        private string title="";

        /// <summary>
        /// Créer un nouvel objet Workflow représentant une configuration interne du workflow
        /// </summary>
        public WorkflowSingleton():this("")
        {
        }

        /// <summary>
        /// Créer un nouvel objet Workflow représentant une configuration interne du workflow
        /// </summary>
        /// <param name="title">Titre de l'étape du workflow</param>
        public WorkflowSingleton(string title)
        {
            this.title = title;
        }

        /// <summary>
        /// Retourne le nombre d'étapes (forcement 1, sauf si redéfini par la sous classe)
        /// </summary>
        public virtual int StepCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Obtient ou définit le titre de l'étape du Workflow
        /// </summary>
        public virtual string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Retourne l'Id du Workflow (Vide par défaut)
        /// </summary>
        public virtual string Id
        {
            get { return ""; }
        }

        /// <summary>
        /// Exécute l'étape de l'assistant
        /// </summary>
        /// <param name="lastWay">Dernière direction du workflow</param>
        /// <returns>La direction du prochain chemin </returns>
        public virtual WizardPageResult Execute(WizardPageResult lastWay)
        {
            return lastWay;
        }
    }
}
