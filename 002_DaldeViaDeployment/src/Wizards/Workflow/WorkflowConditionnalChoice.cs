using System;
namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Represente une structure conditionnel a executer en fonction
    /// d'une condition.
    /// </summary>
    public class WorkflowConditionnalChoice : WorkflowSingleton
    {
        /// <summary>
        /// Either branch may be null. A null branch makes that outcome a no-op that returns the
        /// incoming direction.
        /// </summary>
        private IWorkflowSingleton ifTrueStatement = null;
        private IWorkflowSingleton ifFalseStatement = null;
        private WorkflowBooleanMethod conditionMethod = null;

        /// <summary>
        /// Créer un nouvelle instance de type WorkflowConditionnalChoice.
        /// </summary>
        public WorkflowConditionnalChoice(WorkflowBooleanMethod Condition,
            IWorkflowSingleton TrueStatement, IWorkflowSingleton FalseStatement)
        {
            this.conditionMethod = Condition;
            // Only the condition is required. Both statements are optional.
            ArgumentsHelper.CheckNullArg(Condition, "Condition");
            this.ifTrueStatement = TrueStatement;
            this.ifFalseStatement = FalseStatement;
        }

        /// <summary>
        /// Retourne le statement si la condition de type vrai est attribuée.
        /// </summary>
        public virtual IWorkflowSingleton IfTrueStatement
        {
            get { return this.ifTrueStatement; }
        }

        /// <summary>
        /// Retourne le statement si la condition de type faux est attribuée.
        /// </summary>
        public virtual IWorkflowSingleton IfFalseStatement
        {
            get { return this.ifFalseStatement; }
        }

        /// <summary>
        /// Retourne la <see cref="WorkflowBooleanMethod"/> a executer afin de savoir
        /// quel step executer, vrai ou faux.
        /// </summary>
        public virtual WorkflowBooleanMethod ConditionMethod
        {
            get { return this.conditionMethod; }
        }

        /// <summary>
        /// Execute la condition et au besoin le code attribué.
        /// </summary>
        public override WizardPageResult Execute(WizardPageResult lastWay)
        {
            // The condition is evaluated once per execution, and at most one branch runs.
            if (this.ConditionMethod.Invoke())
            {
                if (this.IfTrueStatement != null)
                {
                    return this.IfTrueStatement.Execute(lastWay);
                }

                // With no true branch, lastWay passes through unchanged so the wizard keeps moving
                // the same way.
                return lastWay;
            }
            else
            {
                if (this.IfFalseStatement != null)
                {
                    return this.IfFalseStatement.Execute(lastWay);
                }

                return lastWay;
            }
        }
    }
}
