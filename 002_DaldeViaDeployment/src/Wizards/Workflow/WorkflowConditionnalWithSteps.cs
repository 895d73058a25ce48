/*
 * Builds a conditional workflow step that runs an inner statement when its condition holds and,
 * when it does not, keeps the parent sequencer's global step counter in line with the skipped
 * steps. The base class receives the inner statement as its true branch and a generated
 * pass-through method as its false branch.
 */
using System;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    public class WorkflowConditionnalWithSteps : WorkflowConditionnalChoice
    {
        private IWorkflowSingleton executionStatement;
        private WorkflowSequencer parent;

        /// <summary>
        /// Retourne l'instruction a executer si la condition est respectée.
        /// </summary>
        public virtual IWorkflowSingleton ExecutionStatement
        {
            get { return this.executionStatement; }
            protected set { this.executionStatement = value; }
        }

        /// <summary>
        /// Créer une nouvelle instance de type <see cref="WorkflowConditionnalWithSteps"/>.
        /// </summary>
        public WorkflowConditionnalWithSteps(WorkflowBooleanMethod executionCondition, 
            IWorkflowSingleton executionStatement, WorkflowSequencer parent)
            : base(executionCondition, executionStatement,
            WorkflowConditionnalWithSteps.CreatePassExecutionStatement(parent, executionStatement))
        {
            // By this point the base constructor has already built the skip statement with this
            // parent.
            if (parent == null)
            {
                throw new ArgumentNullException("Parent");
            }
            this.Parent = parent;
            this.ExecutionStatement = executionStatement;
        }

        public override int StepCount
        {
            get
            {
                // Counts one step for the condition plus the inner statement's steps; for example,
                // an inner statement of 3 steps gives 4.
                return 1 + this.ExecutionStatement.StepCount;
            }
        }

        /// <summary>
        /// Créer un executeur qui s'occupe de mettre a jour le compteur de step automatiquement
        /// et qui doit etre executé si la condition ci-jointe n'est pas respectée.
        /// </summary>
        protected static IWorkflowSingleton CreatePassExecutionStatement(WorkflowSequencer parent,
            IWorkflowSingleton executionStatement)
        {
            return new WorkflowSingleMethod("", new WorkflowHandlerMethod(
                delegate(WizardPageResult lastWay)
                {
                    // The inner statement's count is read each time the skip runs, not when it is
                    // built.
                    int stepCount = executionStatement.StepCount;
                    switch (lastWay)
                    {
                        case WizardPageResult.GoNext:
                            // Moving forward past a skipped 3-step statement adds 3 to the
                            // parent's counter, and going back subtracts 3.
                            parent.GlobalStepCounterIncrement(stepCount);
                            break;
                        case WizardPageResult.GoBack:
                            parent.GlobalStepCounterIncrement(-stepCount);
                            break;
                        default:
                            break;
                    }
                    // Any other result leaves the counter unchanged, and the direction passes
                    // through as it came.
                    return lastWay;
                }));
        }

        public virtual WorkflowSequencer Parent
        {
            get { return this.parent; }
            protected set { this.parent = value; }
        }
    }
}
