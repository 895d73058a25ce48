// --------------------------------------------------------------------------------
// <summary>Secuenciador de Pasos de Tareas</summary>
// --------------------------------------------------------------------------------

// --------------------------------------------------------------------------------
// Using directives related to this file
// --------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Secuenciador de Pasos de Tareas
    /// </summary>
    public class WorkflowSequencer : WorkflowSingleton
    {
        private WorkflowSequencer parent = null;
        public virtual WorkflowSequencer Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        /// <summary>
        /// Controlador de Error
        /// </summary>
        private IWorkflowSingleton errorHandler = null;
        /// <summary>
        /// Controlador de Error
        /// </summary>
        /// <value>Controlador de Error</value>
        public virtual IWorkflowSingleton ErrorHandler
        {
            get { return errorHandler; }
            set { errorHandler = value; }
        }

        /// <summary>
        /// Controlador de Cancelación
        /// </summary>
        private IWorkflowSingleton cancelHandler = null;
        /// <summary>
        /// Controlador de Cancelación
        /// </summary>
        /// <value>Controlador de Cancelación</value>
        public virtual IWorkflowSingleton CancelHandler
        {
            get { return cancelHandler; }
            set { cancelHandler = value; }
        }

        /// <summary>
        /// Controlador de Éxito
        /// </summary>
        private IWorkflowSingleton successHandler = null;
        /// <summary>
        /// Controlador de Éxito
        /// </summary>
        /// <value>Controlador de Éxito</value>
        public virtual IWorkflowSingleton SuccessHandler
        {
            get { return successHandler; }
            set { successHandler = value; }
        }

        /// <summary>
        /// Colección de pasos
        /// </summary>
        private List<IWorkflowSingleton> flows = new List<IWorkflowSingleton>();

        /// <summary>
        /// Colección de pasos
        /// </summary>
        /// <value>Colección de pasos</value>
        public virtual List<IWorkflowSingleton> Flows
        {
            get { return flows; }
        }

        protected int executionIndex = 0;
        /// <summary>
        /// Index of execution
        /// </summary>
        /// <value>Index of execution</value>
        public virtual int ExecutionIndex
        {
            get { return executionIndex; }
        }

        private bool inProcess = false;
        /// <value>Value indicating if secuential is executing</value>
        public virtual bool InProcess
        {
            get { return inProcess; }
        }

        private int globalStepCounter = 0;
        /// <value>Global step counter for progress indication</value>
        public virtual int GlobalStepCounter
        {
            get { return globalStepCounter; }
            set { globalStepCounter = value; }
        }

        /// <summary>
        /// Initialize a new instance of WorkflowSequencer class.
        /// </summary>
        public WorkflowSequencer(string title)
            : this(title, null)
        {
        }

        public WorkflowSequencer(string title, WorkflowSequencer parent)
            : base(title)
        {
            // A new sequencer is never suspended.
            Suspended = false;
            Parent = parent;
        }

        #region Events

        #region OnWorkflowItemExecuted

        public event WorkflowItemExecution OnWorkflowItemExecuted;

        public virtual void RaiseWorkflowItemExecution(WorkflowSequencer sender, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel)
        {
            // The global step event fires before the item event, so GlobalStepCounter already
            // includes this item.
            RaiseGlobalItemStep(sender, item, result, ref cancel);
            if (OnWorkflowItemExecuted != null)
                OnWorkflowItemExecuted(this, sender, item, result, currentIndex, ref cancel);
        }

        #endregion OnWorkflowItemExecuted

        #region OnWorkflowGlobalStepExecuted

        public event WorkflowGlobalStepExecution OnWorkflowGlobalStepExecuted;

        public virtual void RaiseGlobalItemStep(WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, ref bool cancel)
        {
            // Every ancestor increments its own counter for each step of a descendant. The same
            // cancel flag is passed up the chain, so any level's handler can set it.
            ++GlobalStepCounter;
            if (OnWorkflowGlobalStepExecuted != null)
                OnWorkflowGlobalStepExecuted(this, caller, item, result, GlobalStepCounter, ref cancel);

            if (Parent != null)
            {
                Parent.RaiseGlobalItemStep(caller, item, result, ref cancel);
            }
        }

        #endregion OnWorkflowGlobalStepExecuted

        #region OnWorkflowSilentError

        public event WorkflowSilentError OnWorkflowSilentError;

        /// <summary>
        /// The exception is reported at this level and then at every ancestor.
        /// </summary>
        protected virtual void RaiseWorkflowSilentError(Exception ex)
        {
            if (OnWorkflowSilentError != null)
                OnWorkflowSilentError(ex);

            if (Parent != null)
                Parent.RaiseWorkflowSilentError(ex);
        }

        #endregion OnWorkflowSilentError

        #endregion Events

        #region StepCount

        // ****************************************************************************
        /// <summary>
        /// Obtiene el número de pasos.
        /// </summary>
        /// <returns>Devuelve el número de pasos del total de la secuencia.</returns>
        public override int StepCount
        {
            get
            {
                // The sequencer counts itself as one step. For example, two children reporting 1
                // each give a total of 3.
                int count = 1;
                // Recorro todos los pasos
                foreach (IWorkflowSingleton flow in Flows)
                {
                    count += flow.StepCount;
                }
                return count;
            }
        }

        #region GlobalStepCounterIncrement

        /// <summary>
        /// Only the root sequencer's counter is changed. A count of zero does nothing.
        /// </summary>
        public virtual void GlobalStepCounterIncrement(int count)
        {
            if (count != 0)
            {
                if (Parent != null)
                    Parent.GlobalStepCounterIncrement(count);
                else
                    GlobalStepCounter += count;
            }
        }

        #endregion GlobalStepCounterIncrement

        /// <summary>
        /// Reads the counter of the root sequencer.
        /// </summary>
        public virtual int GlobalStepCounterRetrieve()
        {
            if (Parent != null)
                return Parent.GlobalStepCounterRetrieve();
            else
                return GlobalStepCounter;
        }

        #endregion StepCount

        #region Execute

        // ****************************************************************************
        /// <summary>
        /// Ejecuta la secuencia
        /// </summary>
        /// <param name="lastWay">Indica el método que se interrumpe</param>
        /// <returns>Devuelve el resultado de la ejecución.</returns>
        public override WizardPageResult Execute(WizardPageResult lastWay)
        {
            return Execute(lastWay, false);
        }

        public virtual WizardPageResult Execute(WizardPageResult lastWay, bool onErrorResumeNext)
        {
            if (OnBeforeExecute != null)
                OnBeforeExecute(this, EventArgs.Empty);

            // The rejection throw sits outside the inner try. A rejected call therefore leaves
            // inProcess true for the run already in progress, and OnAfterExecute still fires for
            // it.
            try
            {
                // If already run
                if (inProcess == true)
                    throw new InvalidOperationException("Already InProcess");

                try
                {
                    Trace.WriteLine("EnterProcess|" + Title + "|" + Id);

                    WizardPageResult result = internalExecute(lastWay, onErrorResumeNext);

                    Trace.WriteLine(GetTraceHeader() + "NormalEnding|" + result.ToString());

                    return result;
                }
                finally
                {
                    // inProcess is cleared whether the run returns or throws.
                    inProcess = false;
                    Trace.WriteLine(GetTraceHeader() + "LeaveProcess");
                }
            }
            finally
            {
                if (OnAfterExecute != null)
                    OnAfterExecute(this, EventArgs.Empty);
            }
        }

        #region OnBeforeExecute

        /// <summary>
        /// These events hide the base events. Handlers attached through a base-typed reference are
        /// not raised by this Execute.
        /// </summary>
        public new event EventHandler OnBeforeExecute;

        #endregion OnBeforeExecute

        #region OnAfterExecute

        public new event EventHandler OnAfterExecute;

        #endregion

        #endregion Execute

        #region Suspend - Resume

        protected virtual bool Suspended { get; set; }

        public virtual void Suspend()
        {
            Suspended = true;
        }

        public virtual void Resume()
        {
            Suspended = false;
        }

        #endregion Suspend - Resume

        #region internalExecute
        // ****************************************************************************
        /// <summary>
        /// Ejecuta el método interno
        /// </summary>
        /// <param name="lastWay">Indica el método que se interrumpe</param>
        /// <returns>Devuelve el resultado de la ejecución.</returns>
        protected virtual WizardPageResult internalExecute(WizardPageResult lastWay, bool onErrorResumeNext)
        {
            // Marco que he iniciado la secuencia
            inProcess = true;

            // The counter and index are reset before the empty check. An empty sequence therefore
            // returns lastWay with the counter at zero, and no handler is called.
            GlobalStepCounter = 0;

            // Reinicio el índice
            executionIndex = 0;

            // Si no tiene flujos de trabajo
            if (Flows.Count < 1)
                return lastWay;

            // Resultado del asistente
            WizardPageResult result, couldBe = lastWay;
            // Inicializo el resultado
            result = WizardPageResult.GoNext;

            bool cancel = false;
            // Secuencia de Flujo de trabajo
            IWorkflowSingleton exeWP = null;
            // While there are execution steps
            while (executionIndex < Flows.Count)
            {
                // While suspended, this thread stays in the loop and checks every 100 ms. Resume
                // must therefore come from another thread.
                if (Suspended)
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }

                System.Threading.Thread.Sleep(1);

                // Obtengo la secuencia
                exeWP = Flows[executionIndex];

                // Nested sequencers are re-parented to this one, so their global step and silent
                // error events bubble up through here.
                WorkflowSequencer ws = exeWP as WorkflowSequencer;
                if (ws != null && ws.Parent != this)
                    ws.Parent = this;

                // This runs before the step executes and carries the previous result. A handler
                // that sets cancel does not stop the current step. It only turns that step's
                // result into Cancel.
                RaiseWorkflowItemExecution(this, exeWP, result, executionIndex, ref cancel);

                Trace.WriteLine(GetTraceHeader() + exeWP.Title + "|" + exeWP.Id);

                // Si debe continuar con error
                if (onErrorResumeNext)
                {
                    // Each step receives the previous step's result as lastWay, so a step reached
                    // by moving back sees GoBack. With onErrorResumeNext, an exception leaves
                    // result at the last step's value, and the switch below acts on that. On the
                    // first step that value is GoNext. Nested sequencers are called through the
                    // one-argument Execute, which passes false, so resume-on-error applies only at
                    // this level.
                    try
                    {
                        // Ejecuto el paso en ejecución y recojo el resultado
                        result = exeWP.Execute(couldBe);
                    }
                    catch (Exception e)
                    {
                        Utils.TraceException(e, true);
                        RaiseWorkflowSilentError(e);
                    }
                }
                else
                {
                    // Ejecuto el paso en ejecución y recojo el resultado
                    result = exeWP.Execute(couldBe);
                }

                // Cancel overrides whatever the step returned. Nothing in the loop clears cancel.
                if (cancel) result = WizardPageResult.Cancel;

                // Comienzo a recorrer los valores correspondientes
                switch (result)
                {
                    // Error, Success and Cancel end the sequence at once. When a handler is set,
                    // its result replaces the step's result.
                    case WizardPageResult.Error:
                        if (ErrorHandler != null)
                            return ErrorHandler.Execute(result);
                        return result;

                    case WizardPageResult.Success:
                        if (SuccessHandler != null)
                            return SuccessHandler.Execute(result);
                        return result;

                    case WizardPageResult.Cancel:
                        if (CancelHandler != null)
                            return CancelHandler.Execute(result);
                        return result;

                    // Cuando me dicen que vaya atrás
                    case WizardPageResult.GoBack:
                        // Decremento en 1 el puntero de ejecución
                        executionIndex--;
                        // Si me voy hacia atrás más allá
                        if (executionIndex < 0)
                            // Salgo devolviendo GoBack
                            return WizardPageResult.GoBack;
                        break;

                    // Cuando me dicen que vaya al siguiente
                    case WizardPageResult.GoNext:
                        // Incremento en 1 el puntero de ejecución
                        executionIndex++;
                        break;

                    // Si el método no está implementado
                    case WizardPageResult.None:
                    // None and any unlisted value abort the run with NotSupportedException. Moving
                    // back past the first step returns GoBack, so the parent sequencer can step
                    // back too.
                    default:
                        // Salgo con una excepción
                        throw new NotSupportedException(string.Format("Valeur de retour ( {0} ) non géré en réponse à l'action {1}", result, exeWP.Title));
                }
                // Indico el resultado anterior
                couldBe = result;
            }

            // The loop ends only after a GoNext moves past the last step, so result here is GoNext
            // unless Flows changed during the run. The SuccessHandler then receives GoNext, not
            // Success.
            switch (result)
            {
                case WizardPageResult.None://salgo por defecto
                    break;
                case WizardPageResult.Error:
                    if (ErrorHandler != null)
                        return ErrorHandler.Execute(result);
                    return result;

                case WizardPageResult.Success:
                    break;
                case WizardPageResult.Cancel:
                    if (CancelHandler != null)
                        return CancelHandler.Execute(result);
                    return result;

                case WizardPageResult.GoBack:
                    break;

                case WizardPageResult.GoNext:
                    break;
            }

            if (SuccessHandler != null)
                return SuccessHandler.Execute(result);

            return result;
        }
        #endregion internalExecute

        private static string GetTraceHeader()
        {
            // Uses local time with short date and time formats.
            return DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " - WorkflowSequencerExecution:";
        }
    }
}
