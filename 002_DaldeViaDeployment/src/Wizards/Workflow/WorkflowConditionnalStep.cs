using System;
using System.Drawing.Design;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Représente un code de workflow conditionnel
    /// </summary>
    public class WorkflowConditionnalStep : WorkflowSingleton
    {
        private IWorkflowSingleton statement = null;
        private WorkflowBooleanMethod conditionMethod = null;

        /// <summary>
        /// Crée un nouveau Workflow Conditionnel consistant à apeller Statement.Execute(WizardPageResult) à condition que
        /// l'appel à <paramref name="Condition"/> renvoi true.
        /// Le resultat de Execute est celui de l'objet IWorkflowSingleton <paramref name="Statement"/>
        /// </summary>
        public WorkflowConditionnalStep(WorkflowBooleanMethod Condition, IWorkflowSingleton Statement)
        {
            // Condition is required and rejected when null. Statement may be null, in which case
            // the step passes lastWay through.
            this.conditionMethod = Condition;
            ArgumentsHelper.CheckNullArg(Condition, "Condition");
            this.statement = Statement;
        }

        /// <summary>
        /// Obtient l'action à éxécuter
        /// </summary>
        public virtual IWorkflowSingleton Statement
        {
            get { return statement; }
        }

        /// <summary>
        /// Obtient la méthode de résultat conditionnelle de l'éxécution
        /// </summary>
        public virtual WorkflowBooleanMethod ConditionMethod
        {
            get { return conditionMethod; }
        }

        /// <summary>
        /// Exécute le code conditionnel
        /// </summary>
        /// <param name="lastWay">Vecteurs</param>
        /// <returns>La direction de l'assitant</returns>
        public override WizardPageResult Execute(WizardPageResult lastWay)
        {
            // The condition is evaluated on every Execute. When it is false or there is no
            // statement, the direction comes back unchanged.
            if (ConditionMethod())
            {
                //On exécute l'instruction
                if (Statement != null) return Statement.Execute(lastWay);
                return lastWay;
            }
            return lastWay;
        }
    }
}
